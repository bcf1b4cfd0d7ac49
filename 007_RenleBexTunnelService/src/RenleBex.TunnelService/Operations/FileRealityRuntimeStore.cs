/*
 * Persists a single runtime commitment record as JSON at one path, using the same security checks
 * and temp-file-then-move writes as the revision authority. LoadAsync returns null when no file
 * exists. Otherwise it verifies, size-checks, deserializes and validates the file. SaveAsync
 * validates before writing, so an invalid record is never stored, and ClearAsync deletes the file.
 * The store has no lock of its own; the lifecycle class here calls it only while holding its
 * operation semaphore.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Operations;

public sealed class FileRealityRuntimeStore : IRealityRuntimeStore
{
    /// <summary>
    /// A depth of 8 allows the nested Owner and Receipt objects inside the commitment.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };
    /// <summary>
    /// The 16 KiB cap applies both on read and before write, so any record that saves can be loaded
    /// again.
    /// </summary>
    private const int MaxBytes = 16 * 1024;
    private string fullPath;

    public FileRealityRuntimeStore(string path) { fullPath = path; }

    public async ValueTask<RealityRuntimeCommitment?> LoadAsync(CancellationToken token)
    {
        // A missing file means no commitment exists; the lifecycle treats null as idle or clean.
        if (!File.Exists(fullPath)) return null;
        RuntimeStateFileSecurity.ValidateExistingComponents(fullPath);
        RuntimeStateFileSecurity.VerifySecureFile(fullPath);
        FileInfo file = new(fullPath);
        if (file.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || file.Length is < 2 or > MaxBytes)
            throw new InvalidDataException("REALITY runtime commitment is unsafe.");
        RealityRuntimeCommitment? value = JsonSerializer.Deserialize<RealityRuntimeCommitment>(await File.ReadAllBytesAsync(fullPath, token).ConfigureAwait(false), JsonOptions);
        // Deserialize yields null for a JSON null literal, and that case is turned into an error
        // here.
        if (value == null) throw new InvalidDataException("REALITY runtime commitment is invalid.");
        Validate(value); return value;
    }

    public async ValueTask SaveAsync(RealityRuntimeCommitment value, CancellationToken token)
    {
        Validate(value);
        // GetDirectoryName returns null only for a root path, which has no parent to write into.
        string directory = Path.GetDirectoryName(Path.GetFullPath(fullPath)) ?? throw new InvalidOperationException("REALITY state path has no parent.");
        Directory.CreateDirectory(directory);
        RuntimeStateFileSecurity.ValidateExistingComponents(directory);
        RuntimeStateFileSecurity.EnsureSecureDirectory(directory);
        string temporary = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        // The size check runs before the temporary file is created, so an oversized value leaves
        // nothing on disk.
        if (bytes.Length > MaxBytes) throw new InvalidDataException("REALITY runtime commitment is too large.");
        try
        {
            await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            { RuntimeStateFileSecurity.EnsureSecureFile(temporary); await stream.WriteAsync(bytes, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); stream.Flush(true); }
            // The overwrite flag replaces any previous commitment with the new one.
            File.Move(temporary, fullPath, true);
            RuntimeStateFileSecurity.EnsureSecureFile(fullPath);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public ValueTask ClearAsync(CancellationToken token)
    {
        // Cancellation is checked only here; the deletion itself cannot be cancelled.
        token.ThrowIfCancellationRequested();
        if (!File.Exists(fullPath)) return ValueTask.CompletedTask;
        RuntimeStateFileSecurity.ValidateExistingComponents(fullPath);
        RuntimeStateFileSecurity.EnsureSecureFile(fullPath);
        FileInfo file = new(fullPath);
        // Refuses to delete through a reparse point and throws instead.
        if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("REALITY runtime commitment is unsafe.");
        File.Delete(fullPath);
        return ValueTask.CompletedTask;
    }

    private static void Validate(RealityRuntimeCommitment value)
    {
        // Required fields: a non-empty operation id, a positive revision, and a 64-character
        // lowercase hex envelope digest. Also required: an owner with a positive process id and
        // non-blank SID, a receipt with a positive process id, non-blank config path and lease id,
        // and a 64-character config digest (length only, not checked for hex), plus a defined
        // Phase value.
        if (value.OperationId == Guid.Empty || value.Revision <= 0 || value.EnvelopeSha256 == null
            || value.EnvelopeSha256.Length != 64 || value.EnvelopeSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            || value.Owner == null || value.Owner.ProcessId <= 0 || string.IsNullOrWhiteSpace(value.Owner.UserSid)
            || value.Receipt == null || value.Receipt.ProcessId <= 0 || string.IsNullOrWhiteSpace(value.Receipt.ConfigPath)
            || value.Receipt.ConfigSha256 == null || value.Receipt.ConfigSha256.Length != 64 || string.IsNullOrWhiteSpace(value.Receipt.WfpLeaseId)
            || !Enum.IsDefined(value.Phase))
            throw new InvalidDataException("REALITY runtime commitment fields are invalid.");
    }
}
