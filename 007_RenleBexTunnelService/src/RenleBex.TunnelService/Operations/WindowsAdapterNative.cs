/*
 * Finds and removes Wintun network adapters through SetupAPI, the registry and IP Helper.
 * EnumerateNetworkAdapters first resolves the LUID and interface GUID of a fixed alias. It then
 * walks the present devices in the network class and keeps those whose instance ID and hardware
 * IDs match the Wintun patterns and whose driver key's NetCfgInstanceId equals that GUID.
 * RemoveDevice reopens the device set, requires exactly one device with the given instance ID, and
 * asks the class installer to remove it with global scope. Both enumerations end on
 * ERROR_NO_MORE_ITEMS and turn any other SetupAPI failure into a Win32Exception.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using RenleBex.Core;
using RenleBex.Privileged.Protocol;
using RenleBex.Privileged.Protocol.Validation;
using RenleBex.TunnelService.Bootstrap;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Security;
using RenleBex.WinAdapters;
using Microsoft.Win32;
using NSec.Cryptography;
using Vanara.PInvoke;

namespace RenleBex.TunnelService.Operations;

public interface IWindowsAdapterNative
{
    IReadOnlyList<WindowsAdapterDevice> EnumerateNetworkAdapters();
    void RemoveDevice(string exactInstanceId);
}

internal sealed class WindowsAdapterNative : IWindowsAdapterNative
{
    private static readonly Guid NetClassGuid = new("4d36e972-e325-11ce-bfc1-08002be10318");
    private const uint DigcfPresent = 0x00000002;
    private const uint SpdrpHardwareId = 0x00000001;
    private const uint SpdrpDriver = 0x00000009;
    private const uint DifRemove = 0x00000005;
    private const uint DiRemoveDeviceGlobal = 0x00000001;
    /// <summary>
    /// Compared against Marshal.GetLastWin32Error, which only works because the SetupAPI imports
    /// that these checks follow declare SetLastError.
    /// </summary>
    private const int ErrorNoMoreItems = 259;
    private const int ErrorInsufficientBuffer = 122;

    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern SafeDeviceInfoSet SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);
    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(SafeDeviceInfoSet set, uint index, ref DeviceInfoData data);
    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(SafeDeviceInfoSet set, ref DeviceInfoData data, uint property, out uint type, byte[] buffer, uint size, out uint needed);
    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(SafeDeviceInfoSet set, ref DeviceInfoData data, System.Text.StringBuilder id, uint size, out uint needed);
    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(SafeDeviceInfoSet set, ref DeviceInfoData data, ref RemoveDeviceParams parameters, uint size);
    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint function, SafeDeviceInfoSet set, ref DeviceInfoData data);
    [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    /// <summary>
    /// These IP Helper functions return their status directly, with zero meaning success, so they
    /// are checked by return value instead of the last error.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint ConvertInterfaceAliasToLuid(string alias, out ulong luid);
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
    private static extern uint ConvertInterfaceLuidToGuid(ref ulong luid, out Guid guid);

    public IReadOnlyList<WindowsAdapterDevice> EnumerateNetworkAdapters()
    {
        EnsureWindows();
        // Canonical real Wintun identity: PnP hardware model ID "Wintun" on the
        // Network adapter class, together with the concrete adapter semantic-key
        // alias/LUID/GUID.
        var expectedClass = NetClassGuid;
        // If the alias does not exist or its GUID cannot be resolved, there is nothing to match,
        // and the result is an empty list rather than an error.
        if (ConvertInterfaceAliasToLuid("RenleBex", out var expectedLuid) != 0 ||
            ConvertInterfaceLuidToGuid(ref expectedLuid, out var expectedGuid) != 0)
        {
            return [];
        }

        // Only devices present now are listed; disposing the handle frees the set through
        // SetupDiDestroyDeviceInfoList.
        using var set = SetupDiGetClassDevs(ref expectedClass, null, 0, DigcfPresent);
        if (set.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not inventory network adapters.");

        var result = new List<WindowsAdapterDevice>();
        for (uint index = 0; ; index++)
        {
            // A fresh struct with cbSize set is used for each index, because SetupAPI validates
            // cbSize on every call.
            var data = DeviceInfoData.Create();
            if (!SetupDiEnumDeviceInfo(set, index, ref data))
            {
                var enumError = Marshal.GetLastWin32Error();
                if (enumError == ErrorNoMoreItems) break;
                throw new Win32Exception(enumError, "Could not enumerate network adapters.");
            }

            var hardwareIds = ReadProperty(set, ref data, SpdrpHardwareId);
            var instanceId = ReadInstanceId(set, ref data);
            // An instance ID under SWD\Wintun\ is accepted on its own. One under ROOT\WINTUN\ also
            // needs a hardware ID exactly equal to Wintun, ignoring case. For example,
            // ROOT\WINTUN\0000 with hardware IDs [Wintun] passes, but with [Other] it is skipped.
            if (!instanceId.StartsWith(@"SWD\Wintun\", StringComparison.OrdinalIgnoreCase) &&
                !(instanceId.StartsWith(@"ROOT\WINTUN\", StringComparison.OrdinalIgnoreCase) &&
                  hardwareIds.Any(id => string.Equals(id, "Wintun", StringComparison.OrdinalIgnoreCase))))
                continue;

            // The driver property names the device's subkey under the Class registry key; without
            // it the device cannot be tied to an interface and is skipped.
            var driver = ReadProperty(set, ref data, SpdrpDriver).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(driver)) continue;

            using var network = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Control\Class\{driver}", writable: false);
            // NetCfgInstanceId ties the driver key to an interface GUID. Only devices whose value
            // equals the GUID resolved from the alias are kept, so other Wintun adapters are left
            // out.
            if (!Guid.TryParse(network?.GetValue("NetCfgInstanceId") as string, out var netGuid) || netGuid != expectedGuid)
                continue;

            // Every match records the fixed alias and the LUID resolved at the start, together
            // with its own instance ID and hardware IDs.
            result.Add(new WindowsAdapterDevice(instanceId, "RenleBex", hardwareIds, expectedLuid));
        }

        return result;
    }

    public void RemoveDevice(string exactInstanceId)
    {
        EnsureWindows();
        var classGuid = NetClassGuid;
        // The set is enumerated afresh, so the instance ID is matched against devices present at
        // removal time, not when it was recorded.
        using var set = SetupDiGetClassDevs(ref classGuid, null, 0, DigcfPresent);
        if (set.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());

        DeviceInfoData? selected = null;
        for (uint index = 0; ; index++)
        {
            var data = DeviceInfoData.Create();
            if (!SetupDiEnumDeviceInfo(set, index, ref data))
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorNoMoreItems) break;
                throw new Win32Exception(error);
            }
            // The loop keeps going after a match to detect duplicates; two matches throw instead
            // of removing either device.
            if (string.Equals(ReadInstanceId(set, ref data), exactInstanceId, StringComparison.OrdinalIgnoreCase))
            {
                if (selected.HasValue) throw new InvalidOperationException("The exact adapter instance id is ambiguous.");
                selected = data;
            }
        }

        if (selected is null) throw new InvalidOperationException("The exact adapter instance no longer exists.");
        var selectedData = selected.Value;
        // The parameters name DifRemove with global scope and must be bound to the selected device
        // before the class installer is called with the same function code.
        var parameters = RemoveDeviceParams.Create();
        if (!SetupDiSetClassInstallParams(set, ref selectedData, ref parameters,
                (uint)Marshal.SizeOf<RemoveDeviceParams>()))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not bind exact adapter removal parameters.");
        if (!SetupDiCallClassInstaller(DifRemove, set, ref selectedData))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not remove the exact recorded Wintun adapter.");
    }

    /// <summary>
    /// Uses a two-call size probe: the first call, with no buffer, reports the byte count needed. A
    /// count of zero yields an empty list, and any error other than insufficient buffer throws. The
    /// buffer is decoded as UTF-16 and split on NULs, so a multi-string such as Wintun\0\0 becomes
    /// [Wintun].
    /// </summary>
    private static IReadOnlyList<string> ReadProperty(SafeDeviceInfoSet set, ref DeviceInfoData data, uint property)
    {
        SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, null!, 0, out var needed);
        // The error is captured right after the probe, before any other call can overwrite it.
        var error = Marshal.GetLastWin32Error();
        if (needed == 0) return [];
        if (error != ErrorInsufficientBuffer) throw new Win32Exception(error);
        var buffer = new byte[(int)needed];
        if (!SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, buffer, needed, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0').Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string ReadInstanceId(SafeDeviceInfoSet set, ref DeviceInfoData data)
    {
        // Probes for the size in characters first. Unlike ReadProperty, a zero size is an error
        // here, as is any failure other than insufficient buffer.
        SetupDiGetDeviceInstanceId(set, ref data, null!, 0, out var needed);
        if (needed == 0 || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var value = new System.Text.StringBuilder((int)needed);
        if (!SetupDiGetDeviceInstanceId(set, ref data, value, needed, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return value.ToString();
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("SetupAPI adapter cleanup requires Windows.");
    }

    /// <summary>
    /// Both zero and -1 count as invalid, since SetupDiGetClassDevs reports failure as
    /// INVALID_HANDLE_VALUE; a valid set is released with SetupDiDestroyDeviceInfoList.
    /// </summary>
    internal sealed class SafeDeviceInfoSet : SafeHandle
    {
        public SafeDeviceInfoSet() : base(new IntPtr(-1), ownsHandle: true) { }
        public override bool IsInvalid => handle == IntPtr.Zero || handle == new IntPtr(-1);
        protected override bool ReleaseHandle() => SetupDiDestroyDeviceInfoList(handle);
    }

    private struct ClassInstallHeader
    {
        public uint cbSize;
        public uint InstallFunction;
    }

    /// <summary>
    /// Marshalled with sequential layout to match the native SetupAPI struct, so the field order
    /// must not change.
    /// </summary>
    private struct DeviceInfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
        public static DeviceInfoData Create() => new() { cbSize = (uint)Marshal.SizeOf<DeviceInfoData>() };
    }

    /// <summary>
    /// The header comes first so that SetupAPI can read the struct as a class-install header; its
    /// cbSize holds only the header's size, not the whole struct's.
    /// </summary>
    private struct RemoveDeviceParams
    {
        public ClassInstallHeader Header;
        public uint Scope;
        public uint HwProfile;
        public static RemoveDeviceParams Create() => new()
        {
            Header = new ClassInstallHeader { cbSize = (uint)Marshal.SizeOf<ClassInstallHeader>(), InstallFunction = DifRemove },
            Scope = DiRemoveDeviceGlobal
        };
    }
}
