/*
 * Takes the gaming path from a signed probe plan to a locked node. PassiveDiagnosticsOrchestrator
 * verifies the plan, passes its revision through the revision gate and collects observations from
 * its sources. GamingMeasurementAssembler turns those into one measurement per server, and
 * GamingNodeScorer picks the winner. GamingSessionNodeLock then holds that winner for one session
 * id. The fakes at the end supply a gate that keeps a floor and a source that returns fixed
 * observations. The Reflector helper builds the four metrics observed for each target.
 */
using RenleBex.Core.Diagnostics;
using RenleBex.Core.Gaming;

namespace RenleBex.Tests.Core;

public sealed class GamingDiagnosticsTests
{
    private static readonly DateTimeOffset Now = CoreTestSigning.Now;
    /// <summary>
    /// Static ranks used as a late tie-break; every server in the plan must have one.
    /// </summary>
    private static readonly Dictionary<string, int> Ranks = new() { ["fra-1"] = 1, ["ams-1"] = 2 };

    [Fact]
    public async Task Capture_assemble_score_and_lock_the_gaming_node_for_the_session()
    {
        using var authority = new CoreTestSigning();
        var envelope = authority.SignPlan(CoreTestSigning.GamingPlan());
        // Floor 2 and plan revision 3: the gate accepts, and the floor moves up to 3.
        var gate = new CoreFakeRevisionGate(2);
        var orchestrator = new PassiveDiagnosticsOrchestrator(
            new ProbePlanEnvelopeVerifier([authority.Spki]),
            gate,
            [new CoreFakeDiagnosticsSource(_ => [.. Reflector("t-fra", 0.5, 20, 31.5, 2), .. Reflector("t-ams", 0, 25, 40, 3)])],
            () => Now);

        var snapshot = await orchestrator.CaptureAsync(envelope, "session-1", DiagnosticPhase.PreConnect);
        var measurements = GamingMeasurementAssembler.Assemble(envelope.Plan, snapshot, Ranks, Now);
        var digest = ProbePlanEnvelopeDigest.ComputeSha256(envelope);
        var decision = new GamingNodeScorer().Select(measurements, Now, "session-1", 3, digest);

        // Eight observations: two targets times four metrics.
        Assert.Equal((3, 8), (gate.Floor, snapshot.Observations.Length));
        var fra = measurements.Single(value => value.ServerId == "fra-1");
        // Units are converted: 0.5% becomes 50 basis points (1% = 100), and milliseconds become
        // microseconds, so 31.5 ms is 31,500.
        Assert.Equal((50, 31_500L, 2_000L, 20_000L, 10, 1), (fra.LossBasisPoints, fra.P95RttMicroseconds, fra.JitterMicroseconds, fra.MedianRttMicroseconds, fra.SuccessfulSamples, fra.StaticRank));
        // ams wins even with higher latency because loss is compared first.
        Assert.Equal(("ams-1", GamingSelectionReason.LowestLoss, "session-1", 3, digest),
            (decision.ServerId, decision.Reason, decision.SessionId, decision.ProbePlanRevision, decision.ProbePlanSha256));

        var nodeLock = new GamingSessionNodeLock();
        // Committing the same decision twice is accepted. Switching server within the session,
        // clearing another session, or a null session id are all refused.
        nodeLock.Commit(decision);
        nodeLock.Commit(decision);
        Assert.Throws<InvalidOperationException>(() => nodeLock.Commit(decision with { ServerId = "fra-1" }));
        Assert.Throws<InvalidOperationException>(() => nodeLock.Clear("session-2"));
        Assert.Throws<ArgumentException>(() => nodeLock.Commit(decision with { SessionId = null }));
        nodeLock.Clear("session-1");
        Assert.Null(nodeLock.Current);
    }

