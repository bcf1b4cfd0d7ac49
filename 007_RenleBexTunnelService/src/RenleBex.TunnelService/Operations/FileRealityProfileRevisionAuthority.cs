/*
 * Keeps a record, in a small JSON file, of the highest profile revision accepted so far and its
 * envelope digest. It rejects any profile with a lower revision, or with the same revision but a
 * different digest. AcceptAsync serializes access per absolute path through a process-wide
 * semaphore. It security-checks, reads and validates any existing record, then compares revisions.
 * For a newer revision it writes the new record to a temporary file in the same directory and
 * moves that file over the target.
 */
using System.Collections.Concurrent;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenleBex.Core.Transport;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Operations;

public sealed class FileRealityProfileRevisionAuthority : IRealityProfileRevisionAuthority
{
    /// <summary>
    /// Shared by every instance in the process and keyed by full path, so two authorities on the
    /// same file still take turns. On Windows the keys ignore case, so differently cased spellings
    /// of one path share a gate. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Web defaults give camelCase member names. Unknown members are rejected and nesting is
    /// limited to depth 3, which is enough for the flat two-field record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 3 };
    /// <summary>
    /// A record holding a long revision and a 64-character digest is far below this cap.
    /// </summary>
    private const int MaxBytes = 1024;
    private readonly string fullPath;

    /// <summary>
    /// The path is resolved once so that the lock key and every file operation use the same
    /// absolute path.
    /// </summary>
    public FileRealityProfileRevisionAuthority(string path) { fullPath = Path.GetFullPath(path); }

    public async ValueTask<bool> AcceptAsync(VerifiedRealityTransportProfile profile, CancellationToken token)
    {
        // The digest must be exactly 64 lowercase hex characters, so an uppercase 'A' fails.
        // Malformed input returns false without taking the lock or touching the file.
        if (profile.Revision <= 0 || profile.EnvelopeSha256 == null || profile.EnvelopeSha256.Length != 64
            || profile.EnvelopeSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) return false;
        SemaphoreSlim gate = Locks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RevisionRecord? current = null;
            if (File.Exists(fullPath))
            {
                RuntimeStateFileSecurity.ValidateExistingComponents(fullPath);
                RuntimeStateFileSecurity.VerifySecureFile(fullPath);
                FileInfo file = new(fullPath);
                // Under 2 bytes cannot hold even "{}". These cases throw rather than return false,
                // so a damaged record surfaces as an error instead of a plain rejection.
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Length is < 2 or > MaxBytes)
                    throw new InvalidDataException("REALITY revision authority is unsafe.");
                current = JsonSerializer.Deserialize<RevisionRecord>(await File.ReadAllBytesAsync(fullPath, token).ConfigureAwait(false), JsonOptions)
                    ?? throw new InvalidDataException("REALITY revision authority is invalid.");
                Validate(current);
                // Example with stored revision 7: a profile at 6 returns false; 7 returns the
                // digest comparison and writes nothing; 8 falls through and overwrites the record.
                if (profile.Revision < current.Revision) return false;
                if (profile.Revision == current.Revision) return FixedDigestEquals(current.EnvelopeSha256, profile.EnvelopeSha256);
            }
            RevisionRecord next = new(profile.Revision, profile.EnvelopeSha256);
            string directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("REALITY revision path has no parent.");
            Directory.CreateDirectory(directory);
            RuntimeStateFileSecurity.ValidateExistingComponents(directory);
            RuntimeStateFileSecurity.EnsureSecureDirectory(directory);
            // The leading dot and a random GUID give a unique hidden name in the target's own
            // directory, so the later Move is a rename within one directory.
            string temporary = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(next, JsonOptions);
                // CreateNew fails if the name already exists. Secure permissions are applied
                // before any bytes are written, and Flush(true) pushes the data to disk before the
                // move.
                await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                { RuntimeStateFileSecurity.EnsureSecureFile(temporary); await stream.WriteAsync(bytes, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); stream.Flush(true); }
                File.Move(temporary, fullPath, true);
                RuntimeStateFileSecurity.EnsureSecureFile(fullPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return true;
        }
        finally { gate.Release(); }
    }

    private static void Validate(RevisionRecord value)
    {
        if (value.Revision <= 0 || value.EnvelopeSha256 == null || value.EnvelopeSha256.Length != 64
            || value.EnvelopeSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new InvalidDataException("REALITY revision authority fields are invalid.");
    }

    /// <summary>
    /// Compares the digests in constant time. After validation both are 64 ASCII characters, so the
    /// byte lengths always match.
    /// </summary>
    private static bool FixedDigestEquals(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));

    private sealed record RevisionRecord(long Revision, string EnvelopeSha256);
}
