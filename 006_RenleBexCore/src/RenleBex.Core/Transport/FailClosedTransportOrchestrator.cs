/*
 * Drives an encrypted-transport connection attempt across one or two engines in fixed order and
 * fails closed. The engine at index 0 must be AmneziaWg and the optional second one VlessReality.
 * Each engine must pass every TransportStage measurement, connect within the measurement timeout
 * and survive a validation hook before it is committed as the owned engine. Any failure to stop an
 * engine leaves CleanupRequired set and yields BlockedUnknown. ConnectAsync and DisconnectAsync
 * run one at a time through operationGate. Under publicationLock a disconnect cancels and
 * invalidates any connect in progress, and the generation counter and a one-shot publication flag
 * keep an invalidated attempt from committing.
 */
using System.Collections.Immutable;

namespace RenleBex.Core.Transport;

/// <summary>
/// Immutable profile whose constructor rejects a blank or over-128-character profile ID, an
/// undefined fallback mode, or a server ID that fails IsCanonicalServerId.
/// </summary>
public sealed record TransportProfile
{
    public TransportProfile(string profileId, string serverId, TransportFallbackMode fallbackMode = TransportFallbackMode.AwgOnly)
    {
        if (string.IsNullOrWhiteSpace(profileId) || profileId.Length > 128)
        {
            throw new ArgumentException("Transport profile ID is invalid.", nameof(profileId));
        }
        if (!Enum.IsDefined(fallbackMode))
        {
            throw new ArgumentOutOfRangeException(nameof(fallbackMode));
        }
        if (!IsCanonicalServerId(serverId))
        {
            throw new ArgumentException("Transport server ID is invalid.", nameof(serverId));
        }
        ProfileId = profileId;
        ServerId = serverId;
        FallbackMode = fallbackMode;
    }

    public string ProfileId { get; }

    public string ServerId { get; }

    public TransportFallbackMode FallbackMode { get; }

    /// <summary>
    /// The ID must be 1 to 64 characters, start with a lowercase letter or digit, and otherwise
    /// hold only lowercase letters, digits and hyphens. For example "eu-1" passes, while "-eu",
    /// "EU1" and "eu_1" fail.
    /// </summary>
    private static bool IsCanonicalServerId(string value)
    {
        return !string.IsNullOrEmpty(value)
            && value.Length <= 64
            && IsAsciiLetterOrDigit(value[0])
            && value.Skip(1).All(character => IsAsciiLetterOrDigit(character) || character == '-');
    }

    /// <summary>
    /// Accepts only '0'-'9' and lowercase 'a'-'z', so uppercase and non-ASCII characters are
    /// rejected.
    /// </summary>
    internal static bool IsAsciiLetterOrDigit(char character)
    {
        return character is >= '0' and <= '9' or >= 'a' and <= 'z';
    }
}

/// <summary>
/// One stage result: a null Failure means the stage passed, and the duration must be zero or
/// positive.
/// </summary>
public sealed record TransportStageMeasurement
{
    public TransportStageMeasurement(TransportStage stage, TransportFailure? failure, TimeSpan duration)
    {
        if (!Enum.IsDefined(stage))
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }
        if (failure is not null && !Enum.IsDefined(failure.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(failure));
        }
        if (duration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }
        Stage = stage;
        Failure = failure;
        Duration = duration;
    }

    public TransportStage Stage { get; }

    public TransportFailure? Failure { get; }

    public TimeSpan Duration { get; }
}

public sealed record TransportAttempt(string TransportId, ImmutableArray<TransportStageMeasurement> Measurements);

/// <summary>
/// In the paths shown, SelectedTransportId is set only for Connected decisions and is null for
/// every blocked or rejected one.
/// </summary>
public sealed record TransportDecision(
    TransportDecisionState State,
    string? SelectedTransportId,
    ImmutableArray<TransportAttempt> Attempts);

public sealed partial class FailClosedTransportOrchestrator
{
    /// <summary>
    /// Every value of TransportStage, in ascending enum-value order; each engine is measured
    /// against all of them in that order.
    /// </summary>
    private static readonly TransportStage[] RequiredStages = Enum.GetValues<TransportStage>();
    private static readonly HashSet<TransportFailure> NetworkRetryableFailures =
    [
        TransportFailure.DnsFailure,
        TransportFailure.UdpTimeout,
        TransportFailure.TcpTimeout,
        TransportFailure.TcpReset,
        TransportFailure.TlsTimeout,
        TransportFailure.TlsRejected,
        TransportFailure.EndpointIpBlocked,
        TransportFailure.HandshakeTimeout,
        TransportFailure.DataPathStalled,
        TransportFailure.Throttled
    ];
    private static readonly HashSet<TransportFailure> SecurityFatalFailures =
    [
        TransportFailure.AuthenticationRejected,
        TransportFailure.ProfileSignatureInvalid,
        TransportFailure.KeystoreError
    ];

