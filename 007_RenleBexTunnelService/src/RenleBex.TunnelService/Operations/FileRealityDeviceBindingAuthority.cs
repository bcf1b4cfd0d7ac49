/*
 * Decides whether a client may use a verified REALITY profile by tying it to a single on-disk
 * record of user SID, owner ID, device ID and device public key. The caller must first prove it
 * holds the device private key, which MatchesPrivateKey checks by deriving the X25519 public key
 * and comparing it. The semaphore then serializes one read, compare and write cycle per claim. A
 * first claim creates the file from a temporary file without overwriting. A later claim succeeds
 * only if it is identical, or if it comes from the same user and owner with a higher device ID,
 * which replaces the record.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenleBex.Core.Transport;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;
using NSec.Cryptography;

namespace RenleBex.TunnelService.Operations;

// Persist the provider-to-machine device binding in a file with secured ACLs.
public sealed class FileRealityDeviceBindingAuthority : IRealityDeviceBindingAuthority
{
    /// <summary>
    /// Web defaults use camelCase names. Unknown members make deserialization throw, and depth is
    /// capped at 3, so a record with extra fields is not accepted as a binding.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 3 };
    /// <summary>
    /// Record equality compares all four fields by value, which the identical-claim check relies
    /// on.
    /// </summary>
    private sealed record Binding(string UserSid, long OwnerUserId, long DeviceId, string DevicePublicKey);

    // Serialize claims so no concurrent caller overwrites another caller's binding.
    private string path;
    /// <summary>
    /// A single-slot semaphore, so only one AcceptAsync runs its file read and write at a time
    /// within this instance.
    /// </summary>
    private readonly SemaphoreSlim gate;
    public FileRealityDeviceBindingAuthority(string path) { this.path = path; gate = new(1, 1); }

    public async ValueTask<bool> AcceptAsync(VerifiedRealityTransportProfile profile, AuthenticatedClientContext client, string privateKeyBase64, CancellationToken token)
    {
        // These checks run before the gate is taken. A caller who knows only the public key, or
        // who supplies a non-positive owner or device ID or a blank SID, is refused without
        // touching the file.
        if (!MatchesPrivateKey(profile.DevicePublicKey, privateKeyBase64) || string.IsNullOrWhiteSpace(client.UserSid) || profile.OwnerUserId <= 0 || profile.DeviceId <= 0) return false;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var expected = new Binding(client.UserSid, profile.OwnerUserId, profile.DeviceId, profile.DevicePublicKey);
            // The path is resolved on each call, so a relative path follows the current directory
            // at claim time.
            var fullPath = Path.GetFullPath(path);
            if (File.Exists(fullPath))
            {
                // The existing file's path and permissions are checked before its contents are
                // read.
                RuntimeStateFileSecurity.ValidateExistingComponents(fullPath);
                RuntimeStateFileSecurity.VerifySecureFile(fullPath);
                // An unreadable binding rejects rather than binding a new identity.
                var existing = JsonSerializer.Deserialize<Binding>(await File.ReadAllBytesAsync(fullPath, token).ConfigureAwait(false), Options);
                if (existing is null) return false;
                // A repeated claim with the same four values is accepted without any write.
                if (existing == expected) return true;
                // Only the same user and owner may replace the binding, and only with a newer device.
                if (!string.Equals(existing.UserSid, expected.UserSid, StringComparison.Ordinal) || existing.OwnerUserId != expected.OwnerUserId || expected.DeviceId <= existing.DeviceId) return false;
                var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("REALITY binding path has no parent.");
                // The temporary name has a dot prefix and a GUID and sits in the same directory,
                // so concurrent temporary files do not collide and the move stays within one
                // directory.
                var replacement = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
                try
                {
                    await File.WriteAllBytesAsync(replacement, JsonSerializer.SerializeToUtf8Bytes(expected, Options), token).ConfigureAwait(false);
                    RuntimeStateFileSecurity.EnsureSecureFile(replacement);
                    // Overwrite is true here because replacing the current record is the intent.
                    File.Move(replacement, fullPath, true);
                    RuntimeStateFileSecurity.EnsureSecureFile(fullPath);
                    return true;
                }
                finally { if (File.Exists(replacement)) File.Delete(replacement); }
            }
            var parent = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("REALITY binding path has no parent.");
            Directory.CreateDirectory(parent);
            RuntimeStateFileSecurity.EnsureSecureDirectory(parent);
            var temporary = Path.Combine(parent, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(expected, Options), token).ConfigureAwait(false);
                RuntimeStateFileSecurity.EnsureSecureFile(temporary);
                // Overwrite is false: if another writer created the file after the Exists check,
                // the move throws IOException, which the handler below turns into a refusal.
                File.Move(temporary, fullPath, false);
                RuntimeStateFileSecurity.EnsureSecureFile(fullPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return true;
        }
        catch (IOException) when (File.Exists(Path.GetFullPath(path))) { return false; }
        finally { gate.Release(); }
    }

    // Treat malformed keys and decoding errors as a mismatch.
    private static bool MatchesPrivateKey(string expectedPublicKey, string privateKeyBase64)
    {
        try
        {
            var bytes = Convert.FromBase64String(privateKeyBase64);
            // The bytes are imported as a raw X25519 private key with no export allowed. Wrong
            // length or format throws and is mapped to false below.
            using var key = Key.Import(KeyAgreementAlgorithm.X25519, bytes, KeyBlobFormat.RawPrivateKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.None });
            var actual = Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
            // Base64 texts are compared as bytes in fixed time. Differing lengths give false.
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expectedPublicKey));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException) { return false; }
    }
}
