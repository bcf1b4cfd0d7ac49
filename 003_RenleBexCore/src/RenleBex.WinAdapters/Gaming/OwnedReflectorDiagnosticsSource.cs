/*
 * Measures each target of a verified probe plan by sending plan.SampleCount probes one at a time
 * to its pinned address. It reduces the round-trip times to four observations per target: packet
 * loss, median, 95th percentile and jitter. Targets run concurrently, and Task.WhenAll keeps their
 * arrays in target order before they are flattened. The trust file is loaded in the constructor,
 * so a missing or bad file fails construction. A target that Resolve refuses throws and fails the
 * whole capture.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RenleBex.Core.Diagnostics;

namespace RenleBex.WinAdapters;

// Passive pre-connect measurement of the RenleBex-owned reflectors a verified
// probe plan names, at their installed known-node addresses: packet loss,
// median and p95 round-trip time, and jitter per target.
internal sealed class OwnedReflectorDiagnosticsSource : IReadOnlyDiagnosticsSource
{
    /// <summary>
    /// Each observation is fresh for five minutes from the moment its target's sampling ended.
    /// </summary>
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(5);
    private readonly InstalledProbePlanTrust knownNodes;

    public OwnedReflectorDiagnosticsSource()
    {
        knownNodes = InstalledProbePlanTrust.Load(AppContext.BaseDirectory);
    }

    public async Task<IReadOnlyList<NetworkObservation>> CaptureAsync(
        VerifiedProbePlan plan,
        DiagnosticPhase phase,
        CancellationToken cancellationToken)
    {
        ProbePlan verified = plan.Plan;
        var perTarget = await Task.WhenAll(verified.Targets.Select(target =>
            MeasureTargetAsync(target, verified, phase, cancellationToken))).ConfigureAwait(false);
        return perTarget.SelectMany(observations => observations).ToArray();
    }

    private async Task<NetworkObservation[]> MeasureTargetAsync(
        ProbeTarget target, ProbePlan plan, DiagnosticPhase phase, CancellationToken ct)
    {
        IPEndPoint endpoint = knownNodes.Resolve(target);
        var rtts = new List<double>();
        // Samples are sequential, so a target with N samples and timeout T can take up to about N
        // times T. A sample that gets no reply adds no RTT.
        for (int sample = 0; sample < plan.SampleCount; sample++)
        {
            double? rtt = await ProbeOnceAsync(target.Protocol, endpoint, sample, plan.PerSampleTimeout, ct).ConfigureAwait(false);
            if (rtt is { } value) rtts.Add(value);
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        NetworkObservation Observe(string metric, double? value, string unit, int samples) => new(
            metric, value, unit, phase, DiagnosticTargetKind.OwnedReflector, target.Id, target.Protocol,
            target.AddressFamily, samples, now, FreshFor,
            value is null ? ObservationConfidence.Low : ObservationConfidence.High,
            value is null ? "no-replies" : null);

        // Loss counts the samples without an RTT: 10 samples with 7 replies give 100 × 3 / 10 = 30
        // percent.
        double loss = 100.0 * (plan.SampleCount - rtts.Count) / plan.SampleCount;
        var lossObservation = Observe("packet-loss", loss, "percent", plan.SampleCount);
        if (rtts.Count == 0)
        {
            // With no replies, loss reports 100 percent. Each timing metric gets a null value,
            // zero samples, Low confidence and the note no-replies.
            return [lossObservation, Observe("rtt-median", null, "ms", 0), Observe("rtt-p95", null, "ms", 0), Observe("jitter", null, "ms", 0)];
        }

        // Jitter is the mean absolute difference between consecutive RTTs in send order. RTTs 10,
        // 14, 12 give (4 + 2) / 2 = 3 ms; a single reply gives 0.
        double jitter = rtts.Count < 2 ? 0 : rtts.Zip(rtts.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        double[] sorted = rtts.Order().ToArray();
        // For an even count the two middle values are averaged: sorted 10, 12, 14, 20 give (12 +
        // 14) / 2 = 13 ms.
        double median = sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
        // Nearest-rank percentile. With 10 replies the index is ceil(9.5) − 1 = 9, the largest
        // RTT; with 20 replies it is 18, the 19th smallest.
        double p95 = sorted[(int)Math.Ceiling(0.95 * sorted.Length) - 1];
        return
        [
            lossObservation,
            Observe("rtt-median", median, "ms", rtts.Count),
            Observe("rtt-p95", p95, "ms", rtts.Count),
            Observe("jitter", jitter, "ms", rtts.Count)
        ];
    }

    // One sample: a UDP echo round trip, or a TCP connect for tcp_connect/https.
    // Null when no reply came within the per-sample timeout.
    private static async Task<double?> ProbeOnceAsync(
        ProbeProtocol protocol, IPEndPoint endpoint, int sample, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        // Only UdpEcho takes the UDP path; every other protocol value is timed as a plain TCP
        // connect.
        bool udp = protocol == ProbeProtocol.UdpEcho;
        using var socket = new Socket(endpoint.AddressFamily, udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp);
        // The clock starts before the connect, so a UDP sample also includes any non-matching
        // datagrams read and discarded below.
        long started = Stopwatch.GetTimestamp();
        try
        {
            if (udp)
            {
                // The probe is the 4-byte sample index followed by 12 random bytes. A late echo of
                // an earlier sample, or any other datagram, therefore fails the comparison and is
                // read past.
                byte[] probe = new byte[16];
                BitConverter.TryWriteBytes(probe, sample);
                Random.Shared.NextBytes(probe.AsSpan(4));
                await socket.ConnectAsync(endpoint, deadline.Token).ConfigureAwait(false);
                await socket.SendAsync(probe, SocketFlags.None, deadline.Token).ConfigureAwait(false);
                byte[] reply = new byte[64];
                int received;
                // Keeps reading until a datagram equal to the probe arrives. If none does, the
                // deadline token ends the wait with a cancellation.
                do received = await socket.ReceiveAsync(reply, SocketFlags.None, deadline.Token).ConfigureAwait(false);
                while (!reply.AsSpan(0, received).SequenceEqual(probe));
            }
            else
            {
                await socket.ConnectAsync(endpoint, deadline.Token).ConfigureAwait(false);
            }
            return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the per-sample deadline fired. Cancellation by the caller's token
            // is not caught and ends the whole capture.
            return null;
        }
        catch (SocketException)
        {
            // A refused, unreachable or reset socket also counts as a lost sample.
            return null;
        }
    }
}
