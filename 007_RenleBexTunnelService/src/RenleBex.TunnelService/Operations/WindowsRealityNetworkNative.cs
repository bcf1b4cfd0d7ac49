/*
 * Takes snapshots of the Windows network state: adapters paired with their LUIDs, IPv4 and IPv6
 * routes from the IP forward table, and the DNS servers configured for one adapter. Every method
 * returns an empty list when not running on Windows or when its first native lookup fails. ReadDns
 * turns a LUID back into an interface index. It then finds the single NetworkInterface with that
 * index and uses its GUID to open the adapter's Tcpip key in the registry.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RenleBex.TunnelService.Operations;

internal sealed class WindowsRealityNetworkNative : IWindowsRealityNetworkNative
{
    /// <summary>
    /// The route table begins with a 32-bit entry count read at offset 0, and the rows start 8
    /// bytes in.
    /// </summary>
    private const int TableRowOffset = 8;

    public IReadOnlyList<RealityAdapterSnapshot> InventoryAdapters()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        var result = new List<RealityAdapterSnapshot>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // The IPv4 index is used first and the IPv6 index is the fallback. An adapter that
            // supports neither gets a null index.
            var interfaceIndex = (adapter.Supports(NetworkInterfaceComponent.IPv4) ? adapter.GetIPProperties().GetIPv4Properties()?.Index : null) ??
                (adapter.Supports(NetworkInterfaceComponent.IPv6) ? adapter.GetIPProperties().GetIPv6Properties()?.Index : null);
            // Adapters without a positive index cannot be converted to a LUID, so they are left
            // out.
            if (interfaceIndex is null or <= 0)
            {
                continue;
            }

            // An adapter is kept only when the conversion returns 0 (success) and yields a nonzero
            // LUID. The checked cast is safe here because the index is already known to be
            // positive.
            if (IpHelperNative.ConvertInterfaceIndexToLuid(checked((uint)interfaceIndex.Value), out var luid) == 0 && luid != 0)
            {
                result.Add(new RealityAdapterSnapshot(adapter.Name, luid));
            }
        }

        return result;
    }

    public IReadOnlyList<RealityRouteSnapshot> InventoryRoutes()
    {
        // Unspecified asks for IPv4 and IPv6 routes in a single table. A nonzero status or a null
        // table gives an empty result.
        if (!OperatingSystem.IsWindows() || IpHelperNative.GetIpForwardTable2((ushort)AddressFamily.Unspecified, out var table) != 0 || table == IntPtr.Zero)
        {
            return [];
        }

        try
        {
            var count = Marshal.ReadInt32(table);
            // The count is bounded before it sizes the list, so a corrupt header throws instead of
            // allocating huge memory or reading past the table.
            if (count is < 0 or > 1_000_000)
            {
                throw new InvalidDataException("Windows route inventory is invalid.");
            }

            var sizeOfRow = Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
            var result = new List<RealityRouteSnapshot>(count);
            for (var index = 0; index < count; index++)
            {
                // Each row is found by offset. For example, row 2 with row size S is read at table
                // + 8 + 2·S.
                var row = Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(table + TableRowOffset + (index * sizeOfRow));
                var family = row.DestinationPrefix.Prefix.Family;
                // Rows of any other address family are skipped.
                if (family is (ushort)AddressFamily.InterNetwork or (ushort)AddressFamily.InterNetworkV6)
                {
                    result.Add(new RealityRouteSnapshot(
                        row.InterfaceLuid,
                        family == (ushort)AddressFamily.InterNetworkV6,
                        row.DestinationPrefix.PrefixLength));
                }
            }

            return result;
        }
        finally
        {
            // The native table is freed on every path, including when the count check throws.
            IpHelperNative.FreeMibTable(table);
        }
    }

    public IReadOnlyList<string> ReadDns(ulong adapterLuid)
    {
        if (!OperatingSystem.IsWindows() || adapterLuid == 0)
        {
            return [];
        }

        var luid = adapterLuid;
        // The LUID is copied into a local because the native call takes it by ref.
        if (IpHelperNative.ConvertInterfaceLuidToIndex(ref luid, out var interfaceIndex) != 0)
        {
            return [];
        }

        // An adapter matches when either its IPv4 index or its IPv6 index equals the converted
        // index.
        var matches = NetworkInterface.GetAllNetworkInterfaces()
            .Where(value => (value.Supports(NetworkInterfaceComponent.IPv4) && value.GetIPProperties().GetIPv4Properties()?.Index == interfaceIndex) ||
                (value.Supports(NetworkInterfaceComponent.IPv6) && value.GetIPProperties().GetIPv6Properties()?.Index == interfaceIndex))
            .Take(2)
            .ToArray();
        // The lookup needs exactly one adapter whose Id parses as a GUID. No match, several
        // matches, or a non-GUID Id all return empty.
        if (matches.Length != 1 || !Guid.TryParse(matches[0].Id, out var guid))
        {
            return [];
        }

        // The B format writes the GUID in braces, which is how the per-interface key is named.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{guid:B}",
            false);
        // A statically configured NameServer wins. DhcpNameServer is read only when NameServer is
        // missing or blank.
        var value = key?.GetValue("NameServer") as string;
        if (string.IsNullOrWhiteSpace(value))
        {
            value = key?.GetValue("DhcpNameServer") as string;
        }

        return (value ?? string.Empty).Split(
            [',', ' ', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
