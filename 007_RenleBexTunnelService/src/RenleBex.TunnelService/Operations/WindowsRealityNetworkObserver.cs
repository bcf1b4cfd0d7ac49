/*
 * Reports whether a named tunnel adapter, its default routes and its DNS servers are in place, and
 * maps an IPv4 interface index to exactly one adapter name. The observer finds the adapter by
 * exact name through an injected native layer, then looks for one IPv4 and one IPv6
 * prefix-length-0 route on that LUID and compares normalized DNS sets. A missing or ambiguous
 * adapter gives an all-false result with no LUID.
 */
namespace RenleBex.TunnelService.Operations;

using System.Net;

public sealed record RealityNetworkObservation(bool TunPresent, bool RoutePresent, bool DnsPresent, ulong? AdapterLuid = null);

public sealed record RealityAdapterSnapshot(string Name, ulong Luid);

public sealed record RealityRouteSnapshot(ulong Luid, bool IsIpv6, byte PrefixLength);

public sealed class WindowsRealityUnderlayResolver : IWindowsRealityUnderlayResolver
{
    public string Resolve(uint interfaceIndex, string forbiddenInterfaceName)
    {
        if (!OperatingSystem.IsWindows() || interfaceIndex == 0)
        {
            throw new InvalidOperationException("REALITY underlay interface identity was not confirmed.");
        }
        // Taking two is enough to tell a unique match from an ambiguous one.
        var names = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(value => value.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4) && value.GetIPProperties().GetIPv4Properties()?.Index == interfaceIndex)
            .Take(2)
            .ToArray();
        // Fails on zero or several matches, a blank name, or a name equal to the forbidden one
        // under ordinal comparison.
        if (names.Length != 1
            || string.IsNullOrWhiteSpace(names[0].Name)
            || string.Equals(names[0].Name, forbiddenInterfaceName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("REALITY underlay interface identity was not confirmed.");
        }
        return names[0].Name;
    }
}

public sealed class WindowsRealityNetworkObserver : IWindowsRealityNetworkObserver
{
    private readonly IWindowsRealityNetworkNative native;

    public WindowsRealityNetworkObserver()
        : this(new WindowsRealityNetworkNative())
    {
    }

    public WindowsRealityNetworkObserver(IWindowsRealityNetworkNative native)
    {
        this.native = native;
    }

    public Task<RealityNetworkObservation> ObserveAsync(string adapterName, IReadOnlyList<string> expectedDns, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A blank name or an empty expected list returns all-false before any native call.
        if (string.IsNullOrWhiteSpace(adapterName) || expectedDns.Count == 0)
        {
            return Task.FromResult(new RealityNetworkObservation(false, false, false));
        }

        var matches = native.InventoryAdapters()
            .Where(value => string.Equals(value.Name, adapterName, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length != 1 || matches[0].Luid == 0)
        {
            return Task.FromResult(new RealityNetworkObservation(false, false, false));
        }

        ulong luid = matches[0].Luid;
        var routes = native.InventoryRoutes();
        // RoutePresent needs both families, each with exactly one default route on this LUID.
        bool ipv4 = routes.Count(value => value.Luid == luid && !value.IsIpv6 && value.PrefixLength == 0) == 1;
        bool ipv6 = routes.Count(value => value.Luid == luid && value.IsIpv6 && value.PrefixLength == 0) == 1;
        string[] expected = NormalizeDns(expectedDns);
        string[] actual = NormalizeDns(native.ReadDns(luid));
        bool dns = expected.Length > 0 && actual.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase);
        // TunPresent is true once the adapter is found, even when routes or DNS do not match.
        return Task.FromResult(new RealityNetworkObservation(true, ipv4 && ipv6, dns, luid));
    }

    private static string[] NormalizeDns(IEnumerable<string> values)
    {
        // Unparsable entries are dropped and parsed ones are reformatted, deduplicated and sorted,
        // so the two sides can be compared as sets.
        return values
            .Select(value => IPAddress.TryParse(value, out IPAddress? parsed) ? parsed.ToString() : string.Empty)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
