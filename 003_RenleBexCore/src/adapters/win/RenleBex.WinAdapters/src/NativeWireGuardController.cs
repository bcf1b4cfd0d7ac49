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
    Task<ProvisionedPeer> ProvisionDeviceAsync(long deviceId, string serverId, CancellationToken ct);

    public Task RecordTransportDiagnosticAsync(
        long deviceId,
        TransportDiagnosticEvent diagnostic,
        CancellationToken ct)
        => Task.CompletedTask;
}

internal sealed class StopwatchMonotonicClock : IMonotonicClock
{
    internal static StopwatchMonotonicClock Instance { get; } = new();
    private StopwatchMonotonicClock()
    {
    }
    public long GetTimestamp() => Stopwatch.GetTimestamp();
    public TimeSpan GetElapsedTime(long startingTimestamp) => Stopwatch.GetElapsedTime(startingTimestamp);
}
