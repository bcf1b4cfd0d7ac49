/*
 * Hashes a stream with SHA-256 and verifies the same file's Authenticode signature through
 * WinVerifyTrust. After a successful verify, it reads the leaf signer certificate from the
 * provider state, and that state is always closed afterwards. VerifyAsync compares the digest and
 * signer pin against the expected values with a fixed-time comparison.
 * GetTrustedSignerThumbprintAsync returns the signer's thumbprint or throws. The private structs
 * mirror the native WinTrust layouts.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace RenleBex.Privileged.Client;

// SHA-256 of a file and its Authenticode (WinVerifyTrust) signer, as the tunnel service's WindowsBinaryTrustVerifier checks them.
[SupportedOSPlatform("windows")]
public sealed class WindowsFileTrustPrimitives : IFileTrustPrimitives
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public async ValueTask<ArtifactTrustResult> VerifyAsync(string path, Stream stream, string sha256, string signerThumbprint, CancellationToken cancellationToken)
    {
        // Hashing reads from the stream's current position to its end, so the caller's stream must
        // be positioned at the start.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        using var signer = TrustedSigner(path, stream);
        // A 64-character pin is compared with the certificate's SHA-256 hash; any other length is
        // compared with Thumbprint, which is the SHA-1 hash (40 hex characters). A missing or
        // untrusted signer is never pinned.
        var pinned = signer is not null && FixedEquals(signerThumbprint.Length == 64 ? signer.GetCertHashString(HashAlgorithmName.SHA256) : signer.Thumbprint, signerThumbprint);
        // The third value is always true.
        return new ArtifactTrustResult(FixedEquals(actual, sha256), pinned, true);
    }

    public ValueTask<string> GetTrustedSignerThumbprintAsync(string path, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An untrusted or unsigned file throws with the message "SignerUntrusted" instead of
        // returning a value.
        using var signer = TrustedSigner(path, stream) ?? throw new InvalidDataException("SignerUntrusted");
        return ValueTask.FromResult(signer.Thumbprint);
    }

    // Verifies the file's Authenticode signature and chain; returns the signer's certificate, or null when untrusted.
    private static X509Certificate2? TrustedSigner(string path, Stream stream)
    {
        // When the stream is a FileStream, its handle is also passed, so WinVerifyTrust checks the
        // already opened file; otherwise only the path is given.
        SafeFileHandle? handle = (stream as FileStream)?.SafeFileHandle;
        bool added = false;
        IntPtr pathPointer = Marshal.StringToHGlobalUni(path);
        IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        WinTrustData data = WinTrustData.Create(fileInfo);
        try
        {
            // AddRef keeps the handle from closing during the native calls; `added` tells the
            // finally block whether a release is owed.
            handle?.DangerousAddRef(ref added);
            Marshal.StructureToPtr(new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), Path = pathPointer, File = added ? handle!.DangerousGetHandle() : IntPtr.Zero }, fileInfo, false);
            // A nonzero result means the signature or chain was not trusted, or verification
            // failed, and either case yields null.
            if (WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) != 0) return null;
            IntPtr provider = WTHelperProvDataFromStateData(data.StateData);
            // This asks for the first signer (index 0) and not a countersigner.
            IntPtr signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == IntPtr.Zero) return null;
            var chain = Marshal.PtrToStructure<CryptProviderSigner>(signer);
            // A signer without a certificate chain yields null rather than a partial certificate.
            if (chain.CertChainCount == 0 || chain.CertChain == IntPtr.Zero) return null;
            // The first element of the chain is the leaf, the signing certificate itself.
            var leaf = Marshal.PtrToStructure<CryptProviderCert>(chain.CertChain);
            return leaf.Cert == IntPtr.Zero ? null : new X509Certificate2(leaf.Cert);
        }
        finally
        {
            // The close action always runs, even after an early return, to free the state the
            // verify call allocated.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            if (added) handle!.DangerousRelease();
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(pathPointer);
        }
    }

    private static bool FixedEquals(string? left, string? right)
    {
        // A null on either side never matches.
        if (left is null || right is null) return false;
        // Spaces are stripped and letters upper-cased, so "ab cd" matches "ABCD".
        var normalizedLeft = System.Text.Encoding.ASCII.GetBytes(left.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
        var normalizedRight = System.Text.Encoding.ASCII.GetBytes(right.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
        // The lengths are compared first, and equal-length values are then compared in fixed time.
        return normalizedLeft.Length == normalizedRight.Length && CryptographicOperations.FixedTimeEquals(normalizedLeft, normalizedRight);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallback;
        public IntPtr SipClient;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;

        /// <summary>
        /// The verify call runs with no UI, checks revocation for the whole chain except the root,
        /// and fetches revocation data from cache only.
        /// </summary>
        public static WinTrustData Create(IntPtr fileInfo) => new()
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = 2, // WTD_UI_NONE
            RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
            UnionChoice = 1, // WTD_CHOICE_FILE
            FileInfo = fileInfo,
            StateAction = 1, // WTD_STATEACTION_VERIFY
            ProviderFlags = 0x00000080 | // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo { public uint Size; public IntPtr Path; public IntPtr File; public IntPtr KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderCert { public uint Size; public IntPtr Cert; }

    /// <summary>
    /// Only the leading fields up to CertChain are declared, which is enough to read the chain
    /// count and the pointer to the chain.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderSigner { public uint Size; public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf; public uint CertChainCount; public IntPtr CertChain; }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
}
