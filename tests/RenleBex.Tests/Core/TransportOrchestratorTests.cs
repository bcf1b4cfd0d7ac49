/*
 * Drives FailClosedTransportOrchestrator through CoreFakeEngine doubles to pin down each decision
 * it makes. A connect measures every TransportStage of an engine before connecting it. It falls
 * back from the AmneziaWg engine to the VlessReality engine only for network failures, and blocks
 * on security failures or unexpected exceptions. A started engine stays owned until a stop
 * succeeds: until then CleanupRequired is set, no other engine is connected, and a connect issued
 * during a disconnect is rejected. CoreFakeEngine counts its calls and can be set to fail at a
 * stage, hang, throw, or hold its stop open.
 */
using RenleBex.Core.Transport;

namespace RenleBex.Tests.Core;

public sealed class TransportOrchestratorTests
{
    /// <summary>
    /// The fallback mode allows the VlessReality engine to be tried after the AmneziaWg engine.
    /// </summary>
    private static readonly TransportProfile Profile = new("profile-1", "fra-1", TransportFallbackMode.AwgThenVlessReality);

    [Fact]
    public async Task Connects_over_awg_and_disconnect_stops_it()
    {
        var awg = new CoreFakeEngine("awg", TransportKind.AmneziaWg);
        var reality = new CoreFakeEngine("reality", TransportKind.VlessReality);
        var orchestrator = new FailClosedTransportOrchestrator([awg, reality]);

        var decision = await orchestrator.ConnectAsync(Profile, CancellationToken.None);

        Assert.Equal((TransportDecisionState.Connected, "awg"), (decision.State, decision.SelectedTransportId));
        // A successful connect records one attempt, with a measurement for every stage in enum
        // order.
        Assert.Equal(Enum.GetValues<TransportStage>(), decision.Attempts.Single().Measurements.Select(value => value.Stage));
        // The reality engine is never measured once awg succeeds, and the engine receives
        // RedactedSecrets.Empty.
        Assert.Equal((1, 0, RedactedSecrets.Empty), (awg.Connects, reality.Measures, awg.LastSecrets));

        // Holding StopAsync open keeps the disconnect in progress, so a connect that starts
        // meanwhile can be observed.
        awg.StopGate = new TaskCompletionSource();
        var disconnecting = orchestrator.DisconnectAsync(CancellationToken.None);
        var duringDisconnect = await orchestrator.ConnectAsync(Profile, CancellationToken.None);
        awg.StopGate.SetResult();
        await disconnecting;

        // The overlapping connect is rejected without any attempt, and awg is stopped only once.
        Assert.Equal((TransportDecisionState.Rejected, 0), (duringDisconnect.State, duringDisconnect.Attempts.Length));
        Assert.Equal((1, false), (awg.Stops, orchestrator.CleanupRequired));
    }

