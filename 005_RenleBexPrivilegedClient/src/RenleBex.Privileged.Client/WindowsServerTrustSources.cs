/*
 * Gathers and checks the Windows-side facts a privileged client needs before trusting its server.
 * It reads a service's process ID, account and executable path from the service control manager.
 * It checks that a path and every parent directory below the root are neither reparse points nor
 * writable by identities outside a fixed SID allow-list. It verifies the retained server image
 * through a duplicated file handle, and loads a JSON trust-policy manifest whose app signer must
 * match the signer the manifest declares. The path check is the shared gate: the manifest source
 * runs it on both the manifest and the app executable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using RenleBex.Privileged.Protocol;

namespace RenleBex.Privileged.Client;

[SupportedOSPlatform("windows")]
public sealed class WindowsServiceRegistrationSource : IServiceRegistrationSource
{
    /// <summary>
    /// Access masks and info level passed to the service control manager; only connect and query
    /// rights are requested, so reading a registration never needs rights to change a service.
    /// </summary>
    const uint ManagerConnect = 1, QueryStatus = 0x0004, QueryConfig = 0x0001; const uint Info = 0;
    private readonly record struct StatusModel(uint ProcessId);
    private readonly record struct ConfigModel(string Path, string Account);
    /// <summary>
    /// Field order and types must match the native SERVICE_STATUS_PROCESS and QUERY_SERVICE_CONFIGW
    /// layouts, because PtrToStructure copies them from raw buffers by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ServiceStatusProcess { public uint ServiceType, CurrentState, Controls, Win32Exit, ServiceExit, Checkpoint, WaitHint, ProcessId, Flags; }
    [StructLayout(LayoutKind.Sequential)] private struct QueryServiceConfig { public uint ServiceType, StartType, ErrorControl; public IntPtr BinaryPath, LoadOrderGroup; public uint Tag; public IntPtr Dependencies, Account, DisplayName; }
    /// <summary>
    /// A zero handle means the open failed, so IsInvalid lets Read throw with the last Win32 error;
    /// disposal closes real handles with CloseServiceHandle.
    /// </summary>
    private sealed class SafeServiceHandle : SafeHandle { public SafeServiceHandle() : base(IntPtr.Zero, true) { } public override bool IsInvalid => handle == IntPtr.Zero; protected override bool ReleaseHandle() => CloseServiceHandle(handle); }
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeServiceHandle OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeServiceHandle OpenServiceW(SafeServiceHandle scm, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(SafeServiceHandle service, uint level, IntPtr buffer, uint size, out uint needed);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryServiceConfigW(SafeServiceHandle service, IntPtr buffer, uint size, out uint needed);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr service);

    /// <summary>
    /// Opens the manager and then the service, reads status before config, and retains the
    /// service's process only long enough to capture its creation identity, since the retention is
    /// disposed when Read returns.
    /// </summary>
    public ServiceRegistration Read(string serviceName)
    {
        using var scm = OpenSCManagerW(null, null, ManagerConnect); if (scm.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        using var service = OpenServiceW(scm, serviceName, QueryStatus | QueryConfig); if (service.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var status = Status(service); var config = Config(service);
        using var retained = new WindowsServerProcessSource().Retain(status.ProcessId);
        return new ServiceRegistration(status.ProcessId, retained.CreationIdentity, config.Account, NormalizeCommand(config.Path));
    }
    /// <summary>
    /// Reduces a service command line to the full path of its executable, dropping any arguments.
    /// </summary>
    static string NormalizeCommand(string command)
    {
        command = command.Trim();
        // A quoted command keeps the text between the quotes, so "C:\Program Files\X\s.exe" --run
        // becomes C:\Program Files\X\s.exe; a missing closing quote gives IndexOf -1 and throws.
        if (command.StartsWith('"')) { var end = command.IndexOf('"', 1); if (end < 1) throw new InvalidDataException(); return Path.GetFullPath(command[1..end]); }
        // An unquoted command is cut at its first space, so C:\Svc\a.exe -k yields C:\Svc\a.exe.
        var space = command.IndexOf(' '); return Path.GetFullPath(space < 0 ? command : command[..space]);
    }
    static StatusModel Status(SafeServiceHandle s)
    {
        // The buffer is sized to the managed struct, and the unmanaged memory is freed in finally
        // whether or not the query succeeds.
        var size = (uint)Marshal.SizeOf<ServiceStatusProcess>(); var ptr = Marshal.AllocHGlobal((int)size);
        try { if (!QueryServiceStatusEx(s, Info, ptr, size, out _)) throw new Win32Exception(Marshal.GetLastWin32Error()); return new(Marshal.PtrToStructure<ServiceStatusProcess>(ptr).ProcessId); }
        finally { Marshal.FreeHGlobal(ptr); }
    }
    static ConfigModel Config(SafeServiceHandle s)
    {
        // The first call passes no buffer, only to learn the size needed for the config plus the
        // strings it points to.
        QueryServiceConfigW(s, IntPtr.Zero, 0, out var needed); var ptr = Marshal.AllocHGlobal((int)needed);
        try {
            if (!QueryServiceConfigW(s, ptr, needed, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var q = Marshal.PtrToStructure<QueryServiceConfig>(ptr);
            // The string pointers point into the same buffer, so they must be read before the
            // finally frees it; null pointers become empty strings.
            return new(Marshal.PtrToStringUni(q.BinaryPath) ?? "", Marshal.PtrToStringUni(q.Account) ?? "");
        } finally { Marshal.FreeHGlobal(ptr); }
    }
}

[SupportedOSPlatform("windows")]
public sealed class WindowsPrivilegedPathVerifier : IPrivilegedPathVerifier
{
    public bool IsSecureNoReparsePath(string path)
    {
        // Checks the given path against the canonical service path; I/O, access and platform
        // errors, including any from resolving that canonical path, count as not secure.
        try { return IsSecurePath(path, ServerTrustVerifier.CanonicalServicePath()); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { return false; }
    }
    internal static bool IsSecurePath(string path, string expected)
    {
        try
        {
            // The paths must resolve to the same full path, compared case-insensitively; the walk
            // then uses expected.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) return false;
            // Only the drive root is skipped, so for C:\Program Files\RenleBex\x.json the file,
            // RenleBex and Program Files are checked, but C:\ is not.
            var stop = Path.GetPathRoot(expected)!;
            FileSystemInfo? item = new FileInfo(expected);
            while (item is not null && item.FullName.Length > stop.Length)
            {
                // Any reparse point or weak ACL on the file or on any ancestor fails the whole
                // path.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0 || !SecureAcl(item)) return false;
                item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { return false; }
    }
    // Production fails closed on writable non-admin/non-service ACEs; the QA layout's reparse-point absence remains independently enforced.
    private static bool SecureAcl(FileSystemInfo item)
    {
        // Both explicit and inherited rules are read, with identities as SIDs so they can be
        // compared against the fixed allow-list.
        FileSystemSecurity acl = item is FileInfo file ? file.GetAccessControl() : ((DirectoryInfo)item).GetAccessControl();
        var owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier; var ownerValue = owner?.Value ?? "";
        // The owner must be one of three allowed SIDs; an owner that cannot be mapped to a SID
        // becomes an empty string and fails.
        if (ownerValue is not ("S-1-5-18" or "S-1-5-32-544" or "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")) return false;
        // CreateFiles shares its bit with WriteData, so this set covers writing, appending,
        // deleting and changing attributes, permissions or ownership.
        FileSystemRights forbidden = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                                     FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                                     FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        // Only Allow rules are considered; one forbidden right granted to any SID outside the
        // allow-list rejects the item.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & forbidden) != 0 && rule.IdentityReference.Value is not ("S-1-5-18" or "S-1-5-32-544" or "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")) return false;
        return true;
    }
}

[SupportedOSPlatform("windows")]
public sealed class WindowsArtifactTrustVerifier(IFileTrustPrimitives trust) : IArtifactTrustVerifier
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(Microsoft.Win32.SafeHandles.SafeProcessHandle sourceProcess, Microsoft.Win32.SafeHandles.SafeFileHandle source, Microsoft.Win32.SafeHandles.SafeProcessHandle targetProcess, out Microsoft.Win32.SafeHandles.SafeFileHandle target, uint access, bool inherit, uint options);
    /// <summary>
    /// Hashes and checks the signer of the image that the retained server process was started from,
    /// through that process's own image handle.
    /// </summary>
    public async ValueTask<ArtifactTrustResult> VerifyAsync(IRetainedServerProcess process, string hash, string signer, CancellationToken ct)
    {
        // Processes not retained by the Windows process source carry no image handle, so every
        // part of the result is false.
        if (process is not WindowsServerProcessSource.Retained retained) return new(false, false, false);
        // The image length is read before and after verification; if it changes in between,
        // FileIdentityValid is cleared.
        var original = RandomAccess.GetLength(retained.ImageHandle);
        // A duplicated handle lets the stream close its own copy on disposal while the retained
        // image handle stays open.
        using var duplicate = Duplicate(retained.ImageHandle);
        await using var stream = new FileStream(duplicate, FileAccess.Read, 4096, false);
        var value = await trust.VerifyAsync(process.ImagePath, stream, hash, signer, ct).ConfigureAwait(false);
        return value with { FileIdentityValid = value.FileIdentityValid && original == RandomAccess.GetLength(retained.ImageHandle) };
    }
    private static Microsoft.Win32.SafeHandles.SafeFileHandle Duplicate(Microsoft.Win32.SafeHandles.SafeFileHandle source)
    {
        var process = System.Diagnostics.Process.GetCurrentProcess().SafeHandle;
        // Options value 2 duplicates with the same access rights, so the access argument of 0 is
        // ignored; the copy stays in this process and is not inheritable.
        if (!DuplicateHandle(process, source, process, out var target, 0, false, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return target;
    }
}

[SupportedOSPlatform("windows")]
public sealed class SignedPolicyManifestSource(string manifestPath, string pinnedManifestSigner, IFileTrustPrimitives trust) : ISignedPolicyManifestSource
{
    /// <summary>
    /// Owns the open manifest stream so the file stays open with read-only sharing for as long as
    /// the policy is held.
    /// </summary>
    private sealed class Retained(FileStream stream, ServiceTrustPolicy policy) : IRetainedPolicyManifest
    {
        public ServiceTrustPolicy Policy => policy; public void Dispose() => stream.Dispose();
    }
    public async ValueTask<IRetainedPolicyManifest> LoadAsync(CancellationToken ct)
    {
        // The manifest is only accepted at the installer location under Program Files.
        var canonical = Path.GetFullPath(manifestPath); var production = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenleBex", "installer-trust-policy.json");
        if (!WindowsPrivilegedPathVerifier.IsSecurePath(canonical, production)) throw new InvalidDataException("ManifestPathSecurity");
        // FileShare.Read keeps other handles from opening the file for writing while it is held
        // open.
        var stream = new FileStream(canonical, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false); var root = document.RootElement;
            // qaMarker, app and reality must be present, but their values are not inspected here.
            Exact(root, "schema", "owner", "qaMarker", "root", "startupGateExpectedClean", "startupGateBlockReason", "app", "service", "reality");
            if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("owner").GetString() != "RenleBex Windows Installer" ||
                root.GetProperty("root").GetString() != "ProgramFiles/RenleBex" || !root.GetProperty("startupGateExpectedClean").GetBoolean() ||
                root.GetProperty("startupGateBlockReason").ValueKind != System.Text.Json.JsonValueKind.Null) throw new InvalidDataException("ManifestEnvelope");
            var service = root.GetProperty("service"); Exact(service, "executableName", "serviceSha256", "signerPolicy", "signerThumbprint");
            if (service.GetProperty("executableName").GetString() != "RenleBex.TunnelService.exe") throw new InvalidDataException("ServiceName");
            // The hash must be exactly 64 hex characters, matching the length of a SHA-256 value
            // written as hex.
            var hash = service.GetProperty("serviceSha256").GetString() ?? ""; if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new InvalidDataException("ServiceHashShape");
            // The unsigned QA signer policy is refused outright.
            if ((service.GetProperty("signerPolicy").GetString() ?? "") == "qa-unsigned-hash-and-acl-only") throw new InvalidDataException();
            var app = Path.Combine(Path.GetDirectoryName(canonical)!, "RenleBex.App.exe");
            // Passing the same path twice makes the equality check pass, so only the reparse-point
            // and ACL walk applies to the app next to the manifest.
            if (!WindowsPrivilegedPathVerifier.IsSecurePath(app, app)) throw new InvalidDataException("AppPathSecurity");
            using var appStream = new FileStream(app, FileMode.Open, FileAccess.Read, FileShare.Read);
            var appSigner = await trust.GetTrustedSignerThumbprintAsync(app, appStream, ct).ConfigureAwait(false);
            var actual = service.GetProperty("signerThumbprint").GetString() ?? throw new InvalidDataException("ServiceSignerMissing");
            // Precedence reads as !A || (B && !C): the app signer must match the manifest's
            // thumbprint, and the pinned signer too when one is given.
            if (!SameSigner(appSigner, actual) || !string.IsNullOrWhiteSpace(pinnedManifestSigner) && !SameSigner(appSigner, pinnedManifestSigner)) throw new InvalidDataException("SignerMismatch");
            // The returned policy takes ownership of the stream; on any failure before this point,
            // the catch closes the stream and rethrows.
            return new Retained(stream, new ServiceTrustPolicy(ServerTrustVerifier.CanonicalServicePath(), hash, actual));
        } catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// Requires an object whose property names are exactly the given set, each appearing once; an
    /// unknown name, a repeated name or a missing name throws.
    /// </summary>
    private static void Exact(System.Text.Json.JsonElement element, params string[] names)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object) throw new InvalidDataException();
        var expected = names.ToHashSet(StringComparer.Ordinal); var observed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject()) if (!expected.Contains(property.Name) || !observed.Add(property.Name)) throw new InvalidDataException();
        // Since every observed name is expected and unique, equal counts mean that no expected
        // name is missing.
        if (observed.Count != expected.Count) throw new InvalidDataException();
    }
    /// <summary>
    /// Thumbprints match regardless of spaces and letter case, so "AB CD" equals "abcd".
    /// </summary>
    private static bool SameSigner(string left, string right) => string.Equals(left.Replace(" ", ""), right.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
}
