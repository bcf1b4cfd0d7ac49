/*
 * Declares what the native VPN connection code depends on: a backend API, a credential store, a
 * tunnel driver, a service-validated tunnel and a monotonic clock. It also supplies a
 * Stopwatch-backed clock singleton and a helper that turns a confirmed handshake into the first
 * connection metrics.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using RenleBex.Core;
using RenleBex.Core.Diagnostics;
using RenleBex.Privileged.Client;
using RenleBex.Privileged.Protocol;

namespace RenleBex.WinAdapters;

internal interface INativeVpnApi : IDisposable
{
    Task<IReadOnlyList<VpnServer>> GetVpnServersAsync(CancellationToken ct);
    Task<long> EnsureDeviceRegisteredAsync(string name, string platform, string publicKeyBase64, CancellationToken ct);
    Task<ProvisionedPeer> ProvisionDeviceAsync(long deviceId, string? serverId, CancellationToken ct);

    /// <summary>
    /// This is a default interface method, so an implementation that does not override it reports
    /// nothing and completes at once, which keeps diagnostics optional for implementers.
    /// </summary>
    public Task RecordTransportDiagnosticAsync(
        long deviceId,
        TransportDiagnosticEvent diagnostic,
        CancellationToken ct)
        => Task.CompletedTask;
}

/// <summary>
/// Callers share the single instance exposed by Instance, and the private constructor prevents any
/// other from being created. Stopwatch timestamps are monotonic, so elapsed times are not affected
/// by wall-clock changes.
/// </summary>
internal sealed class StopwatchMonotonicClock : IMonotonicClock
{
    internal static StopwatchMonotonicClock Instance { get; } = new();
    private StopwatchMonotonicClock()
    {
    }
    public long GetTimestamp() => Stopwatch.GetTimestamp();
    public TimeSpan GetElapsedTime(long startingTimestamp) => Stopwatch.GetElapsedTime(startingTimestamp);
}

internal interface IMonotonicClock
{
    long GetTimestamp();
    TimeSpan GetElapsedTime(long startingTimestamp);
}

internal interface INativeVpnCredentials
{
    bool IsAuthenticated { get; }
    long? DeviceId { get; set; }
    string? GamingSessionId { get; set; }
    (string priv, string pub) GetOrCreateDeviceKeyPair(Func<(string priv, string pub)> create);
    void ClearDeviceIdentity();
    void ClearSession();
}

internal interface INativeVpnTunnel
{
    Task InstallAndStartAsync(TunnelConfig config, CancellationToken ct);
    Task<TunnelPeerStatus?> AwaitHandshakeAsync(string serverPublicKeyBase64, TimeSpan timeout, CancellationToken ct);
    Task<TunnelPeerStatus?> TryGetPeerStatusAsync(string serverPublicKeyBase64, CancellationToken ct);
    Task UninstallAsync(CancellationToken ct = default);
}

// A tunnel whose service revalidates a signed transport profile itself.
internal interface INativeServiceOwnedTunnel
{
    /// <summary>
    /// The signed envelope JSON is passed alongside the config so the service can check the profile
    /// itself instead of relying on the caller.
    /// </summary>
    Task InstallAndStartProfileAsync(TunnelConfig config, string signedEnvelopeJson, CancellationToken ct);
}

/// <summary>
/// Setup time is rounded to whole milliseconds and clamped to the int range: 123.6 ms gives 124 and
/// a negative span gives 0. The byte counters are taken from the peer status as they are.
/// </summary>
internal static class ConnectionMetricPolicy
{
    // Setup metrics once the handshake is confirmed: the confirmed setup time
    // stands for latency until live samples arrive.
    public static ConnectionMetrics FromConfirmedSetup(TimeSpan setupElapsed, TunnelPeerStatus status)
        => new(
            LatencyMs: (int)Math.Clamp(Math.Round(setupElapsed.TotalMilliseconds), 0, int.MaxValue),
            DownloadedBytes: status.RxBytes,
            UploadedBytes: status.TxBytes);
}