    /// <summary>
    /// Validated engine list; index 0 is AmneziaWg and index 1, when present, is VlessReality.
    /// </summary>
    private readonly ITransportEngine[] engines;
    private readonly TimeSpan measurementTimeout;
    private readonly TimeSpan cleanupTimeout;
    /// <summary>
    /// Runs after an engine connects and before it is committed; a throw from it turns the attempt
    /// into a blocked decision.
    /// </summary>
    private readonly Func<Task> afterConnectedValidationBeforeCommit;
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Guards activeConnectCancellation, activeAttempt, disconnectGeneration and
    /// disconnectInProgress, so DisconnectAsync can act on a running connect without waiting for
    /// operationGate.
    /// </summary>
    private readonly object publicationLock = new();
    /// <summary>
    /// Engine that was connected and not yet confirmed stopped; ConnectAsync and DisconnectAsync
    /// touch it only after acquiring operationGate.
    /// </summary>
    private ITransportEngine? ownedEngine;
    private CancellationTokenSource? activeConnectCancellation;
    private AttemptPublication? activeAttempt;
    /// <summary>
    /// With inFlightCleanup, records the one StopAsync call being awaited and the engine it belongs
    /// to.
    /// </summary>
    private ITransportEngine? cleanupEngine;
    private Task? inFlightCleanup;
    /// <summary>
    /// Incremented by each DisconnectAsync; a connect that sees a different value at commit time
    /// refuses to commit.
    /// </summary>
    private long disconnectGeneration;
    private bool disconnectInProgress;

