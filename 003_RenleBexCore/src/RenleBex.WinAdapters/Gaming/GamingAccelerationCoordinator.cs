/*
 * Runs measured gaming node selection for one session as a strict sequence. It fetches candidates,
 * requests a probe plan bound to the candidate snapshot hash, and requires every target to resolve
 * as an installed known node. It then captures pre-connect diagnostics under the plan, accepts the
 * plan, scores the assembled measurements, and locks the session first on the backend and then
 * locally. An exception at any step stops the later ones, so nothing is locally committed for a
 * failed selection. TerminateAsync ends the session on the backend and clears the local lock only
 * when it holds that same session.
 */
using RenleBex.Core.Diagnostics;
using RenleBex.Core.Gaming;

namespace RenleBex.WinAdapters;

// The backend's gaming control plane (RenleBexApiClient).
public interface IGamingControlPlaneClient
{
    Task<GamingCandidateSnapshot> GetGamingCandidatesAsync(long deviceId, CancellationToken ct = default);
    Task<DownloadedProbePlan> IssueProbePlanAsync(long deviceId, string candidateSnapshotSha256, CancellationToken ct = default);
    Task AcceptProbePlanAsync(long deviceId, int revision, string envelopeSha256, CancellationToken ct = default);
    Task LockGamingSessionAsync(long deviceId, GamingNodeSelectionDecision decision, CancellationToken ct = default);
    Task TerminateGamingSessionAsync(long deviceId, string sessionId, CancellationToken ct = default);
}

internal interface IGamingAccelerationCoordinator
{
    Task<GamingNodeSelectionDecision> SelectAndLockAsync(long deviceId, string sessionId, CancellationToken ct);
    Task TerminateAsync(long deviceId, string sessionId, CancellationToken ct);
}

// Measured gaming node selection: candidates, a signed probe plan verified
// against the installed trust, passive reflector measurement, scoring, plan
// accept and the session lock.
internal sealed class GamingAccelerationCoordinator : IGamingAccelerationCoordinator
{
    private readonly IGamingControlPlaneClient controlPlane;
    private readonly InstalledProbePlanTrust knownNodeResolver;
    private readonly PassiveDiagnosticsOrchestrator orchestrator;
    /// <summary>
    /// The scorer and lock belong to this coordinator instance, so the local session lock lives
    /// only as long as it does.
    /// </summary>
    private readonly GamingNodeScorer scorer = new();
    private readonly GamingSessionNodeLock nodeLock = new();

    public GamingAccelerationCoordinator(
        IGamingControlPlaneClient controlPlane,
        InstalledProbePlanTrust knownNodeResolver,
        IProbePlanRevisionGate planRevisionGate,
        IReadOnlyDiagnosticsSource diagnosticsSource)
    {
        this.controlPlane = controlPlane;
        this.knownNodeResolver = knownNodeResolver;
        // The orchestrator gets the resolver's verifier, the revision gate, this single
        // diagnostics source and a UTC clock.
        orchestrator = new PassiveDiagnosticsOrchestrator(
            knownNodeResolver.Verifier, planRevisionGate, [diagnosticsSource], () => DateTimeOffset.UtcNow);
    }

    public async Task<GamingNodeSelectionDecision> SelectAndLockAsync(long deviceId, string sessionId, CancellationToken ct)
    {
        GamingCandidateSnapshot candidates = await controlPlane.GetGamingCandidatesAsync(deviceId, ct).ConfigureAwait(false);
        // The plan request quotes the candidate snapshot's SHA-256, tying the issued plan to
        // exactly these candidates.
        DownloadedProbePlan downloaded = await controlPlane.IssueProbePlanAsync(deviceId, candidates.SnapshotSha256, ct).ConfigureAwait(false);
        ProbePlan plan = downloaded.Envelope.Plan;
        // Fail closed before any probe leaves this machine: every target must
        // be an installed known node.
        foreach (ProbeTarget target in plan.Targets) knownNodeResolver.Resolve(target);

        DiagnosticsSnapshot snapshot = await orchestrator.CaptureAsync(
            downloaded.Envelope, sessionId, DiagnosticPhase.PreConnect, ct).ConfigureAwait(false);
        // The plan is accepted on the backend only after measurement under it has completed.
        await controlPlane.AcceptProbePlanAsync(deviceId, plan.Revision, downloaded.EnvelopeSha256, ct).ConfigureAwait(false);

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Ranks are keyed by ServerId with ordinal comparison; a duplicate ServerId in the
        // snapshot makes ToDictionary throw.
        var ranks = candidates.Candidates.ToDictionary(
            candidate => candidate.ServerId, candidate => candidate.AutomaticRank, StringComparer.Ordinal);
        var measurements = GamingMeasurementAssembler.Assemble(plan, snapshot, ranks, now);
        GamingNodeSelectionDecision decision = scorer.Select(
            measurements, now, sessionId, plan.Revision, downloaded.EnvelopeSha256);
        // The local lock is committed only after the backend has accepted the lock for this
        // decision.
        await controlPlane.LockGamingSessionAsync(deviceId, decision, ct).ConfigureAwait(false);
        nodeLock.Commit(decision);
        return decision;
    }

    public async Task TerminateAsync(long deviceId, string sessionId, CancellationToken ct)
    {
        await controlPlane.TerminateGamingSessionAsync(deviceId, sessionId, ct).ConfigureAwait(false);
        // A termination for another session leaves the current local lock in place.
        if (nodeLock.Current?.SessionId == sessionId) nodeLock.Clear(sessionId);
    }
}
