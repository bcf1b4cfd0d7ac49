/*
 * Provides the bounded helper steps of the fail-closed transport orchestrator, working on state it
 * shares with the rest of the class (cleanupEngine, ownedEngine, engines, CleanupRequired,
 * measurementTimeout). Cleanup stops engines one by one through StopBoundedAsync and clears the
 * owned-engine state only after every stop succeeds. Measurement wraps an engine's stage probe in
 * a timeout and turns every outcome except caller cancellation into a TransportStageMeasurement
 * for the requested stage. TimeoutFailure and Classify map failures onto failure kinds and
 * decision states, and AwaitBoundedAsync gives a plain task the same timeout treatment.
 */
using System.Diagnostics;

namespace RenleBex.Core.Transport;

public sealed partial class FailClosedTransportOrchestrator
{
    private async Task CleanupTransportAsync()
    {
        // Finish a stop still in flight, then stop the owned engine, or every engine when none is known to be up.
        var pending = cleanupEngine is null ? Array.Empty<ITransportEngine>() : [cleanupEngine];
        // The pending-stop engine comes first, and Distinct drops it if it is also the owned
        // engine, so no engine is stopped twice. ToArray fixes the list before the first await.
        foreach (var engine in pending.Concat(ownedEngine is null ? engines : [ownedEngine]).Distinct().ToArray())
        {
            if (!await StopBoundedAsync(engine).ConfigureAwait(false))
            {
                // Throwing here leaves ownedEngine and CleanupRequired as they were, so a later
                // call runs the whole cleanup again.
                throw new InvalidOperationException("Encrypted transport cleanup is still pending.");
            }
        }
        // Reached only when every stop in the list returned true.
        ownedEngine = null;
        CleanupRequired = false;
    }

    private async Task<TransportStageMeasurement> MeasureAsync(
        ITransportEngine engine,
        TransportProfile profile,
        TransportStage stage,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            // WaitAsync bounds the engine call by measurementTimeout. On expiry it throws
            // TimeoutException, while the engine's own task may keep running.
            var measurement = await engine.MeasureAsync(profile, stage, cancellationToken)
                .WaitAsync(measurementTimeout, cancellationToken)
                .ConfigureAwait(false);
            // A null result, or one that reports a different stage, is recorded as Unknown for the
            // requested stage, using the elapsed time measured here.
            return measurement is not null && measurement.Stage == stage
                ? measurement
                : new TransportStageMeasurement(stage, TransportFailure.Unknown, Stopwatch.GetElapsedTime(started));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation the caller asked for propagates. An OperationCanceledException
            // raised while the token is not cancelled falls to the generic catch and becomes
            // Unknown.
            throw;
        }
        catch (TimeoutException)
        {
            // A timeout becomes a stage-specific failure; for example, a timeout at
            // EndpointResolved is reported as DnsFailure.
            return new TransportStageMeasurement(stage, TimeoutFailure(stage), Stopwatch.GetElapsedTime(started));
        }
        catch (Exception)
        {
            return new TransportStageMeasurement(stage, TransportFailure.Unknown, Stopwatch.GetElapsedTime(started));
        }
    }

    /// <summary>
    /// Any stage not listed explicitly maps to HandshakeTimeout.
    /// </summary>
    private static TransportFailure TimeoutFailure(TransportStage stage) => stage switch
    {
        TransportStage.EndpointResolved => TransportFailure.DnsFailure,
        TransportStage.DataPathVerified or TransportStage.EgressVerified => TransportFailure.DataPathStalled,
        _ => TransportFailure.HandshakeTimeout,
    };

    private static TransportDecisionState Classify(TransportFailure failure)
    {
        // Security-fatal membership is tested first, so a failure in both sets is BlockedSecurity,
        // and a failure in neither set is BlockedUnknown.
        if (SecurityFatalFailures.Contains(failure))
        {
            return TransportDecisionState.BlockedSecurity;
        }
        return NetworkRetryableFailures.Contains(failure)
            ? TransportDecisionState.BlockedNoTransport
            : TransportDecisionState.BlockedUnknown;
    }

    private static async Task<BoundedResult> AwaitBoundedAsync(Task task, TimeSpan timeout)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            await task.WaitAsync(timeout).ConfigureAwait(false);
            return new BoundedResult(true, null, Stopwatch.GetElapsedTime(started));
        }
        catch (TimeoutException)
        {
            return new BoundedResult(false, TransportFailure.HandshakeTimeout, Stopwatch.GetElapsedTime(started));
        }
        catch (Exception)
        {
            // A faulted or cancelled task counts as completed with an Unknown failure. Only a
            // timeout reports IsCompleted false, meaning the task may still be running.
            return new BoundedResult(true, TransportFailure.Unknown, Stopwatch.GetElapsedTime(started));
        }
    }

    private sealed record BoundedResult(bool IsCompleted, TransportFailure? Failure, TimeSpan Duration);
}
