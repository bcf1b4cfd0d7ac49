// Replaces Vanara.PInvoke.FwpUClnt (not served here): the Windows Filtering Platform handles, structs,
// enums, GUIDs and functions that WindowsPersistentRealityWfpNative calls, in the shapes it calls them,
// P/Invoking fwpuclnt.dll with the layouts of fwptypes.h / fwpmtypes.h.
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vanara.InteropServices;

namespace Vanara.PInvoke;

[SupportedOSPlatform("windows")]
public static class FwpUClnt
{
    private const string Lib = "fwpuclnt.dll";

    public static Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 { get; } = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 { get; } = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static Guid FWPM_CONDITION_IP_PROTOCOL { get; } = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    public static Guid FWPM_CONDITION_IP_REMOTE_ADDRESS { get; } = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static Guid FWPM_CONDITION_IP_REMOTE_PORT { get; } = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static Guid FWPM_CONDITION_IP_LOCAL_INTERFACE { get; } = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static Guid FWPM_CONDITION_ALE_APP_ID { get; } = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    /// <summary>
    /// Only block and permit exist in this stub. The Windows header also defines callout, continue
    /// and none actions.
    /// </summary>
    public enum FWP_ACTION_TYPE : uint { FWP_ACTION_BLOCK = 0x1001, FWP_ACTION_PERMIT = 0x1002 }

    /// <summary>
    /// Only the types used here are declared. fwptypes.h also defines FWP_EMPTY (0) and the signed,
    /// floating-point and array types that fill the numbers between 4 and 12.
    /// </summary>
    public enum FWP_DATA_TYPE : uint { FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_UINT32 = 3, FWP_UINT64 = 4, FWP_BYTE_BLOB_TYPE = 12 }

    /// <summary>
    /// Only equality is declared; the Windows header also defines greater, less, range, flags and
    /// other match types.
    /// </summary>
    public enum FWP_MATCH_TYPE : uint { FWP_MATCH_EQUAL = 0 }

    /// <summary>
    /// Only the persistent flag is declared here; the header also defines others, such as
    /// boot-time.
    /// </summary>
    [Flags] public enum FWPM_FILTER_FLAG : uint { FWPM_FILTER_FLAG_PERSISTENT = 1 }

    [Flags] public enum FWPM_PROVIDER_FLAG : uint { FWPM_PROVIDER_FLAG_PERSISTENT = 1 }

    [Flags] public enum FWPM_SUBLAYER_FLAG : uint { FWPM_SUBLAYER_FLAG_PERSISTENT = 1 }

    /// <summary>Transaction flags: 0 is read/write.</summary>
    public enum FWPM_TXN : uint { FWPM_TXN_READ_WRITE = 0 }

    /// <summary>Filter engine handle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct HFWPENG(IntPtr handle)
    {
        private readonly IntPtr handle = handle;
    }

    /// <summary>Owned filter engine session, closed with FwpmEngineClose0.</summary>
    public sealed class SafeHFWPENG : SafeHandle
    {
        public SafeHFWPENG() : base(IntPtr.Zero, true) { }
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => FwpmEngineClose0(handle) == 0;
        public static implicit operator HFWPENG(SafeHFWPENG engine) => new(engine.DangerousGetHandle());
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        public uint size;
        public IntPtr data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_DISPLAY_DATA0
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? name;
        [MarshalAs(UnmanagedType.LPWStr)] public string? description;
    }

    /// <summary>FWP_VALUE0: the type, then a pointer-sized union (little-endian, so small integers sit in its low bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_VALUE0
    {
        public FWP_DATA_TYPE type;
        private IntPtr data;
        public byte uint8 { set => data = value; }
    }

