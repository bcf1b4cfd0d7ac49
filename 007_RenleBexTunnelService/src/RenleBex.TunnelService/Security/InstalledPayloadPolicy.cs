/*
 * Checks an installer-written JSON manifest at one fixed location under Program Files and binds
 * each instance to the app, service and optional REALITY payload identities that the manifest
 * describes. The constructor checks the manifest path and its ACL, then reads the file through a
 * handle it keeps open. It confirms that the file identity and ACL did not change during the read,
 * and deserializes the bytes with strict member handling. ValidateEnvelope and ValidateArtifact
 * check the manifest's shape and each artifact's policy. The service, REALITY engine and Wintun
 * files on disk are then hashed, and outside QA mode the two executables are also
 * signature-checked.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleBex.TunnelService.Security;

// Purpose: Canonical validation of installer-deployed Service and App payload identity.
// Sanitization / validation:
// - Reads one fixed installer-owned manifest path and one bounded JSON document.
// - Verifies RenleBex.App.exe and RenleBex.TunnelService.exe under Program Files against the manifest SHA-256 values.
// Dependencies: filesystem ACL inspection and NT APIs exposed by RenleBex.WinAdapters.
[SupportedOSPlatform("windows")]
public sealed class InstalledPayloadPolicy : IInstalledPayloadPolicy, IDisposable
{
    /// <summary>
    /// Install root joined with the manifest's app executable name, which ValidateArtifact has
    /// already pinned to one exact relative name.
    /// </summary>
    public string CanonicalExecutablePath { get; }
    /// <summary>
    /// The app hash is stored as the manifest wrote it: 64 hex characters in either case, with no
    /// hashing of the app file in this class.
    /// </summary>
    public string ExpectedSha256 { get; }
    /// <summary>
    /// Either the QA policy string, or "thumbprint:" followed by the app's manifest thumbprint.
    /// </summary>
    public string SignerPolicy { get; }

    /// <summary>
    /// Kept open with FileShare.Read for the object's lifetime, so other opens for write or delete
    /// fail until Dispose.
    /// </summary>
    private readonly FileStream retainedManifest;
    /// <summary>
    /// Handles returned by InstalledPathSecurity.RetainDirectories for the manifest path; they are
    /// released together with the manifest stream, either in Dispose or when the constructor fails.
    /// </summary>
    private readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> retainedDirectories = [];

    /// <summary>Creates an immutable Service→App payload and REALITY binding.</summary>
    public InstalledPayloadPolicy(string manifestPath, string expectedReleaseSignerThumbprint)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Installed payload policy is Windows-only.");
        }

        // Every payload path below is resolved relative to this root.
        string root = Path.Combine(
            Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
            "RenleBex");
        // GetFullPath collapses relative segments, so an input such as a path containing "sub\..\"
        // still compares equal to the fixed path; the comparison ignores case, as Windows file
        // names do.
        string normalizedManifest = Path.GetFullPath(manifestPath);
        string fixedManifest = Path.Combine(root, "installer-trust-policy.json");
        if (!normalizedManifest.Equals(fixedManifest, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Policy manifest path is not the fixed installer-owned path.");
        }
        if (!InstalledPathSecurity.IsSecureInstallerPolicyPath(normalizedManifest))
        {
            throw new InvalidDataException("Policy manifest path ownership or ACL is insecure.");
        }

        // Starts as null so the catch block's null-conditional dispose is a no-op if the failure
        // happens before the file opens.
        FileStream manifestStream = null!;
        try
        {
            retainedDirectories.AddRange(InstalledPathSecurity.RetainDirectories(normalizedManifest));
            manifestStream = new FileStream(normalizedManifest, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Identity is taken from the open handle, and the check after the read compares
            // against it.
            var initialIdentity = Native.GetIdentity(manifestStream.SafeFileHandle);
            // Accepts 1 to 65536 bytes; because larger files are rejected before allocation, the
            // checked int cast below cannot overflow.
            if (manifestStream.Length is <= 0 or > 64 * 1024)
            {
                throw new InvalidDataException("Policy manifest size is invalid.");
            }
            byte[] bytes = new byte[checked((int)manifestStream.Length)];
            // Throws if fewer bytes arrive than Length reported.
            manifestStream.ReadExactly(bytes);
            // A different identity means the handle no longer names the same file object; the ACL
            // is rechecked here because it may have changed since the first check.
            if (Native.GetIdentity(manifestStream.SafeFileHandle) != initialIdentity ||
                !InstalledPathSecurity.IsSecureInstallerPolicyPath(normalizedManifest))
            {
                throw new InvalidDataException("Policy manifest changed during validation.");
            }
            // Property names are case-sensitive and unknown keys are rejected, so a key like
            // "Schema" fails here with a JsonException rather than an InvalidDataException.
            Manifest? model = JsonSerializer.Deserialize<Manifest>(
                bytes,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = false,
                    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                });
            // A document holding only the JSON literal null deserializes to null.
            if (model is null)
            {
                throw new InvalidDataException("Policy manifest is empty.");
            }
            ValidateEnvelope(model);
            var app = model.App ?? throw new InvalidDataException("App policy is missing.");
            var service = model.Service ?? throw new InvalidDataException("Service policy is missing.");
            var reality = model.Reality;
            // ValidateEnvelope has already rejected any other non-null marker, so qa is false
            // exactly when the marker is absent.
            bool qa = string.Equals(model.QaMarker, "QA-ONLY-UNSIGNED", StringComparison.Ordinal);
            // Requiring the exact relative name also keeps the path combines below inside the
            // root.
            ValidateArtifact(app.ExecutableName, app.AppSha256, app.SignerPolicy, app.SignerThumbprint, "RenleBex.App.exe", qa, expectedReleaseSignerThumbprint);
            ValidateArtifact(service.ExecutableName, service.ServiceSha256, service.SignerPolicy, service.SignerThumbprint, "RenleBex.TunnelService.exe", qa, expectedReleaseSignerThumbprint);
            // REALITY is optional. When it is present, the release flag must be set and the
            // supply, Wintun and trust-file fields must equal constants fixed in this class; null
            // hash fields become empty strings and fail the comparison.
            if (reality is not null)
            {
                if (!reality.ReleaseEnabled ||
                    !FixedEquals(reality.SupplySha256 ?? string.Empty, "db6e8d760984e332a1c0f60ea6ae5f2cc2b248687996dec01c6867566a98df71") ||
                    reality.TrustFileName != "Engine/Xray/transport-profile-trust.json" ||
                    reality.WintunFileName != "Engine/Xray/x64/wintun.dll" ||
                    !FixedEquals(reality.WintunSha256 ?? string.Empty, "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce") ||
                    !FixedEquals(reality.TrustFileSha256 ?? string.Empty, "d9d6ca3857ff65f981fabb190d78e22190c8642a483a1093e19f071a8a8c0fc0"))
                {
                    throw new InvalidDataException("REALITY release capability is not authorized.");
                }
                ValidateArtifact(reality.ExecutableName, reality.InstalledSha256, reality.SignerPolicy, reality.SignerThumbprint, "Engine/Xray/x64/xray.exe", qa, expectedReleaseSignerThumbprint);
            }

            // The null-forgiving operator holds because ValidateArtifact compared each name with a
            // non-null constant.
            CanonicalExecutablePath = Path.Combine(root, app.ExecutableName!);
            var servicePath = Path.Combine(root, service.ExecutableName!);
            var realityPath = reality is null ? null : Path.GetFullPath(Path.Combine(root, reality.ExecutableName!));
            var wintunPath = reality is null ? null : Path.GetFullPath(Path.Combine(root, reality.WintunFileName!));
            // Every path is checked before any of them is opened for hashing.
            if (!InstalledPathSecurity.IsSecureProgramFilesPath(CanonicalExecutablePath) ||
                !InstalledPathSecurity.IsSecureProgramFilesPath(servicePath) ||
                (realityPath is not null && !InstalledPathSecurity.IsSecureProgramFilesPath(realityPath)) ||
                (wintunPath is not null && !InstalledPathSecurity.IsSecureProgramFilesPath(wintunPath)))
            {
                throw new InvalidDataException("Installed payload path is insecure.");
            }
            // The service and the REALITY engine get a hash check and, outside QA, a signature
            // check; Wintun below gets a hash check only.
            VerifyInstalledService(servicePath, service.ServiceSha256!, service.SignerThumbprint!, qa);
            if (realityPath is not null)
            {
                VerifyInstalledService(realityPath, reality!.InstalledSha256!, reality.SignerThumbprint!, qa);
            }
            if (wintunPath is not null &&
                !FixedFileHash(wintunPath, reality!.WintunSha256!))
            {
                throw new InvalidDataException("Installed REALITY Wintun hash mismatch.");
            }

            // Assigned only after every check passes; an earlier throw leaves no instance.
            ExpectedSha256 = app.AppSha256!;
            SignerPolicy = qa ? "qa-unsigned-hash-and-acl-only" : "thumbprint:" + app.SignerThumbprint;
            // Ownership moves to the field. Clearing the local means the catch block's dispose
            // only covers a stream that was never handed over.
            retainedManifest = manifestStream;
            manifestStream = null!;
        }
        catch
        {
            // Releases everything acquired so far, then rethrows the original exception unchanged.
            manifestStream?.Dispose();
            foreach (var handle in retainedDirectories)
            {
                handle.Dispose();
            }
            retainedDirectories.Clear();
            throw;
        }
    }

    /// <summary>
    /// Releases the manifest stream and the retained directory handles acquired by the constructor.
    /// </summary>
    public void Dispose()
    {
        retainedManifest.Dispose();
        foreach (var handle in retainedDirectories)
        {
            handle.Dispose();
        }
    }

    /// <summary>
    /// Requires schema 1, exact owner and root strings, a clean startup gate with no block reason,
    /// and a QA marker that is either absent or exactly the QA string.
    /// </summary>
    private static void ValidateEnvelope(Manifest model)
    {
        if (model.Schema != 1 ||
            model.Owner != "RenleBex Windows Installer" ||
            model.Root != "ProgramFiles/RenleBex" ||
            !model.StartupGateExpectedClean ||
            model.StartupGateBlockReason is not null)
        {
            throw new InvalidDataException("Policy manifest envelope is invalid.");
        }
        if (model.QaMarker is not null && model.QaMarker != "QA-ONLY-UNSIGNED")
        {
            throw new InvalidDataException("Policy manifest QA marker is invalid.");
        }
    }

    /// <summary>
    /// The hash must be 64 hex characters in either case. In QA mode the policy must be the QA
    /// string and the thumbprint absent. In release mode the policy must match exactly and the
    /// thumbprint must be non-blank and at least 40 characters; a 40-character SHA-1 thumbprint
    /// passes. When the caller supplies an expected thumbprint, the two must match ignoring case; a
    /// blank expected value skips that comparison.
    /// </summary>
    private static void ValidateArtifact(string? name, string? hash, string? policy, string? thumbprint, string expectedName, bool qa, string expectedReleaseSignerThumbprint)
    {
        if (name != expectedName ||
            hash is null ||
            hash.Length != 64 ||
            !hash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Policy artifact identity is invalid.");
        }
        if (qa)
        {
            if (!string.Equals(policy, "qa-unsigned-hash-and-acl-only", StringComparison.Ordinal) || thumbprint is not null)
            {
                throw new InvalidDataException("Unsigned QA artifact policy is invalid.");
            }
            return;
        }
        if (!string.Equals(policy, "trusted-authenticode-and-rfc3161-timestamp", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(thumbprint) ||
            thumbprint.Length < 40 ||
            (!string.IsNullOrWhiteSpace(expectedReleaseSignerThumbprint) &&
             !string.Equals(thumbprint, expectedReleaseSignerThumbprint, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Release artifact signer policy is invalid.");
        }
    }

    /// <summary>
    /// The same open handle is hashed and then passed to the signature verifier, so both checks see
    /// one file object. Convert.ToHexString returns uppercase, and FixedEquals uppercases both
    /// sides before comparing.
    /// </summary>
    private static void VerifyInstalledService(string path, string expectedHash, string thumbprint, bool qa)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actualHash = Convert.ToHexString(SHA256.HashData(stream));
        if (!FixedEquals(actualHash, expectedHash))
        {
            throw new InvalidDataException("Installed service hash is invalid.");
        }
        if (!qa && !WindowsAuthenticodeTrustVerifier.Verify(stream.SafeFileHandle, path, "thumbprint:" + thumbprint))
        {
            throw new InvalidDataException("Installed service signature is invalid.");
        }
    }

    /// <summary>
    /// Hash comparison only; the Wintun file gets no signature check.
    /// </summary>
    private static bool FixedFileHash(string path, string expectedHash)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return FixedEquals(Convert.ToHexString(SHA256.HashData(stream)), expectedHash);
    }

    /// <summary>
    /// Both strings are uppercased before comparison, so "ab12" equals "AB12". FixedTimeEquals
    /// takes the same time wherever the first difference falls; unequal byte lengths return false
    /// before that call.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        byte[] leftBytes = System.Text.Encoding.ASCII.GetBytes(left.ToUpperInvariant());
        byte[] rightBytes = System.Text.Encoding.ASCII.GetBytes(right.ToUpperInvariant());
        return leftBytes.Length == rightBytes.Length &&
            CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// A missing key binds the parameter's default, such as schema 0 or a null owner, which
    /// ValidateEnvelope then rejects.
    /// </summary>
    private sealed record Manifest(
        [property: JsonPropertyName("schema")] int Schema,
        [property: JsonPropertyName("owner")] string Owner,
        [property: JsonPropertyName("qaMarker")] string? QaMarker,
        [property: JsonPropertyName("root")] string Root,
        [property: JsonPropertyName("startupGateExpectedClean")] bool StartupGateExpectedClean,
        [property: JsonPropertyName("startupGateBlockReason")] string? StartupGateBlockReason,
        [property: JsonPropertyName("app")] AppArtifact? App,
        [property: JsonPropertyName("service")] ServiceArtifact? Service,
        [property: JsonPropertyName("reality")] RealityArtifact? Reality);

    /// <summary>
    /// The app and service records differ only in the JSON key for their hash.
    /// </summary>
    private sealed record AppArtifact(
        [property: JsonPropertyName("executableName")] string? ExecutableName,
        [property: JsonPropertyName("appSha256")] string? AppSha256,
        [property: JsonPropertyName("signerPolicy")] string? SignerPolicy,
        [property: JsonPropertyName("signerThumbprint")] string? SignerThumbprint);

    private sealed record ServiceArtifact(
        [property: JsonPropertyName("executableName")] string? ExecutableName,
        [property: JsonPropertyName("serviceSha256")] string? ServiceSha256,
        [property: JsonPropertyName("signerPolicy")] string? SignerPolicy,
        [property: JsonPropertyName("signerThumbprint")] string? SignerThumbprint);

    /// <summary>
    /// A missing releaseEnabled key binds false, and the constructor rejects that whenever a
    /// reality object is present.
    /// </summary>
    private sealed record RealityArtifact(
        [property: JsonPropertyName("releaseEnabled")] bool ReleaseEnabled,
        [property: JsonPropertyName("executableName")] string? ExecutableName,
        [property: JsonPropertyName("supplySha256")] string? SupplySha256,
        [property: JsonPropertyName("installedSha256")] string? InstalledSha256,
        [property: JsonPropertyName("wintunFileName")] string? WintunFileName,
        [property: JsonPropertyName("wintunSha256")] string? WintunSha256,
        [property: JsonPropertyName("trustFileName")] string? TrustFileName,
        [property: JsonPropertyName("trustFileSha256")] string? TrustFileSha256,
        [property: JsonPropertyName("signerPolicy")] string? SignerPolicy,
        [property: JsonPropertyName("signerThumbprint")] string? SignerThumbprint);
}
