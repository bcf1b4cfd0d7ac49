/*
 * Manages default routes on a VPN adapter through the IP Helper API.
 * InstallEndpointExceptionAndBlackholeSplitDefaults only resolves the endpoint to a single
 * canonical IPv4 address and returns a receipt. BindVpnRoutes takes that receipt and ensures an
 * IPv4 default route on the adapter, plus an IPv6 default when "::/0" is allowed. If IPv6 is not
 * tunneled, it refuses when another adapter has global IPv6 and an IPv6 default. It then verifies
 * the result. Routes it creates carry the ReservedMetric/ProtocolNetMgmt pair, and RemoveExact
 * deletes only default rows with that mark. DnsExpectation is the static per-LUID store that the
 * DNS authority reads and clears.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RenleBex.TunnelService.Operations;

/// <summary>Native IPv4/IPv6 route inventory and marked default routes. WFP remains the
/// same-interface endpoint exception plus outside blackhole authority.</summary>
internal sealed class WindowsIpHelperRoutePolicyNative : IWindowsRoutePolicyNative
{
    /// <summary>
    /// Together with ProtocolNetMgmt, this metric marks a route as owned (see IsOwnedMarker). It is
    /// also the metric set on every created route.
    /// </summary>
    internal const uint ReservedMetric = 42666;
    internal const uint ProtocolNetMgmt = 3;
    /// <summary>
    /// Rows in the native table begin 8 bytes after its start, following the 32-bit count that
    /// Inventory reads first.
    /// </summary>
    private const int TableRowOffset = 8;
    /// <summary>
    /// Reset to "None" at the start of each BindVpnRoutes call. On failure it holds a tag naming
    /// the failed step, such as "Ipv4RouteCreate-" followed by the native result code.
    /// </summary>
    internal string LastFailure { get; private set; } = "None";

    public RoutePolicyReceipt? InstallEndpointExceptionAndBlackholeSplitDefaults(string endpointHost, int endpointPort)
    {
        // The port is only range-checked and is not stored in the receipt.
        if (!OperatingSystem.IsWindows() || endpointPort is < 1 or > 65_535) return null;
        var endpoint = ResolveSingleCanonicalIpv4(endpointHost);
        return endpoint is null ? null : new RoutePolicyReceipt(endpoint.ToString(), true, true, null, false);
    }

    public RoutePolicyReceipt? BindVpnRoutes(RoutePolicyReceipt receipt, ulong adapterLuid, ImmutableArray<string> allowedIps)
    {
        LastFailure = "None";
        // The LUID must convert to a non-zero interface index, which NewRoute uses for its
        // loopback check.
        if (!OperatingSystem.IsWindows() || adapterLuid == 0 || !TryInterfaceIndex(adapterLuid, out var index)) { LastFailure = "InterfaceIdentity"; return null; }
        if (!allowedIps.Any(value => string.Equals(value, "0.0.0.0/0", StringComparison.OrdinalIgnoreCase))) { LastFailure = "AllowedIps"; return null; }

        if (!EnsureDefaultRoute((ushort)AddressFamily.InterNetwork, IPAddress.Any, adapterLuid, index, out var ipv4Result)) { LastFailure = $"Ipv4RouteCreate-{ipv4Result}"; return null; }
        // The IPv4 default row is checked again in a fresh inventory, independent of what
        // EnsureDefaultRoute reported.
        if (!Inventory((ushort)AddressFamily.InterNetwork).Any(row => row.InterfaceLuid == adapterLuid && PrefixEquals(row, IPAddress.Any, 0))) { LastFailure = "Ipv4Default"; return null; }

        var wantsIpv6Default = allowedIps.Any(IsIpv6Default);
        if (wantsIpv6Default && !EnsureDefaultRoute((ushort)AddressFamily.InterNetworkV6, IPAddress.IPv6Any, adapterLuid, index, out var ipv6Result))
        {
            LastFailure = $"Ipv6RouteCreate-{ipv6Result}";
            return null;
        }

        // IPv6 counts as covered by "::/0" or by the pair "::/1" and "8000::/1" on the adapter.
        if (wantsIpv6Default && !HasVpnIpv6Coverage(adapterLuid)) { LastFailure = "Ipv6Coverage"; return null; }
        // When "::/0" is not requested, binding fails if another adapter has an IPv6 default route
        // and a global IPv6 address.
        if (!wantsIpv6Default && HasDirectGlobalIpv6AndDefault(adapterLuid)) { LastFailure = "DirectIpv6"; return null; }

        var next = receipt with { VpnLuid = adapterLuid, VpnRoutes = true };
        // VerifyFailClosed needs the endpoint and blackhole flags already set in the receipt, so
        // the receipt must come from the install step.
        if (!VerifyFailClosed(next, adapterLuid)) { LastFailure = "Verify"; return null; }
        return next;
    }

    public bool VerifyFailClosed(RoutePolicyReceipt receipt, ulong adapterLuid) =>
        OperatingSystem.IsWindows() && adapterLuid != 0 && receipt.VpnLuid == adapterLuid && receipt.VpnRoutes && receipt.EndpointException && receipt.BlackholeSplitDefault &&
        Inventory((ushort)AddressFamily.InterNetwork).Any(row => row.InterfaceLuid == adapterLuid && PrefixEquals(row, IPAddress.Any, 0));

    public void RemoveExact(RoutePolicyReceipt receipt, ulong? adapterLuid)
    {
        // The receipt's VpnLuid takes precedence over the argument. A null or zero LUID means
        // there is nothing to remove.
        if (((receipt.VpnLuid is { } owned) ? owned : adapterLuid) is not { } exact || exact is 0) return;
        // Only marked default rows on that LUID are deleted. Other routes on the adapter are left
        // alone.
        DeleteRows(InventoryOwned((ushort)AddressFamily.InterNetwork).Where(row => row.InterfaceLuid == exact && PrefixEquals(row, IPAddress.Any, 0)));
        DeleteRows(InventoryOwned((ushort)AddressFamily.InterNetworkV6).Where(row => row.InterfaceLuid == exact && PrefixEquals(row, IPAddress.IPv6Any, 0)));
    }

    public bool AnyExactPresent(RoutePolicyReceipt receipt)
    {
        if (OperatingSystem.IsWindows() && receipt.VpnLuid is { } adapterLuid)
            return VerifyFailClosed(receipt, adapterLuid);
        return false;
    }

    /// <summary>
    /// Returns a short description of the first failed check, or "ok" when every check passes.
    /// </summary>
    internal static string RunNativeInventoryProbe()
    {
        if (!OperatingSystem.IsWindows()) return "not-windows";
        // The Unspecified family asks for IPv4 and IPv6 rows together.
        var routes = Inventory((ushort)AddressFamily.Unspecified);
        if (routes.Count == 0) return "route inventory was empty";
        if (!TryGetLoopback(out var luid, out var index)) return "a unique loopback adapter was not found";
        if (luid is 0 || index is 0) return "loopback LUID/index was zero";
        // Checks that a best route exists for a fixed IPv4 address and that it names a non-zero
        // interface.
        if (!TryGetBestRoute(IPAddress.Parse("192.0.2.254"), out var best) || best.InterfaceLuid is 0 || best.InterfaceIndex is 0) return "GetBestRoute2 failed";
        return "ok";
    }

    internal static string RunLoopbackBlackholeProbe() => "engine-wfp-owned";

    private static IPAddress? ResolveSingleCanonicalIpv4(string host)
    {
        // Leading or trailing whitespace is rejected rather than trimmed.
        if (string.IsNullOrWhiteSpace(host) || !string.Equals(host, host.Trim(), StringComparison.Ordinal)) return null;
        // A literal is accepted only if it is IPv4 and its canonical text equals the input. An
        // IPv6 literal such as "::1" gives null.
        if (IPAddress.TryParse(host, out var direct)) return direct.AddressFamily == AddressFamily.InterNetwork && string.Equals(direct.ToString(), host, StringComparison.Ordinal) ? direct : null;
        try
        {
            // Only IPv4 results count. Take(2) after Distinct means a name with two distinct IPv4
            // addresses is rejected. Only SocketException is caught.
            var addresses = Dns.GetHostAddresses(host).Where(item => item.AddressFamily == AddressFamily.InterNetwork).Distinct().Take(2).ToArray();
            return addresses.Length == 1 ? addresses[0] : null;
        }
        catch (SocketException) { return null; }
    }

    private static bool TryGetBestRoute(IPAddress endpoint, out MIB_IPFORWARD_ROW2 route)
    {
        var destination = Sockaddr(endpoint);
        // A null source address and a zero interface index let the system pick the route across
        // all interfaces.
        return IpHelperNative.GetBestRoute2(IntPtr.Zero, 0, IntPtr.Zero, ref destination, 0, out route, out _) == 0 && route.InterfaceLuid != 0 && route.InterfaceIndex != 0;
    }

    private static bool TryGetLoopback(out ulong luid, out uint index)
    {
        luid = 0; index = 0;
        // Exactly one distinct non-zero IPv4 loopback index must exist. That index is then
        // converted to a non-zero LUID.
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            .Select(item => item.GetIPProperties().GetIPv4Properties()?.Index ?? 0)
            .Where(value => value > 0)
            .Distinct()
            .Take(2)
            .ToArray();
        if (candidates.Length != 1) return false;
        index = checked((uint)candidates[0]);
        return IpHelperNative.ConvertInterfaceIndexToLuid(index, out luid) == 0 && luid != 0;
    }

    private static bool TryInterfaceIndex(ulong luid, out uint index)
    {
        ulong value = luid;
        return IpHelperNative.ConvertInterfaceLuidToIndex(ref value, out index) == 0 && index != 0;
    }

    private static bool EnsureDefaultRoute(ushort family, IPAddress prefix, ulong luid, uint index, out uint result)
    {
        result = 0;
        // Any existing default row on the LUID is accepted, even one without the owned mark. In
        // that case result stays 0 and nothing is created.
        if (Inventory(family).Any(row => row.InterfaceLuid == luid && PrefixEquals(row, prefix, 0))) return true;
        var row = NewRoute(family, prefix, 0, luid, index, AnySockaddr(family));
        result = IpHelperNative.CreateIpForwardEntry2(ref row);
        // A return code of 0 or 5010 is accepted only if the row then appears in a fresh
        // inventory. Any other code fails, and the code is left in result.
        return (result is 0 or 5010) && Inventory(family).Any(existing => existing.InterfaceLuid == luid && PrefixEquals(existing, prefix, 0));
    }

    private static MIB_IPFORWARD_ROW2 NewRoute(ushort family, IPAddress prefix, byte prefixLength, ulong luid, uint index, SOCKADDR_INET nextHop)
    {
        // InitializeIpForwardEntry fills in defaults before the fields below are overwritten.
        var row = new MIB_IPFORWARD_ROW2(); IpHelperNative.InitializeIpForwardEntry(ref row);
        row.InterfaceLuid = luid; row.DestinationPrefix = new IP_ADDRESS_PREFIX { Prefix = Sockaddr(prefix), PrefixLength = prefixLength };
        // A next hop with family 0 is replaced by the unspecified address of the route's family.
        row.SitePrefixLength = 0; row.NextHop = nextHop.Family == 0 ? AnySockaddr(family) : nextHop;
        row.Metric = ReservedMetric; row.Protocol = ProtocolNetMgmt;
        // Loopback is set when the index equals the IPv4 index of a loopback interface. The
        // checked cast throws for an index above int.MaxValue.
        row.Loopback = NetworkInterface.GetAllNetworkInterfaces().Where(item => item.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            .Any(item => (item.GetIPProperties().GetIPv4Properties()?.Index ?? -1) == checked((int)index)) ? (byte)1 : (byte)0;
        return row;
    }

    private static SOCKADDR_INET AnySockaddr(ushort family) => Sockaddr(family == (ushort)AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any);

    private static SOCKADDR_INET Sockaddr(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        var value = new SOCKADDR_INET { Family = address.AddressFamily == AddressFamily.InterNetwork ? (ushort)AddressFamily.InterNetwork : (ushort)AddressFamily.InterNetworkV6 };
        // Address bytes are reinterpreted with BitConverter in host byte order. Address() reverses
        // this the same way, so values round-trip.
        if (bytes.Length == 4) value.Ipv4Address = BitConverter.ToUInt32(bytes);
        else { value.Ipv6Part0 = BitConverter.ToUInt64(bytes, 0); value.Ipv6Part1 = BitConverter.ToUInt64(bytes, 8); value.ScopeId = checked((uint)address.ScopeId); }
        return value;
    }

    private static IReadOnlyList<MIB_IPFORWARD_ROW2> InventoryOwned(ushort family) => Inventory(family).Where(IsOwnedMarker).ToArray();

    private static IReadOnlyList<MIB_IPFORWARD_ROW2> Inventory(ushort family)
    {
        // A failed call or a null table gives an empty list, so callers read "not present" rather
        // than an error.
        if (IpHelperNative.GetIpForwardTable2(family, out var table) != 0 || table == IntPtr.Zero) return [];
        try
        {
            var count = Marshal.ReadInt32(table);
            // A count outside 0 to 1,000,000 is treated as a corrupt table and yields no rows.
            // FreeMibTable still runs.
            if (count is < 0 or > 1_000_000) return [];
            var rows = new MIB_IPFORWARD_ROW2[count];
            var size = Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
            // Row i starts at TableRowOffset + i × the managed struct size.
            for (var index = 0; index < count; index++) rows[index] = Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(IntPtr.Add(table, TableRowOffset + (index * size)));
            return rows;
        }
        finally
        {
            IpHelperNative.FreeMibTable(table);
        }
    }

    private static bool IsOwnedMarker(MIB_IPFORWARD_ROW2 row) => row.Metric == ReservedMetric && row.Protocol == ProtocolNetMgmt;

    /// <summary>
    /// Matches IPv4 rows with a /32 or /1 prefix.
    /// </summary>
    private static bool IsIpv4BaseMarker(MIB_IPFORWARD_ROW2 row) =>
        row.DestinationPrefix.Prefix.Family == (ushort)AddressFamily.InterNetwork && row.DestinationPrefix.PrefixLength is 32 or 1;

    /// <summary>
    /// The counts must be equal, and each expected row must match exactly one actual row. For
    /// example, two identical actual rows matching one expected row fail.
    /// </summary>
    private static bool IsUnambiguousExpectedSet(IReadOnlyCollection<MIB_IPFORWARD_ROW2> actual, IReadOnlyCollection<MIB_IPFORWARD_ROW2> expected) =>
        actual.Count == expected.Count && expected.All(wanted => actual.Count(row => ExactRouteEquals(row, wanted)) == 1);

    /// <summary>
    /// Only the left row must carry the owned mark, so the comparison is not symmetric.
    /// </summary>
    private static bool ExactRouteEquals(MIB_IPFORWARD_ROW2 left, MIB_IPFORWARD_ROW2 right) =>
        left.InterfaceLuid == right.InterfaceLuid && left.InterfaceIndex == right.InterfaceIndex &&
        PrefixEquals(left, Address(right.DestinationPrefix.Prefix), right.DestinationPrefix.PrefixLength) &&
        SockaddrEquals(left.NextHop, right.NextHop) && IsOwnedMarker(left);

    /// <summary>
    /// IPv6 equality also compares the scope ID.
    /// </summary>
    private static bool SockaddrEquals(SOCKADDR_INET left, SOCKADDR_INET right) =>
        left.Family == right.Family && (left.Family == (ushort)AddressFamily.InterNetwork ? left.Ipv4Address == right.Ipv4Address :
            left.Ipv6Part0 == right.Ipv6Part0 && left.Ipv6Part1 == right.Ipv6Part1 && left.ScopeId == right.ScopeId);

    private static bool PrefixEquals(MIB_IPFORWARD_ROW2 row, IPAddress address, byte length) => row.DestinationPrefix.PrefixLength == length && Address(row.DestinationPrefix.Prefix).Equals(address);

    private static IPAddress Address(SOCKADDR_INET address)
    {
        if (address.Family == (ushort)AddressFamily.InterNetwork) return new IPAddress(BitConverter.GetBytes(address.Ipv4Address));
        var bytes = new byte[16]; BitConverter.GetBytes(address.Ipv6Part0).CopyTo(bytes, 0); BitConverter.GetBytes(address.Ipv6Part1).CopyTo(bytes, 8);
        return new IPAddress(bytes, address.ScopeId);
    }

    /// <summary>
    /// Adds the route metric to the interface metric in ulong, so the sum of two uints cannot
    /// overflow. For example, 42666 + 25 gives 42691. A failed interface lookup returns
    /// ulong.MaxValue.
    /// </summary>
    private static ulong EffectiveMetric(MIB_IPFORWARD_ROW2 route)
    {
        var interfaceRow = new MIB_IPINTERFACE_ROW { Family = route.DestinationPrefix.Prefix.Family, InterfaceLuid = route.InterfaceLuid, InterfaceIndex = route.InterfaceIndex };
        if (IpHelperNative.GetIpInterfaceEntry(ref interfaceRow) != 0) return ulong.MaxValue;
        return (ulong)route.Metric + interfaceRow.Metric;
    }

    private static bool HasVpnIpv6Coverage(ulong luid)
    {
        var v6 = Inventory((ushort)AddressFamily.InterNetworkV6).Where(row => row.InterfaceLuid == luid).ToArray();
        return v6.Any(row => PrefixEquals(row, IPAddress.IPv6Any, 0)) || (v6.Any(row => PrefixEquals(row, IPAddress.IPv6Any, 1)) && v6.Any(row => PrefixEquals(row, IPAddress.Parse("8000::"), 1)));
    }

    private static bool HasDirectGlobalIpv6AndDefault(ulong vpnLuid)
    {
        // Collects the LUIDs of other adapters that hold an IPv6 default row. If there are none,
        // nothing else is checked.
        var nonVpnLuids = Inventory((ushort)AddressFamily.InterNetworkV6).Where(row => row.InterfaceLuid != vpnLuid && PrefixEquals(row, IPAddress.IPv6Any, 0)).Select(row => row.InterfaceLuid).ToHashSet();
        if (nonVpnLuids.Count == 0) return false;
        foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
        {
            var index = item.Supports(NetworkInterfaceComponent.IPv6) ? item.GetIPProperties().GetIPv6Properties()?.Index : null;
            // Interfaces are matched to those LUIDs through their IPv6 index. Interfaces whose
            // conversion fails are skipped.
            if (index is not { } value || IpHelperNative.ConvertInterfaceIndexToLuid(checked((uint)value), out var luid) != 0 || !nonVpnLuids.Contains(luid)) continue;
            // Global means IPv6 and not link-local, multicast, site-local or loopback.
            if (item.GetIPProperties().UnicastAddresses.Any(candidate => candidate.Address.AddressFamily == AddressFamily.InterNetworkV6 && !candidate.Address.IsIPv6LinkLocal && !candidate.Address.IsIPv6Multicast && !candidate.Address.IsIPv6SiteLocal && !candidate.Address.Equals(IPAddress.IPv6Loopback))) return true;
        }
        return false;
    }

    private static bool IsIpv6Default(string value) => string.Equals(value.Trim(), "::/0", StringComparison.OrdinalIgnoreCase);

    private static void DeleteRows(IEnumerable<MIB_IPFORWARD_ROW2> rows)
    {
        // Each row is copied because the native call takes it by ref. Delete results are not
        // checked.
        foreach (var row in rows) { var copy = row; IpHelperNative.DeleteIpForwardEntry2(ref copy); }
    }
}

/// <summary>Expected resolver addresses recorded per adapter LUID.</summary>
internal static class DnsExpectation
{
    /// <summary>
    /// Every read and write goes through this lock. Record overwrites any earlier list for the same
    /// LUID.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly Dictionary<ulong, ImmutableArray<string>> Expected = [];
    internal static void Record(ulong luid, ImmutableArray<string> addresses) { lock (Sync) Expected[luid] = addresses; }
    internal static bool TryGet(ulong luid, out ImmutableArray<string> addresses) { lock (Sync) return Expected.TryGetValue(luid, out addresses); }
    internal static void Forget(ulong luid) { lock (Sync) Expected.Remove(luid); }
    /// <summary>
    /// Returns a copied snapshot of the keys, so callers can Forget while iterating over it, as
    /// AnyOwnedPresentAsync does.
    /// </summary>
    internal static ulong[] Luids() { lock (Sync) return [.. Expected.Keys]; }
}
