using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RenleBex.TunnelService.Security;

/// <summary>
/// Installed payload paths under <c>%ProgramFiles%\RenleBex</c>: every component from that root down is no
/// reparse point, is owned by SYSTEM, Administrators or TrustedInstaller, and grants write access to no one else.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class InstalledPathSecurity
{
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
    private const int GenericWrite = 0x40000000;
    private const int GenericAll = 0x10000000;

    public static bool IsSecureInstallerPolicyPath(string path) =>
        string.Equals(Path.GetFileName(path), "installer-trust-policy.json", StringComparison.OrdinalIgnoreCase) &&
        IsSecureProgramFilesPath(path);

    public static bool IsSecureProgramFilesPath(string path)
    {
        if (!OperatingSystem.IsWindows() || !TryComponents(path, out var components) || !File.Exists(path)) return false;
        try
        {
            return components.All(IsSecureComponent);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Opens every directory from the RenleBex root to the file's parent, without delete sharing, so none can be swapped.</summary>
    public static IEnumerable<SafeFileHandle> RetainDirectories(string path)
    {
        if (!TryComponents(path, out var components)) throw new InvalidDataException("Path is outside the installed root.");
        var handles = new List<SafeFileHandle>();
        try
        {
            foreach (var directory in components.Take(components.Count - 1))
            {
                var handle = Native.CreateFile(directory,
                    0x00000001 | 0x00000080, // FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES
                    0x00000001 | 0x00000002, // FILE_SHARE_READ | FILE_SHARE_WRITE
                    IntPtr.Zero,
                    3, // OPEN_EXISTING
                    0x02000000 | 0x00200000, // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT
                    IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    var error = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new System.ComponentModel.Win32Exception(error, "Could not retain an installed directory.");
                }
                handles.Add(handle);
            }
            return handles;
        }
        catch
        {
            foreach (var handle in handles) handle.Dispose();
            throw;
        }
    }

    private static bool TryComponents(string path, out List<string> components)
    {
        components = [];
        var root = Path.Combine(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)), "RenleBex");
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        components.Add(root);
        foreach (var part in full[(root.Length + 1)..].Split(Path.DirectorySeparatorChar))
        {
            if (part.Length == 0 || part is "." or "..") return false;
            components.Add(Path.Combine(components[^1], part));
        }
        return true;
    }

    private static bool IsSecureComponent(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        FileSystemSecurity security = info is DirectoryInfo directory ? directory.GetAccessControl() : ((FileInfo)info).GetAccessControl();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsTrusted(owner)) return false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow || rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) ||
                rule.IdentityReference is not SecurityIdentifier sid || IsTrusted(sid)) continue;
            if ((rule.FileSystemRights & WriteRights) != 0 || ((int)rule.FileSystemRights & (GenericWrite | GenericAll)) != 0) return false;
        }
        return true;
    }

    private static bool IsTrusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
        sid.Value == TrustedInstallerSid;
}
