/*
 * Adds an allow entry for the Interactive group with PROCESS_QUERY_LIMITED_INFORMATION to the
 * current process's own DACL, using advapi32's GetKernelObjectSecurity and
 * SetKernelObjectSecurity. The public entry point does nothing off Windows. On Windows it reads
 * the DACL, returns unchanged if a matching entry already exists, and otherwise appends one and
 * writes the descriptor back, throwing Win32Exception if either native call fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RenleBex.TunnelService.Hosting;

/// <summary>
/// Lets interactive users open the service process for PROCESS_QUERY_LIMITED_INFORMATION, so the app can
/// verify the pipe server's image and creation time before it trusts the pipe.
/// </summary>
public static class WindowsServiceProcessAcl
{
    /// <summary>
    /// Access right bit that is looked for in existing entries and granted in the new one.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// DACL_SECURITY_INFORMATION: only the DACL is read and written, leaving owner and other parts
    /// untouched.
    /// </summary>
    private const int DaclSecurityInformation = 0x4;

    public static void ApplyClientQueryPolicy()
    {
        if (OperatingSystem.IsWindows()) Apply();
    }

    [SupportedOSPlatform("windows")]
    private static void Apply()
    {
        var process = GetCurrentProcess();
        // The first call passes no buffer and only reports the size needed; its expected failure
        // result is ignored.
        GetKernelObjectSecurity(process, DaclSecurityInformation, null, 0, out var needed);
        var buffer = new byte[needed];
        // A needed size of 0 means the size query itself failed.
        if (needed == 0 || !GetKernelObjectSecurity(process, DaclSecurityInformation, buffer, needed, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not read the service process DACL.");

        var descriptor = new RawSecurityDescriptor(buffer, 0);
        // When the descriptor carries no DACL, a new empty ACL is started.
        var dacl = descriptor.DiscretionaryAcl ?? new RawAcl(GenericAcl.AclRevision, 1);
        var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
        for (var index = 0; index < dacl.Count; index++)
        {
            // An existing allow entry for Interactive that already includes the bit makes the call
            // a no-op, so repeated starts add no duplicates.
            if (dacl[index] is CommonAce { AceQualifier: AceQualifier.AccessAllowed } ace && ace.SecurityIdentifier == interactive &&
                ((uint)ace.AccessMask & ProcessQueryLimitedInformation) != 0)
                return;
        }

        // The new entry is appended after all existing entries.
        dacl.InsertAce(dacl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, (int)ProcessQueryLimitedInformation, interactive, false, null));
        descriptor.DiscretionaryAcl = dacl;
        // The buffer size is taken from the modified descriptor, which grew by the new entry.
        var updated = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(updated, 0);
        if (!SetKernelObjectSecurity(process, DaclSecurityInformation, updated))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not grant clients query access to the service process.");
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetKernelObjectSecurity(IntPtr handle, int requestedInformation, byte[]? descriptor, uint length, out uint lengthNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(IntPtr handle, int securityInformation, byte[] descriptor);
}