    [Fact]
    public async Task Falls_back_to_reality_only_on_network_failures_and_blocks_otherwise()
    {
        // Each run builds a fresh orchestrator with a 200 ms timeout. It returns the reality
        // engine so a case can check whether that engine was ever measured.
        async Task<(TransportDecision Decision, CoreFakeEngine Reality)> Run(CoreFakeEngine awg, CoreFakeEngine? reality = null)
        {
            reality ??= new CoreFakeEngine("reality", TransportKind.VlessReality);
            return (await new FailClosedTransportOrchestrator([awg, reality], TimeSpan.FromMilliseconds(200))
                .ConnectAsync(Profile, CancellationToken.None), reality);
        }

        var (fallback, _) = await Run(new CoreFakeEngine("awg", TransportKind.AmneziaWg) { FailAt = (TransportStage.TransportEstablished, TransportFailure.UdpTimeout) });
        Assert.Equal((TransportDecisionState.Connected, "reality"), (fallback.State, fallback.SelectedTransportId));
        Assert.Equal(TransportFailure.UdpTimeout, fallback.Attempts[0].Measurements[^1].Failure);

        // A measurement that never completes is cut off by the 200 ms timeout and recorded as
        // DnsFailure on the first measurement. That counts as a network failure, so fallback
        // proceeds.
        var (slow, _) = await Run(new CoreFakeEngine("awg", TransportKind.AmneziaWg) { MeasureHangs = true });
        Assert.Equal(("reality", TransportFailure.DnsFailure), (slow.SelectedTransportId, slow.Attempts[0].Measurements[0].Failure));

        var refused = new CoreFakeEngine("awg", TransportKind.AmneziaWg) { ConnectFails = true };
        var (connectFails, _) = await Run(refused);
        // When the connect itself throws after all stages pass, the failure is recorded as Unknown
        // on the last measurement and the engine is stopped once. Fallback still proceeds, unlike
        // an exception thrown while measuring.
        Assert.Equal(("reality", TransportFailure.Unknown, 1), (connectFails.SelectedTransportId, connectFails.Attempts[0].Measurements[^1].Failure, refused.Stops));

        var (security, unused) = await Run(new CoreFakeEngine("awg", TransportKind.AmneziaWg) { FailAt = (TransportStage.PeerAuthenticated, TransportFailure.AuthenticationRejected) });
        // An authentication rejection blocks outright: nothing is selected and the reality engine
        // is never measured.
        Assert.Equal((TransportDecisionState.BlockedSecurity, null, 0), (security.State, security.SelectedTransportId, unused.Measures));

        // An exception thrown by MeasureAsync, as opposed to a reported failure, blocks as unknown
        // instead of falling back.
        var (unknown, _) = await Run(new CoreFakeEngine("awg", TransportKind.AmneziaWg) { MeasureThrows = true });
        Assert.Equal(TransportDecisionState.BlockedUnknown, unknown.State);

        var (network, _) = await Run(
            new CoreFakeEngine("awg", TransportKind.AmneziaWg) { FailAt = (TransportStage.EndpointResolved, TransportFailure.DnsFailure) },
            new CoreFakeEngine("reality", TransportKind.VlessReality) { FailAt = (TransportStage.EgressVerified, TransportFailure.Throttled) });
        // Network failures on both engines give BlockedNetwork, with one attempt per engine.
        Assert.Equal((TransportDecisionState.BlockedNetwork, 2), (network.State, network.Attempts.Length));

        // A list that holds only the VlessReality engine is refused at construction.
        Assert.Throws<ArgumentException>(() => new FailClosedTransportOrchestrator([new CoreFakeEngine("reality", TransportKind.VlessReality)]));
    }

    [Fact]
    public async Task Failed_cleanup_of_the_previous_engine_blocks_until_a_later_cleanup_succeeds()
    {
        var awg = new CoreFakeEngine("awg", TransportKind.AmneziaWg);
        var reality = new CoreFakeEngine("reality", TransportKind.VlessReality);
        var orchestrator = new FailClosedTransportOrchestrator([awg, reality], cleanupTimeout: TimeSpan.FromMilliseconds(100));
        // The first connect leaves awg running and owned by the orchestrator.
        await orchestrator.ConnectAsync(Profile, CancellationToken.None);
        awg.FailAt = (TransportStage.EndpointResolved, TransportFailure.DnsFailure);
        awg.StopFails = true;

        // Now awg fails DNS, so fallback would move to reality. Before that, the running awg
        // engine has to be stopped, and that stop fails. The decision is therefore BlockedUnknown,
        // reality is never connected, and the cleanup stays pending.
        var blocked = await orchestrator.ConnectAsync(Profile, CancellationToken.None);

        Assert.Equal((TransportDecisionState.BlockedUnknown, 0), (blocked.State, reality.Connects));
        Assert.True(orchestrator.CleanupRequired);

        awg.StopFails = false;
        awg.FailAt = null;
        // With the stop and the measurements healthy again, the pending cleanup succeeds and awg
        // connects again.
        var recovered = await orchestrator.ConnectAsync(Profile, CancellationToken.None);

        Assert.Equal((TransportDecisionState.Connected, "awg"), (recovered.State, recovered.SelectedTransportId));
        Assert.False(orchestrator.CleanupRequired);
    }

