/*
 * Persists the coordinator's RuntimeState as one JSON file whose envelope carries a SHA-256 of the
 * state's own serialization. IRuntimeStatePathPolicy fixes where that file lives.
 * RuntimeStateStore loads it only after RuntimeStateFileSecurity has rejected links on the path
 * and checked the file's ACL or Unix mode; any read, parse, digest or version problem returns a
 * fail-closed state instead of throwing. Saves are serialized by a semaphore, written to a
 * uniquely named temporary file in the same directory, secured, flushed to disk and then moved
 * over the target. RuntimeStateFileSecurity sets and verifies protected ACLs owned by
 * Administrators that allow only SYSTEM and Administrators, and owner-only modes off Windows.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleBex.TunnelService.Coordination;

public interface IRuntimeStateStore
{
    Task<RuntimeState> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(RuntimeState state, CancellationToken cancellationToken);
}

public interface IRuntimeStatePathPolicy
{
    string StateFilePath { get; }
}

/// <summary>%ProgramData%\RenleBex\TunnelService\runtime-state.json, apart from the REALITY state directory.</summary>
public sealed class ProgramDataRuntimeStatePathPolicy : IRuntimeStatePathPolicy
{
    public ProgramDataRuntimeStatePathPolicy(string commonApplicationData)
    {
        // Relative paths are rejected so the state location cannot depend on the working
        // directory; GetFullPath then only normalizes segments such as "..".
        if (string.IsNullOrWhiteSpace(commonApplicationData) || !Path.IsPathFullyQualified(commonApplicationData))
            throw new ArgumentException("The common application data directory must be an absolute path.", nameof(commonApplicationData));
        StateFilePath = Path.Combine(Path.GetFullPath(commonApplicationData), "RenleBex", "TunnelService", "runtime-state.json");
    }

    public string StateFilePath { get; }
}

/// <summary>
/// Durable coordinator state: an atomic, write-through JSON record sealed with a SHA-256 digest.
/// A missing file is clean; an unreadable, unsafe, wrong-version or tampered one fails closed.
/// </summary>
public sealed class RuntimeStateStore : IRuntimeStateStore
{
    /// <summary>
    /// The 64 KiB cap applies both to the file length on load and to the serialized envelope on
    /// save.
    /// </summary>
    private const int MaxBytes = 64 * 1024;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Unknown members are an error,
    /// so a file with extra fields fails to deserialize and loads as StateFileInvalid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };
    private readonly string fullPath;
    private readonly IClock clock;
    /// <summary>
    /// Serializes SaveAsync calls on this instance only; LoadAsync does not take the gate.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);

    public RuntimeStateStore(IRuntimeStatePathPolicy pathPolicy, IClock clock)
    {
        fullPath = Path.GetFullPath(pathPolicy.StateFilePath);
        this.clock = clock;
    }

    public async Task<RuntimeState> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file is treated as a first run and yields a clean state, not a failure; the
        // check comes before any path or ACL validation.
        if (!File.Exists(fullPath)) return RuntimeState.Clean(0, clock.UtcNow);
        byte[] bytes;
        try
        {
            RuntimeStateFileSecurity.ValidateExistingComponents(fullPath);
            RuntimeStateFileSecurity.VerifySecureFile(fullPath);
            // Below 2 bytes even "{}" cannot fit, and anything over MaxBytes is refused before it
            // is read.
            if (new FileInfo(fullPath).Length is < 2 or > MaxBytes) return RuntimeState.FailClosed("StateFileInvalid", clock.UtcNow);
            bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // InvalidDataException comes from a reparse point on the path, and
            // UnauthorizedAccessException also covers an ACL or mode that fails verification.
            return RuntimeState.FailClosed("StateFileUntrusted", clock.UtcNow);
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(bytes, JsonOptions);
            // An envelope that lacks either the state or the digest is invalid, not clean.
            if (envelope?.State is not { } state || envelope.Sha256 is null) return RuntimeState.FailClosed("StateFileInvalid", clock.UtcNow);
            // The digest is recomputed by serializing the deserialized state again, so it matches
            // only if the state round-trips to the bytes it was sealed with. Malformed hex throws
            // FormatException, which is caught below. A digest of the wrong length simply compares
            // unequal.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(envelope.Sha256), Digest(state)))
                return RuntimeState.FailClosed("StateFileTampered", clock.UtcNow);
            // Checked after the digest, so a correctly sealed file from another version still
            // fails closed, as does a Phase value outside the enum.
            if (state.Version != RuntimeState.CurrentVersion || !Enum.IsDefined(state.Phase))
                return RuntimeState.FailClosed("StateFileVersion", clock.UtcNow);
            return state;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or NotSupportedException)
        {
            return RuntimeState.FailClosed("StateFileInvalid", clock.UtcNow);
        }
    }

    public async Task SaveAsync(RuntimeState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The digest covers the state alone, serialized with the same options that LoadAsync uses
        // to verify it.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope(state, Convert.ToHexStringLower(Digest(state))), JsonOptions);
        // The size is checked before taking the gate, so an oversized state is rejected without
        // touching the disk.
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Runtime state is too large.");
        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("Runtime state path has no parent.");
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Links are checked on the directory and its ancestors before the directory is created
            // or re-secured.
            RuntimeStateFileSecurity.ValidateExistingComponents(directory);
            RuntimeStateFileSecurity.EnsureSecureDirectory(directory);
            // A leading dot and a GUID give a unique name in the same directory as the target, so
            // the final move stays on one volume.
            var temporary = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew fails if the name already exists, so no existing file or link at that
                // name is opened.
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    // Protection is applied while the file is still empty, before any state bytes
                    // are written.
                    RuntimeStateFileSecurity.EnsureSecureFile(temporary);
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // The async flush empties the FileStream buffer, and Flush(true) then asks the
                    // OS to write its buffers to disk.
                    stream.Flush(true);
                }
                // The previous file is replaced by moving the fully written temporary file over
                // it.
                File.Move(temporary, fullPath, true);
                // Applies and verifies protection again under the final name after the move.
                RuntimeStateFileSecurity.EnsureSecureFile(fullPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { writeGate.Release(); }
    }

    private static byte[] Digest(RuntimeState state) => SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions));

    private sealed record Envelope(RuntimeState State, string Sha256);
}

/// <summary>
/// Service state files: no reparse point on the path, and only SYSTEM and Administrators may touch them
/// (owner-only mode off Windows).
/// </summary>
public static class RuntimeStateFileSecurity
{
    /// <summary>
    /// Directory mode 0700: owner read, write and search only.
    /// </summary>
    private const UnixFileMode OwnerDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    /// <summary>
    /// File mode 0600: owner read and write only.
    /// </summary>
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Rejects a reparse point or link on any existing component of the path.</summary>
    public static void ValidateExistingComponents(string path)
    {
        // Walks from the full path up to the root, checking each component that exists. Missing
        // components are skipped, so a path not yet created passes.
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            var info = new FileInfo(current);
            // FileInfo.Exists is false for a directory, so Directory.Exists brings directories in;
            // the same FileInfo still reads their attributes and link target.
            if (info.Exists || Directory.Exists(current))
            {
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null)
                    throw new InvalidDataException("Runtime state path contains a reparse point: " + current);
            }
            current = Path.GetDirectoryName(current);
        }
    }

    public static void EnsureSecureDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var directory = new DirectoryInfo(full);
            // A new directory is created with the protected ACL already in place; an existing one
            // has its ACL replaced.
            if (!directory.Exists) directory.Create(ProtectedDirectorySecurity());
            else directory.SetAccessControl(ProtectedDirectorySecurity());
            // Reads the applied ACL back, so an unexpected result throws instead of passing
            // silently.
            Verify(directory.GetAccessControl());
            return;
        }
        Directory.CreateDirectory(full);
        File.SetUnixFileMode(full, OwnerDirectory);
        // Reading the mode back turns an ignored chmod into an error.
        if (File.GetUnixFileMode(full) != OwnerDirectory) throw new UnauthorizedAccessException("Runtime state directory is not owner-only.");
    }

    public static void EnsureSecureFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var security = new FileSecurity();
            // Files get no inheritance flags, whereas the directory variant adds container and
            // object inheritance so new children receive the same rules.
            ApplyProtectedRules(security, InheritanceFlags.None);
            new FileInfo(full).SetAccessControl(security);
        }
        else
        {
            File.SetUnixFileMode(full, OwnerFile);
        }
        VerifySecureFile(full);
    }

    /// <summary>Rejects an existing file that is not already secured as <see cref="EnsureSecureFile"/> leaves it.</summary>
    public static void VerifySecureFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            Verify(new FileInfo(full).GetAccessControl());
            return;
        }
        // Requires exactly 0600; any extra bit, such as group read, fails.
        if (File.GetUnixFileMode(full) != OwnerFile) throw new UnauthorizedAccessException("Runtime state file is not owner-only.");
    }

    [SupportedOSPlatform("windows")]
    private static DirectorySecurity ProtectedDirectorySecurity()
    {
        var security = new DirectorySecurity();
        ApplyProtectedRules(security, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        return security;
    }

    [SupportedOSPlatform("windows")]
    private static void ApplyProtectedRules(FileSystemSecurity security, InheritanceFlags inheritance)
    {
        // Protecting the ACL without preserving inherited rules drops every entry inherited from
        // parents, leaving only the two rules added below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                inheritance, PropagationFlags.None, AccessControlType.Allow));
        }
    }

    [SupportedOSPlatform("windows")]
    private static void Verify(FileSystemSecurity security)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        // The owner may be either SYSTEM or Administrators, and the ACL must not inherit.
        if (!security.AreAccessRulesProtected || (owner != system && owner != administrators))
            throw new UnauthorizedAccessException("Runtime state owner or inheritance is not trusted.");
        // Inherited rules are included here. Any Allow entry for another principal fails, while
        // Deny entries are tolerated.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference != system && rule.IdentityReference != administrators)
                throw new UnauthorizedAccessException("Runtime state grants access to an untrusted principal.");
        }
    }
}
