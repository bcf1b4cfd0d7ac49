/*
 * Declares the iphlpapi.dll entry points for route and interface lookup, together with the
 * blittable structs they exchange. These layouts must match the native ones byte for byte, because
 * rows are passed by reference and GetIpForwardTable2 hands back native memory that must be
 * released with FreeMibTable. SOCKADDR_INET is modeled as an explicit 28-byte union, with the IPv6
 * address split into four uint words so the struct keeps 4-byte alignment.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RenleBex.TunnelService.Operations;

/// <summary>iphlpapi.dll route and interface functions; every call returns a Win32 error code.</summary>
[SupportedOSPlatform("windows")]
internal static class IpHelperNative
{
    /// <summary>
    /// LUID and index conversions return 0 (NO_ERROR) on success.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint ConvertInterfaceLuidToIndex(ref ulong interfaceLuid, out uint interfaceIndex);

    [DllImport("iphlpapi.dll")]
    internal static extern uint ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);

    /// <summary>
    /// The LUID and source address are declared as IntPtr so a caller can pass a null pointer for
    /// those optional inputs.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint GetBestRoute2(
        IntPtr interfaceLuid,
        uint interfaceIndex,
        IntPtr sourceAddress,
        ref SOCKADDR_INET destinationAddress,
        uint addressSortOptions,
        out MIB_IPFORWARD_ROW2 bestRoute,
        out SOCKADDR_INET bestSourceAddress);

    [DllImport("iphlpapi.dll")]
    internal static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    internal static extern uint DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    /// <summary>
    /// Fills a row with default values; unlike most functions here, it returns nothing.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern void InitializeIpForwardEntry(ref MIB_IPFORWARD_ROW2 row);

    /// <summary>Returns a MIB_IPFORWARD_TABLE2: a ULONG count, then rows from offset 8.</summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

    [DllImport("iphlpapi.dll")]
    internal static extern void FreeMibTable(IntPtr memory);

    [DllImport("iphlpapi.dll")]
    internal static extern uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);
}

/// <summary>SOCKADDR_INET: the union of SOCKADDR_IN and SOCKADDR_IN6 (28 bytes, 4-byte aligned).</summary>
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct SOCKADDR_INET
{
    [FieldOffset(0)] public ushort Family;
    [FieldOffset(2)] public ushort Port;
    /// <summary>
    /// Ipv4Address and FlowInfo overlay the same four bytes; which one is meaningful depends on
    /// Family.
    /// </summary>
    [FieldOffset(4)] public uint Ipv4Address;
    [FieldOffset(4)] public uint FlowInfo;
    /// <summary>
    /// The IPv6 address is held as four uint words rather than two ulongs so the union stays 4-byte
    /// aligned and 28 bytes long inside the row structs.
    /// </summary>
    [FieldOffset(8)] private uint ipv6Word0;
    [FieldOffset(12)] private uint ipv6Word1;
    [FieldOffset(16)] private uint ipv6Word2;
    [FieldOffset(20)] private uint ipv6Word3;
    [FieldOffset(24)] public uint ScopeId;

    /// <summary>Bytes 0-7 of the IPv6 address, in memory order.</summary>
    public ulong Ipv6Part0
    {
        // word0 supplies the low 32 bits. For example, setting Ipv6Part0 to 1 stores 1 in
        // ipv6Word0 and 0 in ipv6Word1.
        readonly get => ipv6Word0 | ((ulong)ipv6Word1 << 32);
        set { ipv6Word0 = (uint)value; ipv6Word1 = (uint)(value >> 32); }
    }

    /// <summary>Bytes 8-15 of the IPv6 address, in memory order.</summary>
    public ulong Ipv6Part1
    {
        readonly get => ipv6Word2 | ((ulong)ipv6Word3 << 32);
        set { ipv6Word2 = (uint)value; ipv6Word3 = (uint)(value >> 32); }
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct IP_ADDRESS_PREFIX
{
    public SOCKADDR_INET Prefix;
    /// <summary>
    /// Sequential layout pads after this byte, so the struct is 32 bytes (28 + 1, rounded up to 4).
    /// </summary>
    public byte PrefixLength;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MIB_IPFORWARD_ROW2
{
    /// <summary>
    /// The leading ulong gives the row 8-byte alignment. With default padding the fields reach
    /// offset 104, which is also the struct's size.
    /// </summary>
    public ulong InterfaceLuid;
    public uint InterfaceIndex;
    public IP_ADDRESS_PREFIX DestinationPrefix;
    public SOCKADDR_INET NextHop;
    public byte SitePrefixLength;
    public uint ValidLifetime;
    public uint PreferredLifetime;
    public uint Metric;
    public uint Protocol;
    public byte Loopback;
    public byte AutoconfigureAddress;
    public byte Publish;
    public byte Immortal;
    public uint Age;
    public uint Origin;
}

/// <summary>
/// Sixteen uint values laid out in place, matching the fixed-size native ZoneIndices array.
/// </summary>
[InlineArray(16)]
internal struct ScopeLevelZoneIndices
{
    private uint element;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MIB_IPINTERFACE_ROW
{
    public ushort Family;
    /// <summary>
    /// The ulong after the ushort Family is padded to offset 8, as in the native struct.
    /// </summary>
    public ulong InterfaceLuid;
    public uint InterfaceIndex;
    public uint MaxReassemblySize;
    public ulong InterfaceIdentifier;
    public uint MinRouterAdvertisementInterval;
    public uint MaxRouterAdvertisementInterval;
    public byte AdvertisingEnabled;
    public byte ForwardingEnabled;
    public byte WeakHostSend;
    public byte WeakHostReceive;
    public byte UseAutomaticMetric;
    public byte UseNeighborUnreachabilityDetection;
    public byte ManagedAddressConfigurationSupported;
    public byte OtherStatefulConfigurationSupported;
    public byte AdvertiseDefaultRoute;
    public int RouterDiscoveryBehavior;
    public uint DadTransmits;
    public uint BaseReachableTime;
    public uint RetransmitTime;
    public uint PathMtuDiscoveryTimeout;
    public int LinkLocalAddressBehavior;
    public uint LinkLocalAddressTimeout;
    public ScopeLevelZoneIndices ZoneIndices;
    public uint SitePrefixLength;
    public uint Metric;
    public uint NlMtu;
    public byte Connected;
    public byte SupportsWakeUpPatterns;
    public byte SupportsNeighborDiscovery;
    public byte SupportsRouterDiscovery;
    public uint ReachableTime;
    public byte TransmitOffload;
    public byte ReceiveOffload;
    public byte DisableDefaultRoutes;
}