    /// <summary>FWP_CONDITION_VALUE0: as FWP_VALUE0; UINT64 and byte blobs are pointers the caller keeps alive.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_CONDITION_VALUE0
    {
        public FWP_DATA_TYPE type;
        private IntPtr data;
        public byte uint8 { set => data = value; }
        public ushort uint16 { set => data = value; }
        public uint uint32 { set => data = (nint)value; }

        public SafeCoTaskMemStruct<ulong>? uint64
        {
            readonly get => type == FWP_DATA_TYPE.FWP_UINT64 && data != IntPtr.Zero ? new SafeCoTaskMemStruct<ulong>(data, false, sizeof(ulong)) : null;
            set => data = value?.DangerousGetHandle() ?? IntPtr.Zero;
        }

        public SafeCoTaskMemStruct<FWP_BYTE_BLOB>? byteBlob
        {
            set => data = value?.DangerousGetHandle() ?? IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public FWP_MATCH_TYPE matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    /// <summary>FWPM_ACTION0: the action type and the filterType/calloutKey union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_ACTION0
    {
        public FWP_ACTION_TYPE type;
        public Guid filterType;
    }

    /// <summary>The rawContext/providerContextKey union of FWPM_FILTER0.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct FWPM_FILTER0_CONTEXT
    {
        [FieldOffset(0)] public ulong rawContext;
        [FieldOffset(0)] public Guid providerContextKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public FWPM_FILTER_FLAG flags;
        public GuidPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public FWPM_ACTION0 action;
        public FWPM_FILTER0_CONTEXT context;
        public IntPtr reserved;
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;

        /// <summary>Reads the conditions while the memory behind <see cref="filterCondition"/> is alive.</summary>
        public readonly IEnumerable<FWPM_FILTER_CONDITION0> FilterConditions
        {
            get
            {
                var size = Marshal.SizeOf<FWPM_FILTER_CONDITION0>();
                for (var index = 0; filterCondition != IntPtr.Zero && index < numFilterConditions; index++)
                    yield return Marshal.PtrToStructure<FWPM_FILTER_CONDITION0>(filterCondition + index * size);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public FWPM_PROVIDER_FLAG flags;
        public FWP_BYTE_BLOB providerData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? serviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public FWPM_SUBLAYER_FLAG flags;
        public GuidPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    /// <summary>One WFP-allocated struct, freed with FwpmFreeMemory0.</summary>
    public sealed class SafeFwpmStruct<T> : IDisposable where T : struct
    {
        private IntPtr memory;
        internal SafeFwpmStruct(IntPtr memory) => this.memory = memory;
        public T? Value => memory == IntPtr.Zero ? null : Marshal.PtrToStructure<T>(memory);
        public void Dispose() { if (memory != IntPtr.Zero) FwpmFreeMemory0(ref memory); }
    }

    /// <summary>WFP-allocated arrays of struct pointers from an enumeration, freed with FwpmFreeMemory0.</summary>
    public sealed class SafeFwpmArray<T> : IEnumerable<T>, IDisposable where T : struct
    {
        private readonly List<(IntPtr Block, int Count)> blocks = [];
        internal void Add(IntPtr block, int count) => blocks.Add((block, count));

        public IEnumerator<T> GetEnumerator()
        {
            foreach (var (block, count) in blocks)
                for (var index = 0; index < count; index++)
                    yield return Marshal.PtrToStructure<T>(Marshal.ReadIntPtr(block, index * IntPtr.Size));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            for (var index = 0; index < blocks.Count; index++) { var block = blocks[index].Block; FwpmFreeMemory0(ref block); }
            blocks.Clear();
        }
    }

    [DllImport(Lib, CharSet = CharSet.Unicode)]
    public static extern Win32Error FwpmEngineOpen0(string? serverName, Rpc.RPC_C_AUTHN authnService, IntPtr authIdentity, IntPtr session, out SafeHFWPENG engineHandle);

    [DllImport(Lib)]
    private static extern uint FwpmEngineClose0(IntPtr engineHandle);

    [DllImport(Lib)]
    public static extern Win32Error FwpmTransactionBegin0(HFWPENG engineHandle, FWPM_TXN flags);

    [DllImport(Lib)]
    public static extern Win32Error FwpmTransactionCommit0(HFWPENG engineHandle);

    [DllImport(Lib)]
    public static extern Win32Error FwpmTransactionAbort0(HFWPENG engineHandle);

    [DllImport(Lib)]
    public static extern Win32Error FwpmProviderAdd0(HFWPENG engineHandle, [In] ref FWPM_PROVIDER0 provider, PSECURITY_DESCRIPTOR sd);

    [DllImport(Lib)]
    public static extern Win32Error FwpmSubLayerAdd0(HFWPENG engineHandle, [In] ref FWPM_SUBLAYER0 subLayer, PSECURITY_DESCRIPTOR sd);

    [DllImport(Lib)]
    public static extern Win32Error FwpmFilterAdd0(HFWPENG engineHandle, [In] ref FWPM_FILTER0 filter, PSECURITY_DESCRIPTOR sd, ref ulong id);

    [DllImport(Lib)]
    public static extern Win32Error FwpmFilterDeleteByKey0(HFWPENG engineHandle, [In] ref Guid key);

    [DllImport(Lib, EntryPoint = "FwpmFilterGetByKey0")]
    private static extern Win32Error FilterGetByKey(HFWPENG engineHandle, [In] ref Guid key, out IntPtr filter);

    public static Win32Error FwpmFilterGetByKey0(HFWPENG engineHandle, ref Guid key, out SafeFwpmStruct<FWPM_FILTER0> filter)
    {
        var status = FilterGetByKey(engineHandle, ref key, out var memory);
        filter = new SafeFwpmStruct<FWPM_FILTER0>(status.Succeeded ? memory : IntPtr.Zero);
        return status;
    }

    [DllImport(Lib)]
    private static extern Win32Error FwpmFilterCreateEnumHandle0(HFWPENG engineHandle, IntPtr enumTemplate, out IntPtr enumHandle);

    [DllImport(Lib, EntryPoint = "FwpmFilterEnum0")]
    private static extern Win32Error FilterEnum(HFWPENG engineHandle, IntPtr enumHandle, uint numEntriesRequested, out IntPtr entries, out uint numEntriesReturned);

    [DllImport(Lib)]
    private static extern Win32Error FwpmFilterDestroyEnumHandle0(HFWPENG engineHandle, IntPtr enumHandle);

    /// <summary>Enumerates every filter the caller may read.</summary>
    public static Win32Error FwpmFilterEnum0(HFWPENG engineHandle, out SafeFwpmArray<FWPM_FILTER0> filters)
    {
        const uint Batch = 256;
        filters = new SafeFwpmArray<FWPM_FILTER0>();
        var status = FwpmFilterCreateEnumHandle0(engineHandle, IntPtr.Zero, out var enumHandle);
        if (status.Failed) return status;
        try
        {
            while (true)
            {
                status = FilterEnum(engineHandle, enumHandle, Batch, out var entries, out var returned);
                if (status.Failed) { filters.Dispose(); return status; }
                if (entries != IntPtr.Zero) filters.Add(entries, checked((int)returned));
                if (returned < Batch) return status;
            }
        }
        finally { FwpmFilterDestroyEnumHandle0(engineHandle, enumHandle); }
    }

    [DllImport(Lib, CharSet = CharSet.Unicode, EntryPoint = "FwpmGetAppIdFromFileName0")]
    private static extern Win32Error GetAppIdFromFileName(string fileName, out IntPtr appId);

    /// <summary>Returns a copy of the WFP application identity of <paramref name="fileName"/>.</summary>
    public static Win32Error FwpmGetAppIdFromFileName0(string fileName, out byte[]? appId)
    {
        appId = null;
        var status = GetAppIdFromFileName(fileName, out var blob);
        if (status.Failed || blob == IntPtr.Zero) return status;
        try
        {
            var value = Marshal.PtrToStructure<FWP_BYTE_BLOB>(blob);
            appId = new byte[value.size];
            Marshal.Copy(value.data, appId, 0, appId.Length);
        }
        finally { FwpmFreeMemory0(ref blob); }
        return status;
    }

    [DllImport(Lib)]
    private static extern void FwpmFreeMemory0(ref IntPtr p);
}