    [Fact]
    public async Task Capture_rejects_rollback_lost_race_and_evidence_outside_the_plan()
    {
        using var authority = new CoreTestSigning();
        var envelope = authority.SignPlan(CoreTestSigning.GamingPlan());
        PassiveDiagnosticsOrchestrator Orchestrator(CoreFakeRevisionGate gate, params NetworkObservation[] observations) => new(
            new ProbePlanEnvelopeVerifier([authority.Spki]), gate, [new CoreFakeDiagnosticsSource(_ => observations)], () => Now);
        var valid = Reflector("t-fra", 0, 20, 30, 2)[0];

        // Floor 4 above revision 3 is a rollback and raises ArgumentException. A gate that refuses
        // to accept raises InvalidDataException.
        await Assert.ThrowsAsync<ArgumentException>(() => Orchestrator(new(4), valid).CaptureAsync(envelope, "s", DiagnosticPhase.PreConnect));
        await Assert.ThrowsAsync<InvalidDataException>(() => Orchestrator(new(1) { RefuseAccept = true }, valid).CaptureAsync(envelope, "s", DiagnosticPhase.PreConnect));
        // An observation for a target not in the plan, or with 11 samples where the plan allows
        // 10, is refused.
        foreach (var observation in new[] { valid with { TargetId = "t-unplanned" }, valid with { SampleCount = 11 } })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => Orchestrator(new(1), observation).CaptureAsync(envelope, "s", DiagnosticPhase.PreConnect));
        }
        // The same observation twice raises ArgumentException, and a cancelled token stops the
        // capture.
        await Assert.ThrowsAsync<ArgumentException>(() => Orchestrator(new(1), valid, valid).CaptureAsync(envelope, "s", DiagnosticPhase.PreConnect));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Orchestrator(new(1), valid).CaptureAsync(envelope, "s", DiagnosticPhase.PreConnect, new CancellationToken(true)));
    }

    [Fact]
    public void Assembler_marks_unreachable_nodes_and_rejects_incomplete_evidence()
    {
        var plan = CoreTestSigning.GamingPlan();
        // fra gets 100% loss, and its latency metrics have no value, zero samples and a
        // "no-replies" reason.
        var noReplies = Reflector("t-fra", 100, 0, 0, 0)
            .Select(value => value.Metric == "packet-loss" ? value : value with { Value = null, SampleCount = 0, UnavailableReason = "no-replies" });
        var measurements = GamingMeasurementAssembler.Assemble(plan, Snapshot([.. noReplies, .. Reflector("t-ams", 1, 20, 30, 2)]), Ranks, Now);

        var unreachable = measurements.Single(value => value.ServerId == "fra-1");
        // 100% becomes 10,000 basis points, with no successful samples and a P95 of 0.
        Assert.Equal((10_000, 0, 0L), (unreachable.LossBasisPoints, unreachable.SuccessfulSamples, unreachable.P95RttMicroseconds));
        Assert.Equal("ams-1", new GamingNodeScorer().Select(measurements, Now).ServerId);
        // An unreachable node alone cannot be chosen, so Select throws.
        Assert.Throws<InvalidOperationException>(() => new GamingNodeScorer().Select([unreachable], Now));

        var complete = Reflector("t-fra", 0, 20, 30, 2).Concat(Reflector("t-ams", 0, 20, 30, 2)).ToArray();
        // Missing the first observation, lacking a rank for ams-1, or a packet-loss unit other
        // than percent all count as incomplete evidence.
        Assert.Throws<InvalidDataException>(() => GamingMeasurementAssembler.Assemble(plan, Snapshot(complete[1..]), Ranks, Now));
        Assert.Throws<InvalidDataException>(() => GamingMeasurementAssembler.Assemble(plan, Snapshot(complete), new Dictionary<string, int> { ["fra-1"] = 1 }, Now));
        Assert.Throws<InvalidDataException>(() => GamingMeasurementAssembler.Assemble(plan, Snapshot([complete[0] with { Unit = "count" }, .. complete[1..]]), Ranks, Now));
    }

    [Fact]
    public void Scorer_orders_loss_p95_jitter_median_rank_then_id_and_names_the_reason()
    {
        var scorer = new GamingNodeScorer();
        // The baseline has loss 0, P95 30, jitter 2, median 20 and rank 1. Each rival differs in
        // one key from it, so the first key that differs decides the winner. For example, a median
        // of 19 beats 20 once P95 and jitter tie. With every key equal, "a-node" wins on ordinal
        // id. The last rival is better on latency but has 1 basis point of loss, so it loses.
        var baseline = Measurement("b-node", 0, 30, 2, 20, 1);
        (GamingNodeMeasurement Rival, string Winner, GamingSelectionReason Reason)[] cases =
        [
            (baseline with { ServerId = "a-node", P95RttMicroseconds = 31 }, "b-node", GamingSelectionReason.LowestP95Latency),
            (baseline with { ServerId = "a-node", JitterMicroseconds = 3 }, "b-node", GamingSelectionReason.LowestJitter),
            (baseline with { ServerId = "a-node", MedianRttMicroseconds = 19 }, "a-node", GamingSelectionReason.LowestMedianLatency),
            (baseline with { ServerId = "a-node", StaticRank = 2 }, "b-node", GamingSelectionReason.StaticRankTieBreak),
            (baseline with { ServerId = "a-node" }, "a-node", GamingSelectionReason.StableServerIdTieBreak),
            (baseline with { ServerId = "a-node", LossBasisPoints = 1, P95RttMicroseconds = 1, MedianRttMicroseconds = 1 }, "b-node", GamingSelectionReason.LowestLoss),
        ];
        foreach (var (rival, winner, reason) in cases)
        {
            var decision = scorer.Select([baseline, rival], Now);
            Assert.Equal((winner, reason), (decision.ServerId, decision.Reason));
        }

        // A session id passed on its own, duplicate server ids, and an observation 20 minutes old
        // against a 5-minute validity are rejected. An empty list cannot yield a winner.
        Assert.Throws<ArgumentException>(() => scorer.Select([baseline], Now, "session-1"));
        Assert.Throws<ArgumentException>(() => scorer.Select([baseline, baseline], Now));
        Assert.Throws<ArgumentException>(() => scorer.Select([baseline with { ObservedAt = Now.AddMinutes(-20) }], Now));
        Assert.Throws<InvalidOperationException>(() => scorer.Select([], Now));
    }

    /// <summary>
    /// Ten samples in both count fields, observed at Now and valid for five minutes.
    /// </summary>
    private static GamingNodeMeasurement Measurement(string id, int loss, long p95, long jitter, long median, int rank) =>
        new(id, loss, p95, jitter, median, 10, 10, Now, TimeSpan.FromMinutes(5), rank);

    private static DiagnosticsSnapshot Snapshot(NetworkObservation[] observations) => new(1, "s", RenleBex.Core.TrafficMode.FullVpn, Now, [.. observations]);

    /// <summary>
    /// Four PreConnect owned-reflector observations for one target: loss in percent and three
    /// latencies in ms. Each has ten samples, high confidence and five minutes of validity.
    /// </summary>
    private static NetworkObservation[] Reflector(string target, double lossPercent, double median, double p95, double jitter)
    {
        NetworkObservation Observation(string metric, double value, string unit) => new(
            metric, value, unit, DiagnosticPhase.PreConnect, DiagnosticTargetKind.OwnedReflector, target, ProbeProtocol.UdpEcho,
            ProbeAddressFamily.IPv4, 10, Now, TimeSpan.FromMinutes(5), ObservationConfidence.High, null);
        return
        [
            Observation("packet-loss", lossPercent, "percent"),
            Observation("rtt-median", median, "ms"),
            Observation("rtt-p95", p95, "ms"),
            Observation("jitter", jitter, "ms"),
        ];
    }
}

/// <summary>
/// Accepts any revision at or above Floor unless RefuseAccept is set, and raises Floor to each
/// accepted revision.
/// </summary>
internal sealed class CoreFakeRevisionGate(int floor) : IProbePlanRevisionGate
{
    public int Floor { get; private set; } = floor;

    public bool RefuseAccept { get; init; }

    public ValueTask<int> ReadMinimumRevisionAsync(CancellationToken cancellationToken) => ValueTask.FromResult(Floor);

    public ValueTask<bool> TryAcceptAsync(int revision, CancellationToken cancellationToken)
    {
        var accepted = !RefuseAccept && revision >= Floor;
        Floor = accepted ? revision : Floor;
        return ValueTask.FromResult(accepted);
    }
}

/// <summary>
/// Returns whatever the delegate produces for the verified plan; the phase and token are ignored.
/// </summary>
internal sealed class CoreFakeDiagnosticsSource(Func<VerifiedProbePlan, IReadOnlyList<NetworkObservation>> capture) : IReadOnlyDiagnosticsSource
{
    public Task<IReadOnlyList<NetworkObservation>> CaptureAsync(VerifiedProbePlan plan, DiagnosticPhase phase, CancellationToken cancellationToken) =>
        Task.FromResult(capture(plan));
}
