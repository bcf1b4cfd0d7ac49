/*
 * Pins a single /32 IPv4 host route to an endpoint through the interface and gateway that Windows
 * currently picks for it, then checks for it and removes it using the IP Helper routing table.
 * AcquireAsync asks for the best route, records its interface and next hop in a receipt, deletes
 * any identical leftover row, creates the row and confirms it by reading the table again.
 * IsPresentAsync and ReleaseAsync take that receipt back and act only on rows that match it field
 * for field. No state is kept between calls; each check takes a fresh snapshot of the IPv4 forward
 * table.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;


namespace RenleBex.TunnelService.Operations;

/// <summary>Exact host route acquired by the privileged helper before TUN publication.</summary>
public sealed record RealityEndpointRouteReceipt(string EndpointIpv4, ulong InterfaceLuid, uint InterfaceIndex, string NextHop, uint Metric);

/// <summary>Windows helper-owned pinned-IP host route; all WFP/DNS mutation remains outside this class.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRealityEndpointRouteAuthority : IRealityEndpointRouteAuthority
{
    /// <summary>
    /// Fixed metric that marks rows as owned: Exact requires it and Validate rejects receipts
    /// carrying any other value.
    /// </summary>
    public const uint OwnedMetric = 42667;

    /// <summary>
    /// Protocol value written into created rows and required by Exact, so rows with another
    /// protocol are never matched.
    /// </summary>
    private const uint ProtocolNetMgmt = 3;

    public Task<RealityEndpointRouteReceipt> AcquireAsync(string endpointIpv4, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RequireWindows();
        // The string must equal its own canonical formatting, because later matching compares it
        // with formatted table addresses; an IPv6 address or a form that prints differently is
        // rejected.
        if (!IPAddress.TryParse(endpointIpv4, out IPAddress? parsed)
            || parsed.AddressFamily != AddressFamily.InterNetwork
            || parsed.ToString() != endpointIpv4)
        {
            throw new UnauthorizedAccessException("REALITY endpoint route address is invalid.");
        }
        SOCKADDR_INET destination = Sockaddr(parsed);
        // No interface or source is given, so the lookup uses the system's own choice; the result
        // must have a nonzero LUID and index and an IPv4 next hop, or discovery fails with the
        // native status.
        uint status = IpHelperNative.GetBestRoute2(IntPtr.Zero, 0, IntPtr.Zero, ref destination, 0, out var best, out _);
        if (status != 0 || best.InterfaceLuid == 0 || best.InterfaceIndex == 0 || best.NextHop.Family != (ushort)AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException($"REALITY endpoint route discovery failed ({status}).");
        }
        var receipt = new RealityEndpointRouteReceipt(
            endpointIpv4,
            best.InterfaceLuid,
            best.InterfaceIndex,
            Address(best.NextHop).ToString(),
            OwnedMetric);

        // A crash/restart may leave our exact first-hop host route. Replace it exactly, never a broad route.
        RemoveMatching(receipt);
        MIB_IPFORWARD_ROW2 row = NewRow(receipt);
        status = IpHelperNative.CreateIpForwardEntry2(ref row);
        // Success is judged by reading the table again rather than by the status alone; on either
        // failure, any partial match is removed before throwing.
        if (status != 0 || !Inventory().Any(value => Exact(value, receipt)))
        {
            RemoveMatching(receipt);
            throw new InvalidOperationException($"REALITY endpoint exception route was not confirmed ({status}).");
        }
        return Task.FromResult(receipt);
    }

    public Task<bool> IsPresentAsync(RealityEndpointRouteReceipt receipt, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RequireWindows();
        Validate(receipt);
        // Exactly one match counts as present; both zero and duplicate rows give false.
        return Task.FromResult(Inventory().Count(value => Exact(value, receipt)) == 1);
    }

    public Task ReleaseAsync(RealityEndpointRouteReceipt receipt, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RequireWindows();
        Validate(receipt);
        // Delete statuses are ignored; the inventory read that follows decides whether removal
        // worked.
        RemoveMatching(receipt);
        if (Inventory().Any(value => Exact(value, receipt)))
        {
            throw new InvalidOperationException("REALITY endpoint route removal was not confirmed.");
        }
        return Task.CompletedTask;
    }

    private static MIB_IPFORWARD_ROW2 NewRow(RealityEndpointRouteReceipt receipt)
    {
        var row = new MIB_IPFORWARD_ROW2 { InterfaceLuid = receipt.InterfaceLuid };
        // The initializer resets fields to defaults, so the LUID is set again afterwards.
        IpHelperNative.InitializeIpForwardEntry(ref row);
        row.InterfaceLuid = receipt.InterfaceLuid;
        row.InterfaceIndex = receipt.InterfaceIndex;
        row.DestinationPrefix = new IP_ADDRESS_PREFIX
        {
            Prefix = Sockaddr(IPAddress.Parse(receipt.EndpointIpv4)),
            PrefixLength = 32
        };
        row.NextHop = Sockaddr(IPAddress.Parse(receipt.NextHop));
        row.SitePrefixLength = 0;
        row.Metric = receipt.Metric;
        row.Protocol = ProtocolNetMgmt;
        // Marked immortal so the created row does not carry a limited lifetime.
        row.Immortal = 1;
        return row;
    }

    /// <summary>
    /// Every field must match; for example, a /32 for the same endpoint through a different gateway
    /// or with another metric is left untouched.
    /// </summary>
    private static bool Exact(MIB_IPFORWARD_ROW2 row, RealityEndpointRouteReceipt receipt) =>
        row.InterfaceLuid == receipt.InterfaceLuid
        && row.InterfaceIndex == receipt.InterfaceIndex
        && row.DestinationPrefix.PrefixLength == 32
        && Address(row.DestinationPrefix.Prefix).ToString() == receipt.EndpointIpv4
        && Address(row.NextHop).ToString() == receipt.NextHop
        && row.Metric == receipt.Metric
        && row.Protocol == ProtocolNetMgmt;

    private static void RemoveMatching(RealityEndpointRouteReceipt receipt)
    {
        // Inventory returns a copied array, so deleting rows while looping does not disturb the
        // iteration.
        foreach (var row in Inventory().Where(value => Exact(value, receipt)))
        {
            // Copied to a local because a foreach variable cannot be passed by ref.
            var native = row;
            IpHelperNative.DeleteIpForwardEntry2(ref native);
        }
    }

    private static IReadOnlyList<MIB_IPFORWARD_ROW2> Inventory()
    {
        // A failed read returns an empty list, so IsPresentAsync reports false, ReleaseAsync
        // passes and AcquireAsync's confirmation fails.
        uint status = IpHelperNative.GetIpForwardTable2((ushort)AddressFamily.InterNetwork, out IntPtr table);
        if (status != 0 || table == IntPtr.Zero)
        {
            return Array.Empty<MIB_IPFORWARD_ROW2>();
        }
        try
        {
            // The table begins with the row count; rows start 8 bytes in, after the count and its
            // alignment padding.
            int count = Marshal.ReadInt32(table);
            if (count < 0 || count > 1_000_000)
            {
                throw new InvalidDataException("Windows route inventory is invalid.");
            }
            int size = Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
            var rows = new MIB_IPFORWARD_ROW2[count];
            for (int index = 0; index < count; index++)
            {
                rows[index] = Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(IntPtr.Add(table, 8 + index * size));
            }
            return rows;
        }
        finally
        {
            // Freed only after every row has been copied into managed memory.
            IpHelperNative.FreeMibTable(table);
        }
    }

    private static SOCKADDR_INET Sockaddr(IPAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        return new SOCKADDR_INET
        {
            Family = (ushort)AddressFamily.InterNetwork,
            Ipv4Address = BitConverter.ToUInt32(bytes)
        };
    }

    private static IPAddress Address(SOCKADDR_INET address)
    {
        if (address.Family != (ushort)AddressFamily.InterNetwork)
        {
            throw new InvalidDataException("REALITY endpoint route is not IPv4.");
        }
        return new IPAddress(BitConverter.GetBytes(address.Ipv4Address));
    }

    private static void Validate(RealityEndpointRouteReceipt receipt)
    {
        // Checked before any table access, so a receipt with a foreign metric or a zero interface
        // cannot reach deletion.
        if (receipt.InterfaceLuid == 0
            || receipt.InterfaceIndex == 0
            || receipt.Metric != OwnedMetric
            || !IPAddress.TryParse(receipt.EndpointIpv4, out IPAddress? endpoint)
            || endpoint.AddressFamily != AddressFamily.InterNetwork
            || !IPAddress.TryParse(receipt.NextHop, out IPAddress? hop)
            || hop.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new UnauthorizedAccessException("REALITY endpoint route receipt is invalid.");
        }
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows route ownership is Windows-only.");
    }
}
