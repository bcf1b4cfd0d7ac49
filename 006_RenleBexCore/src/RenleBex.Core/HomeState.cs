/*
 * Immutable snapshot of VPN state, published by IVpnRepository through Current and StateChanged.
 * It holds connection state, the selected server, metrics, access requirement, loading and error
 * text, the server catalog, traffic modes and gaming-path figures; because it is a record, a
 * change means building a new instance.
 */
namespace RenleBex.Core;

public sealed record HomeState(
    ConnectionState ConnectionState,
    ServerSummary? SelectedServer,
    ConnectionMetrics Metrics,
    bool SmartRouteEnabled,
    AccessRequirement AccessRequirement = AccessRequirement.None,
    bool IsLoading = false,
    string? ErrorMessage = null,
    IReadOnlyList<VpnServer>? Servers = null,
    string? SelectedServerId = null,
    bool IsServerCatalogLoaded = false,
    string? ServerCatalogError = null,
    TrafficMode RequestedTrafficMode = TrafficMode.FullVpn,
    TrafficMode EffectiveTrafficMode = TrafficMode.FullVpn,
    int TrafficPolicyRevision = TrafficPolicy.CurrentSchemaVersion,
    bool GamingAccelerationEnabled = false,
    string? GamingSelectionStatus = null,
    int? GamingLossBasisPoints = null,
    int? GamingP95LatencyMs = null,
    int? GamingJitterMs = null)
{
    /// <summary>
    /// Starting snapshot: disconnected, no server, smart route off, and metrics holding two nulls,
    /// a zero duration and two zeros; every other member keeps its constructor default.
    /// </summary>
    public static HomeState Empty { get; } = new(
        ConnectionState.Disconnected,
        SelectedServer: null,
        Metrics: new ConnectionMetrics(null, null, TimeSpan.Zero, 0, 0),
        SmartRouteEnabled: false);
}