    /// <summary>
    /// Accepts one or two engines with no nulls, all Encrypted, with non-blank, ordinally distinct
    /// IDs of at most 64 characters, in the fixed AmneziaWg-then-VlessReality order and with
    /// defined enum values.
    /// </summary>
    public FailClosedTransportOrchestrator(
        IEnumerable<ITransportEngine> engines,
        TimeSpan? measurementTimeout = null,
        TimeSpan? cleanupTimeout = null,
        Func<Task>? afterConnectedValidationBeforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(engines);
        var collected = engines.ToArray();
        if (collected.Length is < 1 or > 2)
        {
            throw new ArgumentException("Exactly one AWG engine and at most one REALITY engine are permitted.", nameof(engines));
        }
        if (collected.Any(engine => engine is null))
        {
            throw new ArgumentException("Transport engines cannot contain null.", nameof(engines));
        }
        if (collected.Any(engine => engine.Security != TransportSecurity.Encrypted))
        {
            throw new ArgumentException("Only encrypted transport engines are permitted.", nameof(engines));
        }
        if (collected.Any(engine => string.IsNullOrWhiteSpace(engine.TransportId) || engine.TransportId.Length > 64)
            || collected.Select(engine => engine.TransportId).Distinct(StringComparer.Ordinal).Count() != collected.Length)
        {
            throw new ArgumentException("Transport engine IDs must be unique and bounded.", nameof(engines));
        }
        if (collected[0].Kind != TransportKind.AmneziaWg
            || collected.Length == 2 && collected[1].Kind != TransportKind.VlessReality)
        {
            throw new ArgumentException("Transport order must be AWG first and optional VLESS REALITY second.", nameof(engines));
        }
        if (collected.Any(engine => !Enum.IsDefined(engine.Kind) || !Enum.IsDefined(engine.Security)))
        {
            throw new ArgumentException("Transport engine enum values are invalid.", nameof(engines));
        }
        this.engines = collected;
        // Defaults are 15 seconds per measured step and 5 seconds per stop wait, and both must end
        // up positive.
        this.measurementTimeout = measurementTimeout ?? TimeSpan.FromSeconds(15);
        this.cleanupTimeout = cleanupTimeout ?? TimeSpan.FromSeconds(5);
        this.afterConnectedValidationBeforeCommit = afterConnectedValidationBeforeCommit ?? (() => Task.CompletedTask);
        if (this.measurementTimeout <= TimeSpan.Zero || this.cleanupTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(measurementTimeout), "Transport timeouts must be positive.");
        }
    }

    /// <summary>
    /// Set whenever an engine could not be confirmed stopped; the next ConnectAsync runs
    /// CleanupTransportAsync before trying any engine.
    /// </summary>
    public bool CleanupRequired { get; private set; }

    /// <summary>
    /// Returns a decision rather than throwing for most failures; cancellation is rethrown only
    /// while an engine is owned, or when the gate wait itself is cancelled.
    /// </summary>
    public async Task<TransportDecision> ConnectAsync(TransportProfile profile, CancellationToken cancellationToken)
    {
        var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        long generation;
        var attemptPublication = new AttemptPublication();
        // Publishing the linked source and publication flag first lets a DisconnectAsync that
        // arrives during the gate wait cancel this attempt; an active disconnect makes the call
        // return Rejected with no attempts.
        lock (publicationLock)
        {
            if (disconnectInProgress)
            {
                connectCancellation.Dispose();
                return new TransportDecision(TransportDecisionState.Rejected, null, ImmutableArray<TransportAttempt>.Empty);
            }
            activeConnectCancellation = connectCancellation;
            activeAttempt = attemptPublication;
            generation = disconnectGeneration;
        }
        try
        {
            // Only the caller's token can abandon this wait, and the catch below unpublishes this
            // attempt and disposes its source before rethrowing.
            await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lock (publicationLock)
            {
                if (ReferenceEquals(activeConnectCancellation, connectCancellation))
                {
                    activeConnectCancellation = null;
                    activeAttempt = null;
                }
                connectCancellation.Dispose();
            }
            throw;
        }
        try
        {
        var attempts = new List<TransportAttempt>();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (CleanupRequired)
            {
                await CleanupTransportAsync().ConfigureAwait(false);
            }
            for (var index = 0; index < engines.Length; index++)
            {
                connectCancellation.Token.ThrowIfCancellationRequested();
                var engine = engines[index];
                var measurements = new List<TransportStageMeasurement>();
                var failed = false;
                // Each stage runs in RequiredStages order, and the first failing stage ends
                // measurement of this engine.
                foreach (var stage in RequiredStages)
                {
                connectCancellation.Token.ThrowIfCancellationRequested();
                var measurement = await MeasureAsync(engine, profile, stage, connectCancellation.Token).ConfigureAwait(false);
                measurements.Add(measurement);
                if (measurement.Failure is { } failure)
                {
                    // Any owned engine is stopped first. A classified Blocked or Rejected state
                    // ends the whole call with that state, while any other state moves on to the
                    // next engine.
                    var state = Classify(failure);
                var cleanupFailed = false;
                if (ownedEngine is not null && !await StopBoundedAsync(ownedEngine).ConfigureAwait(false))
                {
                    CleanupRequired = true;
                    cleanupFailed = true;
                }
                else
                {
                    ownedEngine = null;
                }
                    var completed = attempts.Append(new TransportAttempt(
                        engine.TransportId,
                        measurements.ToImmutableArray())).ToArray();
                    attempts = [.. completed];
                    if (cleanupFailed)
                    {
                        return Blocked(TransportDecisionState.BlockedUnknown, attempts);
                    }
                if (state is TransportDecisionState.BlockedNetwork or TransportDecisionState.BlockedSecurity or TransportDecisionState.BlockedUnknown or TransportDecisionState.Rejected)
                {
                    return Blocked(state, attempts);
                }
                failed = true;
                break;
                }
            }
                if (failed)
                {
                    continue;
                }
                Task connectTask;
                try
                {
                    // A synchronous throw other than cancellation is wrapped in a faulted task, so
                    // AwaitBoundedAsync handles every connect failure the same way.
                    connectTask = engine.ConnectAsync(profile, RedactedSecrets.Empty, connectCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // The decision built here is discarded; the call only stops the engine, or
                    // leaves cleanup pending, before the cancellation is rethrown.
                    await BlockUnknownAfterCleanupAsync(engine, attempts, measurements).ConfigureAwait(false);
                    throw;
                }
                catch (Exception exception)
                {
                    connectTask = Task.FromException(exception);
                }
                // Bounds the engine connect by measurementTimeout; the result carries completion,
                // any failure and the elapsed duration.
                var connectResult = await AwaitBoundedAsync(connectTask, measurementTimeout).ConfigureAwait(false);
                if (connectResult is { IsCompleted: true, Failure: null })
                {
                try
                {
                    // The engine is owned before the hook runs, so a hook failure or invalidation
                    // below still stops it.
                    ownedEngine = engine;
                    await afterConnectedValidationBeforeCommit().ConfigureAwait(false);
                    lock (publicationLock)
                    {
                        // A changed cancellation source or generation means DisconnectAsync ran
                        // after this attempt started, so the engine is dropped rather than
                        // committed.
                        if (!ReferenceEquals(activeConnectCancellation, connectCancellation) || disconnectGeneration != generation)
                        {
                            ownedEngine = null;
                            throw new OperationCanceledException("Transport connection was invalidated before commit.", connectCancellation.Token);
                        }
                        // Fails when Disconnect already marked this attempt, so a disconnect and a
                        // commit cannot both succeed.
                        if (!attemptPublication.TryConnect())
                        {
                            throw new OperationCanceledException("Transport connection publication was invalidated.", connectCancellation.Token);
                        }
                    }
                    attempts.Add(new TransportAttempt(engine.TransportId, measurements.ToImmutableArray()));
                    return new TransportDecision(TransportDecisionState.Connected, engine.TransportId, [.. attempts]);
                }
                catch
                {
                    // Because this catch returns a decision, invalidation and hook failures never
                    // escape as exceptions. A confirmed stop records a DataPathStalled stage
                    // charged the full measurement timeout and yields BlockedNetwork; otherwise
                    // cleanup stays pending and the result is BlockedUnknown.
                    if (CleanupRequired || (ownedEngine is not null && await StopBoundedAsync(ownedEngine).ConfigureAwait(false)))
                    {
                        CleanupRequired = false;
                        ownedEngine = null;
                        attempts.Add(new TransportAttempt(
                            engine.TransportId,
                            measurements.Append(new TransportStageMeasurement(TransportStage.DataPathVerified, TransportFailure.DataPathStalled, measurementTimeout)).ToImmutableArray()));
                        return Blocked(TransportDecisionState.BlockedNetwork, attempts);
                    }
                    else
                    {
                        CleanupRequired = true;
                        return Blocked(TransportDecisionState.BlockedUnknown, attempts);
                    }
                }
                }
                // A connect that failed or timed out still stops the engine. If the stop is
                // unconfirmed the call ends as BlockedUnknown instead of trying the next engine.
                if (CleanupRequired || !await StopBoundedAsync(ownedEngine ?? engine).ConfigureAwait(false))
                {
                    CleanupRequired = true;
                    attempts.Add(new TransportAttempt(engine.TransportId, measurements.ToImmutableArray()));
                    return Blocked(TransportDecisionState.BlockedUnknown, attempts);
                }
                CleanupRequired = false;
                ownedEngine = null;
                // Records the connect outcome as a DataPathVerified stage: the engine's own
                // failure if it reported one, otherwise DataPathStalled, as after a timeout.
                measurements.Add(connectResult.Failure is { } connectFailure
                    ? new TransportStageMeasurement(TransportStage.DataPathVerified, connectFailure, connectResult.Duration)
                    : new TransportStageMeasurement(TransportStage.DataPathVerified, TransportFailure.DataPathStalled, connectResult.Duration));
                attempts.Add(new TransportAttempt(engine.TransportId, measurements.ToImmutableArray()));
            }
            // Reached only when every engine was tried and none connected.
            return Blocked(TransportDecisionState.BlockedNetwork, attempts);
        }
        catch (OperationCanceledException) when (ownedEngine is not null)
        {
            await BlockUnknownAfterCleanupAsync(ownedEngine, attempts, []).ConfigureAwait(false);
            throw;
        }
        catch
        {
            if (ownedEngine is not null)
            {
                await BlockUnknownAfterCleanupAsync(ownedEngine, attempts, []).ConfigureAwait(false);
                throw;
            }
            // With no owned engine, any other exception, including a cancellation from the checks
            // above, becomes BlockedUnknown with cleanup marked pending.
            CleanupRequired = true;
            ownedEngine = null;
            return Blocked(TransportDecisionState.BlockedUnknown, attempts);
        }
        }
        finally
        {
            // Unpublishing under the lock before disposal means DisconnectAsync, which cancels
            // under the same lock, never cancels a disposed source.
            lock (publicationLock)
            {
                if (ReferenceEquals(activeConnectCancellation, connectCancellation))
                {
                    activeConnectCancellation = null;
                    activeAttempt = null;
                }
            }
            operationGate.Release();
            connectCancellation.Dispose();
        }
    }

    /// <summary>
    /// Invalidates any running connect, waits for it to leave the gate, then stops the owned
    /// engine; an unconfirmed stop throws and leaves CleanupRequired set.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (publicationLock)
        {
            // Wrapping is harmless because the counter is only compared for equality with the
            // value a connect captured.
            unchecked { disconnectGeneration++; }
            disconnectInProgress = true;
            // Marks the attempt disconnected before cancelling, so its TryConnect fails even if it
            // is already past its last cancellation check.
            activeAttempt?.Disconnect();
            activeConnectCancellation?.Cancel();
        }
        // Waits without a token so the stop below always runs once the attempt has been
        // invalidated.
        await operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (ownedEngine is not null && !await StopBoundedAsync(ownedEngine).ConfigureAwait(false))
            {
                CleanupRequired = true;
                throw new InvalidOperationException("Encrypted transport cleanup failed.");
            }
            ownedEngine = null;
            CleanupRequired = false;
        }
        finally
        {
            operationGate.Release();
            lock (publicationLock)
            {
                // Cleared only after the gate is released, so new connects are rejected for the
                // whole disconnect.
                disconnectInProgress = false;
            }
        }
    }

    /// <summary>
    /// Stops the engine and clears ownership on success, or sets CleanupRequired. The existing
    /// CleanupRequired value is left alone when the stop succeeds.
    /// </summary>
    private async Task<TransportDecision> BlockUnknownAfterCleanupAsync(
        ITransportEngine engine,
        List<TransportAttempt> previousAttempts,
        List<TransportStageMeasurement> measurements)
    {
        if (!await StopBoundedAsync(engine).ConfigureAwait(false))
        {
            CleanupRequired = true;
        }
        else
        {
            ownedEngine = null;
        }
        var attempts = previousAttempts.Append(new TransportAttempt(
            engine.TransportId,
            measurements.ToImmutableArray())).ToArray();
        return Blocked(TransportDecisionState.BlockedUnknown, attempts);
    }

    /// <summary>
    /// Shares one StopAsync task across calls and bounds only the wait, not the stop itself. If a
    /// stop for another engine is still pending, it returns false without starting one. With a
    /// 5-second timeout and an 8-second stop, the first call returns false and a second call for
    /// the same engine returns true about 3 seconds into its wait.
    /// </summary>
    private async Task<bool> StopBoundedAsync(ITransportEngine engine)
    {
        if (inFlightCleanup is null)
        {
            cleanupEngine = engine;
            try
            {
                // CancellationToken.None lets the stop keep running after a waiter times out.
                inFlightCleanup = engine.StopAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                inFlightCleanup = Task.FromException(exception);
            }
        }
        else if (!ReferenceEquals(cleanupEngine, engine))
        {
            return false;
        }
        try
        {
            await inFlightCleanup.WaitAsync(cleanupTimeout).ConfigureAwait(false);
            inFlightCleanup = null;
            cleanupEngine = null;
            return true;
        }
        catch (TimeoutException)
        {
            // The pending task is kept so the next call for the same engine resumes waiting on it
            // instead of starting a second stop.
            return false;
        }
        catch
        {
            // A faulted stop is forgotten, so a later call starts a fresh StopAsync.
            inFlightCleanup = null;
            cleanupEngine = null;
            return false;
        }
    }

    /// <summary>
    /// Copies the attempts into a new immutable array, so later changes to the caller's list do not
    /// alter the decision.
    /// </summary>
    private static TransportDecision Blocked(TransportDecisionState state, IEnumerable<TransportAttempt> attempts)
    {
        return new TransportDecision(state, null, [.. attempts]);
    }

    /// <summary>
    /// One-shot outcome for a single connect call: 0 open, 1 connected, 2 disconnected. Whichever
    /// of TryConnect or Disconnect runs first fixes the value.
    /// </summary>
    private sealed class AttemptPublication
    {
        private int terminal;

        public bool TryConnect()
        {
            return Interlocked.CompareExchange(ref terminal, 1, 0) == 0;
        }

        public void Disconnect()
        {
            // Has no effect after a successful TryConnect, because the compare only succeeds from
            // 0.
            Interlocked.CompareExchange(ref terminal, 2, 0);
        }
    }
}
