/*
 * Decides whether the DNS servers recorded for a tunnel adapter are actually configured on it, by
 * comparing a per-LUID expectation from DnsExpectation with the adapter's registry values. A LUID
 * is turned into an interface index, the index into exactly one NetworkInterface, and that
 * interface's GUID selects the Tcpip Interfaces registry key. Both address lists go through
 * Normalize, so the comparison ignores order, duplicates, spelling of the same address and
 * separators. Removal only drops expectations for adapters that no longer exist. When no adapter
 * named "RenleBex" is present, every recorded expectation is cleared. The firewall authority below
 * reuses the route authority's presence checks and removes nothing itself.
 */
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace RenleBex.TunnelService.Operations;

/// <summary>Checks actual DNS server values of the exact adapter recorded by the last successful apply.</summary>
public sealed class WindowsDnsArtifactAuthority : IDnsArtifactAuthority
{
    public Task<bool> AreExpectedPresentAsync(ulong adapterLuid, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing expectation, a non-Windows host or an ambiguous adapter gives false. An empty
        // recorded list matches an adapter with no DNS values, because both normalize to an empty
        // array.
        if (!OperatingSystem.IsWindows() || !DnsExpectation.TryGet(adapterLuid, out var expected) || !TryAdapterGuid(adapterLuid, out var guid)) return Task.FromResult(false);
        return Task.FromResult(ReadDns(guid).SequenceEqual(Normalize(expected)));
    }

    public Task RemoveRecordedAsync(ulong? adapterLuid, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The registry is not changed here. A record is forgotten only once its LUID no longer
        // maps to an interface index. A null LUID does nothing.
        if (adapterLuid is { } luid && !AdapterExists(luid)) DnsExpectation.Forget(luid);
        return Task.CompletedTask;
    }

    public Task<bool> AnyOwnedPresentAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) return Task.FromResult(false);
        // The name match is ordinal, so it is case-sensitive. An absent adapter also clears every
        // stored expectation, and the call then reports false.
        var present = NetworkInterface.GetAllNetworkInterfaces().Any(item => string.Equals(item.Name, "RenleBex", StringComparison.Ordinal));
        if (!present) foreach (var luid in DnsExpectation.Luids()) DnsExpectation.Forget(luid);
        return Task.FromResult(present);
    }

    /// <summary>
    /// Take(2) is enough to detect ambiguity: zero matches or more than one both fail. The GUID is
    /// formatted in "B" form, with braces, to build the registry subkey name.
    /// </summary>
    private static bool TryAdapterGuid(ulong luid, out string guid)
    {
        guid = string.Empty;
        if (!AdapterExists(luid, out var index)) return false;
        var matches = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => (item.Supports(NetworkInterfaceComponent.IPv4) && item.GetIPProperties().GetIPv4Properties()?.Index == index) || (item.Supports(NetworkInterfaceComponent.IPv6) && item.GetIPProperties().GetIPv6Properties()?.Index == index))
            .Take(2).ToArray();
        if (matches.Length != 1 || !Guid.TryParse(matches[0].Id, out var value)) return false;
        guid = value.ToString("B"); return true;
    }

    private static bool AdapterExists(ulong luid) => AdapterExists(luid, out _);
    private static bool AdapterExists(ulong luid, out int index)
    {
        index = 0;
        // A non-zero return or a zero index counts as no adapter. The checked cast throws
        // OverflowException for an index above int.MaxValue.
        if (IpHelperNative.ConvertInterfaceLuidToIndex(ref luid, out var candidate) != 0 || candidate == 0) return false;
        index = checked((int)candidate);
        return true;
    }

    private static string[] ReadDns(string guid)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid, writable: false);
        if (key is null) return [];
        var nameServer = key.GetValue("NameServer") as string;
        // A blank static NameServer falls back to DhcpNameServer. A missing key or missing values
        // yields an empty list.
        var values = (string.IsNullOrWhiteSpace(nameServer) ? key.GetValue("DhcpNameServer") as string : nameServer) ?? string.Empty;
        return Normalize(values.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static string[] Normalize(IEnumerable<string> values) => values.Select(value => System.Net.IPAddress.TryParse(value, out var address) ? address.ToString() : string.Empty).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
}

/// <summary>
/// AreExpectedPresentAsync and AnyOwnedPresentAsync pass straight through to the route authority.
/// RemoveRecordedAsync completes without doing anything.
/// </summary>
public sealed class WindowsRouteBackedFirewallAuthority(IRouteArtifactAuthority routes) : IFirewallArtifactAuthority
{
    public Task<bool> AreExpectedPresentAsync(ulong adapterLuid, CancellationToken cancellationToken) => routes.AreExpectedPresentAsync(adapterLuid, cancellationToken);
    public Task RemoveRecordedAsync(ulong? adapterLuid, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<bool> AnyOwnedPresentAsync(CancellationToken cancellationToken) => routes.AnyOwnedPresentAsync(cancellationToken);
}
