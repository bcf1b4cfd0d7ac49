/*
 * Holds one route-policy receipt across the stages of a kill switch, guarded by a lock. The
 * receipt is read into a local inside the lock, and native calls run outside it. Pre-connect
 * install records a protected receipt when the allowed IPs and the local IPv6 state permit one.
 * Binding requires that receipt and replaces it with the native bound receipt or with null.
 * Presence checks, removal and owned-presence queries all start from the current receipt.
 */
using RenleBex.Privileged.Protocol;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RenleBex.TunnelService.Operations;

/// <summary>
/// Install stores the endpoint host in Id, leaves VpnLuid null and sets VpnRoutes false; a bound
/// receipt comes from the native layer.
/// </summary>
public sealed record RoutePolicyReceipt(
    string Id,
    bool EndpointException,
    bool BlackholeSplitDefault,
    ulong? VpnLuid,
    bool VpnRoutes);

public sealed class WindowsRouteKillSwitchAuthority : IRouteArtifactAuthority
{
    private readonly IWindowsRoutePolicyNative native;
    private readonly object sync = new();
    /// <summary>
    /// Null means no receipt is recorded; install and bind overwrite it, and removal clears it.
    /// </summary>
    private RoutePolicyReceipt? receipt;
    private readonly ILogger<WindowsRouteKillSwitchAuthority>? logger;
    public WindowsRouteKillSwitchAuthority() : this(
        new WindowsIpHelperRoutePolicyNative(),
        null)
    {
    }

    public WindowsRouteKillSwitchAuthority(
        ILogger<WindowsRouteKillSwitchAuthority>? logger) : this(
        new WindowsIpHelperRoutePolicyNative(),
        logger)
    {
    }

    public WindowsRouteKillSwitchAuthority(
        IWindowsRoutePolicyNative native,
        ILogger<WindowsRouteKillSwitchAuthority>? logger = null)
    {
        this.native = native;
        this.logger = logger;
    }

    public Task<bool> InstallPreConnectKillSwitchAsync(
        ConnectPayload payload,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var blackhole = payload.AllowedIps.Count(
            value => string.Equals(value, "0.0.0.0/0", StringComparison.OrdinalIgnoreCase)) == 1;
        var splitDefault = payload.AllowedIps.Any(
            value => string.Equals(value, "::/0", StringComparison.OrdinalIgnoreCase));
        // True when any adapter that is up has a non-unspecified IPv6 gateway and a unicast IPv6
        // address that is neither link-local nor multicast.
        var directIpv6 = NetworkInterface.GetAllNetworkInterfaces()
            .Any(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.GetIPProperties().GatewayAddresses.Any(gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetworkV6
                    && !gateway.Address.Equals(IPAddress.IPv6Any))
                && adapter.GetIPProperties().UnicastAddresses.Any(address =>
                    address.Address.AddressFamily == AddressFamily.InterNetworkV6
                    && !address.Address.IsIPv6LinkLocal
                    && !address.Address.IsIPv6Multicast));
        var protectedReceipt = blackhole && (!directIpv6 || splitDefault)
            ? new RoutePolicyReceipt(
                payload.EndpointHost,
                EndpointException: true,
                BlackholeSplitDefault: true,
                VpnLuid: null,
                VpnRoutes: false)
            : null;
        lock (sync)
        {
            // A non-protected outcome overwrites any earlier receipt with null.
            receipt = protectedReceipt;
        }
        return Task.FromResult(protectedReceipt is { EndpointException: true, BlackholeSplitDefault: true });
    }

    public async Task<bool> BindAndVerifyTunnelRoutesAsync(
        ulong adapterLuid,
        ConnectPayload payload,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RoutePolicyReceipt? current;
        lock (sync)
        {
            current = receipt;
        }
        // Without a protected receipt from install, binding fails before touching DNS or routes.
        if (current is null || !current.EndpointException || !current.BlackholeSplitDefault)
        {
            return false;
        }
        // DNS expectations are recorded before binding, whether or not binding later succeeds.
        DnsExpectation.Record(adapterLuid, payload.Dns);
        RoutePolicyReceipt? bound = null;
        // The IP helper native gets 20 tries with 250 ms between them (at most 19 delays, about
        // 4.75 s); any other implementation gets one.
        var attempts = native is WindowsIpHelperRoutePolicyNative ? 20 : 1;
        for (var attempt = 0; attempt < attempts && bound is null; attempt++)
        {
            token.ThrowIfCancellationRequested();
            bound = native.BindVpnRoutes(current, adapterLuid, payload.AllowedIps);
            if (bound is null && attempt + 1 < attempts)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
            }
        }
        if (bound is null && native is WindowsIpHelperRoutePolicyNative ipHelperNative)
        {
            logger?.LogWarning(
                "VPN route binding failed: {Reason}.",
                ipHelperNative.LastFailure);
        }
        lock (sync)
        {
            // A failed bind stores null, so later presence checks return false.
            receipt = bound;
        }
        return bound is not null && native.VerifyFailClosed(bound, adapterLuid);
    }

    public Task<bool> AreExpectedPresentAsync(ulong adapterLuid, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RoutePolicyReceipt? current;
        lock (sync)
        {
            current = receipt;
        }
        return Task.FromResult(current is not null && native.VerifyFailClosed(current, adapterLuid));
    }

    public Task RemoveRecordedAsync(ulong? adapterLuid, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RoutePolicyReceipt? current;
        lock (sync)
        {
            current = receipt;
            receipt = null;
        }
        // With nothing recorded, an empty receipt with every flag false is still passed on with
        // the adapter LUID.
        native.RemoveExact(
            current ?? new RoutePolicyReceipt(string.Empty, false, false, null, false),
            adapterLuid);
        return Task.CompletedTask;
    }

    public Task<bool> AnyOwnedPresentAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RoutePolicyReceipt? current;
        lock (sync)
            current = receipt ?? new RoutePolicyReceipt(string.Empty, false, false, null, false);
        return Task.FromResult(native.AnyExactPresent(current));
    }
}