    [Fact]
    public async Task Rejected_post_connect_validation_stops_the_engine_or_leaves_it_to_disconnect()
    {
        var awg = new CoreFakeEngine("awg", TransportKind.AmneziaWg);
        var validationFails = true;
        // The hook runs after the engine connects and before the connection is committed. Any
        // exception it throws rejects the connection.
        var orchestrator = new FailClosedTransportOrchestrator([awg], cleanupTimeout: TimeSpan.FromMilliseconds(100), afterConnectedValidationBeforeCommit: () =>
            validationFails ? Task.FromException(new InvalidOperationException("egress mismatch")) : Task.CompletedTask);

        var blocked = await orchestrator.ConnectAsync(Profile, CancellationToken.None);
        // A rejected validation counts as a network block. The engine is stopped once and no
        // cleanup remains.
        Assert.Equal((TransportDecisionState.BlockedNetwork, 1, false), (blocked.State, awg.Stops, orchestrator.CleanupRequired));

        // An unproven stop keeps the engine owned, so the disconnect stops it.
        awg.StopFails = true;
        blocked = await orchestrator.ConnectAsync(Profile, CancellationToken.None);
        Assert.Equal((TransportDecisionState.BlockedUnknown, true), (blocked.State, orchestrator.CleanupRequired));
        awg.StopFails = false;
        await orchestrator.DisconnectAsync(CancellationToken.None);
        // Three stops in total: one after the first rejection, the failed one, and the one made by
        // the disconnect.
        Assert.Equal((3, false), (awg.Stops, orchestrator.CleanupRequired));

        validationFails = false;
        var connected = await orchestrator.ConnectAsync(Profile, CancellationToken.None);
        // The stop count stays at 3, so a committed connection is not stopped by the connect.
        Assert.Equal((TransportDecisionState.Connected, 3), (connected.State, awg.Stops));
        // A token that is already canceled makes ConnectAsync throw instead of returning a
        // decision.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => orchestrator.ConnectAsync(Profile, new CancellationToken(true)));
    }
}

/// <summary>
/// ITransportEngine double. FailAt and StopFails can change between connects, while the other
/// switches are fixed at construction. Call counters let the tests see which engines were measured,
/// connected or stopped.
/// </summary>
internal sealed class CoreFakeEngine(string id, TransportKind kind) : ITransportEngine
{
    public string TransportId => id;
    public TransportKind Kind => kind;
    public TransportSecurity Security => TransportSecurity.Encrypted;
    public (TransportStage Stage, TransportFailure Failure)? FailAt { get; set; }
    public bool MeasureHangs { get; init; }
    public bool MeasureThrows { get; init; }
    public bool ConnectFails { get; init; }
    public bool StopFails { get; set; }
    public TaskCompletionSource? StopGate { get; set; }
    public int Measures { get; private set; }
    public int Connects { get; private set; }
    public int Stops { get; private set; }
    public RedactedSecrets? LastSecrets { get; private set; }

    public async Task<TransportStageMeasurement> MeasureAsync(TransportProfile profile, TransportStage stage, CancellationToken cancellationToken)
    {
        Measures++;
        // Task.Delay with Timeout.Infinite ends only through cancellation, so this run finishes
        // only if the orchestrator cancels the token when its timeout expires.
        if (MeasureHangs) await Task.Delay(Timeout.Infinite, cancellationToken);
        if (MeasureThrows) throw new IOException("probe socket failed");
        // Only the stage named in FailAt reports its failure; every other stage succeeds with a 1
        // ms duration.
        return new TransportStageMeasurement(stage, FailAt is { } fail && fail.Stage == stage ? fail.Failure : null, TimeSpan.FromMilliseconds(1));
    }

    public Task ConnectAsync(TransportProfile profile, RedactedSecrets secrets, CancellationToken cancellationToken)
    {
        Connects++;
        LastSecrets = secrets;
        return ConnectFails ? Task.FromException(new IOException("tunnel refused")) : Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Stops++;
        // StopFails takes precedence. Otherwise StopGate, when set, holds the stop until the test
        // completes it. Stops is counted even when the stop fails.
        return StopFails ? Task.FromException(new IOException("stop failed")) : StopGate?.Task ?? Task.CompletedTask;
    }
}
