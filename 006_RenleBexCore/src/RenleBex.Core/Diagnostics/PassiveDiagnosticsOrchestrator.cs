/*
 * Builds a diagnostics snapshot from a signed probe plan in a fixed order. It reads the revision
 * floor, verifies the envelope against it, claims the plan's revision through the gate, then asks
 * each source in turn for observations and keeps them only if they match the verified plan. Every
 * failed check throws, so a caller gets either a validated snapshot or an exception, never a
 * partial result. The nested publication gate ties cancellation to the final return: if the token
 * fires before publishing, the finished snapshot is dropped and OperationCanceledException is
 * thrown.
 */
using System.Collections.Immutable;

namespace RenleBex.Core.Diagnostics;

// Linearizes verification and bounded snapshot creation.
public sealed class PassiveDiagnosticsOrchestrator
{
    private readonly ProbePlanEnvelopeVerifier verifier;
    private readonly IProbePlanRevisionGate revisionGate;
    private readonly IReadOnlyList<IReadOnlyDiagnosticsSource> sources;
    private readonly Func<DateTimeOffset> utcNow;

    public PassiveDiagnosticsOrchestrator(
        ProbePlanEnvelopeVerifier verifier,
        IProbePlanRevisionGate revisionGate,
        IEnumerable<IReadOnlyDiagnosticsSource> sources,
        Func<DateTimeOffset> utcNow)
    {
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.revisionGate = revisionGate ?? throw new ArgumentNullException(nameof(revisionGate));
        // ToArray copies the sequence once, so later changes to the caller's collection do not
        // change which sources run.
        this.sources = sources?.ToArray() ?? throw new ArgumentNullException(nameof(sources));
        this.utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        // Requires one to eight sources with no null entry. A null would otherwise fail only when
        // the capture loop reached it.
        if (this.sources.Count is < 1 or > 8 || this.sources.Any(source => source == null))
        {
            throw new ArgumentException("Diagnostics orchestrator requires between one and eight sources.", nameof(sources));
        }
    }

    // A cancellation publication gate keeps a snapshot from being returned once cancellation was requested.
    public async Task<DiagnosticsSnapshot> CaptureAsync(
        SignedProbePlanEnvelope envelope,
        string sessionId,
        DiagnosticPhase phase,
        CancellationToken cancellationToken = default)
    {
        // Created first so the registration covers the whole capture. The using disposes it on
        // every exit, including thrown exceptions.
        using var publicationGate = new CancellationPublicationGate(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(typeof(DiagnosticPhase), phase))
        {
            throw new ArgumentException("Diagnostic phase is undefined.", nameof(phase));
        }
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 64)
        {
            throw new ArgumentException("Diagnostics session ID is invalid.", nameof(sessionId));
        }

        // This one timestamp serves plan verification and every observation's Validate call. The
        // snapshot later takes a fresh one.
        var now = utcNow();
        var minimum = await revisionGate
            .ReadMinimumRevisionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Verify throws if the revision is below the floor just read. The floor can move between
        // that read and TryAcceptAsync, so the gate decides atomically, and a false result aborts
        // the capture.
        var plan = verifier.Verify(envelope, now, minimum);
        if (!await revisionGate
                .TryAcceptAsync(plan.Revision, cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidDataException("Probe-plan revision lost the atomic anti-rollback race.");
        }

        // Sources receive the plan only through this wrapper, whose constructor is internal to
        // this assembly.
        var verifiedPlan = new VerifiedProbePlan(plan);
        // ToDictionary throws ArgumentException if two targets share an Id under ordinal
        // comparison.
        var plannedTargets = plan.Targets.ToDictionary(
            target => target.Id, StringComparer.Ordinal);
        var observations = new List<NetworkObservation>();
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var captured = await source
                .CaptureAsync(verifiedPlan, phase, cancellationToken)
                .ConfigureAwait(false);
            // Materializing once means a lazy sequence is enumerated a single time, and its length
            // is fixed for the bound check.
            var array = (captured ?? throw new InvalidDataException(
                "Diagnostics source returned no observation collection."))
                .ToImmutableArray();
            // Caps the whole snapshot at 128 observations across all sources. After 100 from
            // earlier sources, a source returning 29 is rejected while 28 still fits.
            if (array.Length > 128 - observations.Count)
            {
                throw new InvalidDataException(
                    "Diagnostics sources exceeded the bounded observation count.");
            }
            foreach (var observation in array)
            {
                observation.Validate(now);
                // Each observation must match the requested phase, be for an owned reflector, name
                // a planned target with the same protocol and address family, and report no more
                // samples than the plan allows. A single mismatch rejects the whole capture.
                if (observation.Phase != phase ||
                    observation.TargetKind != DiagnosticTargetKind.OwnedReflector ||
                    !plannedTargets.TryGetValue(
                        observation.TargetId, out var target) ||
                    observation.Protocol != target.Protocol ||
                    observation.AddressFamily != target.AddressFamily ||
                    observation.SampleCount > plan.SampleCount)
                {
                    throw new InvalidDataException(
                        "Diagnostics source published evidence outside the verified probe plan.");
                }
                observations.Add(observation);
            }
        }
        // Checked again after the last source, so a cancellation during the loop ends the capture
        // before a snapshot is built.
        cancellationToken.ThrowIfCancellationRequested();

        var snapshotTime = utcNow();
        // The traffic mode is always FullVpn here, whatever the phase. Observations keep the order
        // in which the sources returned them.
        var snapshot = new DiagnosticsSnapshot(
            1,
            sessionId,
            TrafficMode.FullVpn,
            snapshotTime,
            observations.ToImmutableArray());
        // Validated against the snapshot's own timestamp, not the earlier one used for the
        // observations.
        snapshot.Validate(snapshotTime);
        // This is the last point where a cancellation can turn a completed capture into
        // OperationCanceledException.
        return publicationGate.Publish(snapshot);
    }

    /// <summary>
    /// Closes the gap between the last cancellation check and the return. The token callback and
    /// Publish take the same lock, so either publishing wins and a later cancellation is ignored,
    /// or the cancellation is recorded and Publish throws.
    /// </summary>
    private sealed class CancellationPublicationGate : IDisposable
    {
        private readonly CancellationToken token;
        private readonly CancellationTokenRegistration registration;
        private readonly object sync = new();
        private bool cancelled;
        private bool published;

        public CancellationPublicationGate(CancellationToken token)
        {
            this.token = token;
            // The static lambda receives the gate as state, so no closure is allocated. If the
            // token is already cancelled, Register runs the callback at once.
            registration = token.Register(static state =>
                ((CancellationPublicationGate)state!).Cancel(), this);
        }

        private void Cancel()
        {
            // Once the value has been published, a late cancellation changes nothing.
            lock (sync) { if (!published) { cancelled = true; } }
        }

        public T Publish<T>(T value)
        {
            lock (sync)
            {
                // Checking the token as well covers a callback that is still waiting for the lock.
                if (cancelled || token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                published = true;
                return value;
            }
        }

        /// <summary>
        /// Unregisters the callback, so a token that fires after the capture no longer reaches this
        /// gate.
        /// </summary>
        public void Dispose() => registration.Dispose();
    }
}
