/*
 * Turns a signed transport-profile envelope into a verified REALITY fallback profile, or throws if
 * any check fails. The constructor builds a store of one to eight canonical P-256 public keys,
 * indexed by key ID. VerifyReality then runs a fixed sequence of checks: envelope header, null
 * shape, freezing the body, field validation through TransportProfileValidation, key lookup,
 * signature decoding and low-S form, ECDSA verification over the canonical encoding, revision
 * floor, device binding, the Windows REALITY policy and finally the envelope digest.
 * VerifyRealitySelfBound reuses that path but takes the identity to compare from the envelope body
 * itself.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenleBex.Core.Transport;

/// <summary>Verified REALITY fallback material taken from a signed transport profile.</summary>
public sealed record VerifiedRealityTransportProfile(
    long Revision,
    string ServerId,
    AwgTransportProfile Awg,
    RealityTransportProfile Reality,
    string EnvelopeSha256,
    long OwnerUserId = 0,
    long DeviceId = 0,
    string DevicePublicKey = "");

/// <summary>Verifies transport-profile envelopes against a bounded trust store of P-256 keys.</summary>
public sealed class TransportProfileEnvelopeVerifier
{
    /// <summary>
    /// This name must match envelope.Algorithm exactly, and it agrees with the SHA-256 and IEEE
    /// P1363 arguments that VerifyData uses below.
    /// </summary>
    public const string RequiredAlgorithm = "ecdsa-p256-sha256-p1363";
    private static readonly Regex KeyIdPattern = new(@"^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps a key ID to its SPKI bytes and is filled only in the constructor, so envelope key IDs
    /// are looked up with ordinal comparison.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> trustedKeys;

    /// <summary>Initializes a verifier from canonical public SPKI keys. Duplicate key IDs are rejected.</summary>
    public TransportProfileEnvelopeVerifier(IEnumerable<byte[]> trustedSubjectPublicKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedSubjectPublicKeys);
        var copied = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var key in trustedSubjectPublicKeys)
        {
            // The size bounds reject null and absurd inputs before any parsing is attempted.
            if (key is null || key.Length is < 64 or > 1024)
            {
                throw new ArgumentException("Trusted transport-profile public key is invalid.", nameof(trustedSubjectPublicKeys));
            }

            // The array is copied so that later changes to the caller's array cannot alter a key
            // that has already been validated and stored.
            var copy = key.ToArray();
            ValidateP256SubjectPublicKey(copy);
            // The key ID is derived from the same copied bytes that are stored, so the lookup key
            // and the stored value cannot diverge; a second identical key fails TryAdd.
            if (!copied.TryAdd(TransportProfileKeyId.FromSubjectPublicKeyInfo(copy), copy))
            {
                throw new ArgumentException("Trusted transport-profile public keys contain a duplicate.", nameof(trustedSubjectPublicKeys));
            }
        }

        // The count is checked after the loop, so an empty sequence throws here and not earlier.
        if (copied.Count is < 1 or > 8)
        {
            throw new ArgumentException("Transport-profile trust store must contain between one and eight keys.", nameof(trustedSubjectPublicKeys));
        }

        trustedKeys = copied;
    }

    /// <summary>Verifies the envelope, frozen body, digest, anti-rollback revision, and REALITY fallback shape.</summary>
    public VerifiedRealityTransportProfile VerifyReality(
        SignedTransportProfileEnvelope envelope,
        DateTimeOffset now,
        long minimumRevision,
        long expectedOwnerUserId,
        long expectedDeviceId,
        string expectedDevicePublicKey)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(envelope.Profile);
        if (envelope.EnvelopeVersion != 1)
        {
            throw new ArgumentException("Unsupported transport-profile envelope version.");
        }
        if (!string.Equals(envelope.Algorithm, RequiredAlgorithm, StringComparison.Ordinal))
        {
            throw new ArgumentException("Unsupported transport-profile signature algorithm.");
        }
        if (envelope.KeyId is null || !KeyIdPattern.IsMatch(envelope.KeyId))
        {
            throw new ArgumentException("Transport-profile key ID is invalid.");
        }
        // All three values must be positive, which also forces the self-bound path to reject
        // bodies whose owner or device ID is zero or negative.
        if (minimumRevision <= 0 || expectedOwnerUserId <= 0 || expectedDeviceId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumRevision));
        }

        var profile = envelope.Profile;
        // Every reference and ImmutableArray that Freeze and Validate dereference is checked here
        // first, so a malformed body gives this ArgumentException. The REALITY members are checked
        // only when Reality is present.
        if (profile.ProfileId is null || profile.DevicePublicKey is null || profile.Platform is null ||
            profile.ServerId is null || profile.FallbackMode is null ||
            profile.EndpointIpv4Allowlist.IsDefault || profile.Awg is null ||
            profile.Awg.EndpointIpv4 is null || profile.Awg.AssignedIpv4 is null ||
            profile.Awg.ServerPublicKey is null || profile.Awg.AllowedIps.IsDefault ||
            profile.Awg.Dns.IsDefault || profile.Awg.Obfuscation is null ||
            (profile.Reality is not null && (
                profile.Reality.EndpointIpv4 is null || profile.Reality.UserId is null ||
                profile.Reality.PublicKey is null || profile.Reality.ShortId is null ||
                profile.Reality.ServerName is null || profile.Reality.Fingerprint is null ||
                profile.Reality.Flow is null || profile.Reality.Network is null ||
                profile.Reality.Encryption is null || profile.Reality.Security is null)))
        {
            throw new ArgumentException("Transport-profile shape is invalid.");
        }

        // The signature, the digest and the returned values all come from the same frozen body
        // held in the candidate envelope.
        var frozen = Freeze(profile);
        var candidate = envelope with { Profile = frozen };
        // Field validation and the expiry window run before any key lookup or cryptographic work,
        // so malformed or expired profiles fail cheaply.
        TransportProfileValidation.Validate(frozen, now);
        if (!trustedKeys.TryGetValue(envelope.KeyId, out var publicKey))
        {
            throw new CryptographicException("Transport-profile signing key is not trusted.");
        }

        // The signature must have the exact P1363 text form and a low S before verification, which
        // rejects the alternate high-S signature for the same message.
        var signature = DecodeSignature(envelope.SignatureBase64);
        if (!IsCanonicalLowS(signature))
        {
            throw new CryptographicException("Transport-profile signature must use canonical low-S form.");
        }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
        // A read count shorter than the buffer would mean trailing bytes, so the stored key must
        // parse in full.
        if (read != publicKey.Length || !IsNistP256(ecdsa))
        {
            throw new CryptographicException("Transport-profile public key is invalid.");
        }
        // The signed message is the canonical encoding of the frozen candidate, not the incoming
        // envelope.
        if (!ecdsa.VerifyData(
                TransportProfileCanonicalEncoding.Encode(candidate),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new CryptographicException("Transport-profile signature verification failed.");
        }
        // The floor is inclusive: with minimumRevision 7, revision 7 passes and revision 6 throws.
        if (frozen.Revision < minimumRevision)
        {
            throw new ArgumentException("Transport-profile revision is below the anti-rollback floor.");
        }
        // On the self-bound path the expected values are the body's own fields, so this comparison
        // can only pass there.
        if (frozen.OwnerUserId != expectedOwnerUserId || frozen.DeviceId != expectedDeviceId ||
            !string.Equals(frozen.DevicePublicKey, expectedDevicePublicKey, StringComparison.Ordinal))
        {
            throw new ArgumentException("Transport profile is not bound to this device.");
        }
        // Validate also accepts android and awg_only, but this method narrows to Windows with
        // REALITY. It also requires the REALITY endpoint to equal the AWG endpoint and the server
        // name to equal one fixed literal.
        if (frozen.Platform != "windows" || frozen.FallbackMode != "awg_then_vless_reality" ||
            frozen.Reality is null || frozen.Awg.EndpointIpv4 != frozen.Reality.EndpointIpv4 ||
            frozen.Reality.ServerName != "www.hetzner.com")
        {
            throw new ArgumentException("Transport profile does not authorize Windows REALITY fallback.");
        }
        // The digest is recomputed over the frozen candidate and compared with the value the
        // envelope claims.
        var digest = TransportProfileEnvelopeDigest.ComputeSha256(candidate);
        if (!FixedHexEquals(digest, envelope.EnvelopeSha256))
        {
            throw new ArgumentException("Transport-profile envelope digest is invalid.");
        }
        // The returned digest is the recomputed one, not the envelope's own text.
        return new VerifiedRealityTransportProfile(
            frozen.Revision,
            frozen.ServerId,
            frozen.Awg,
            frozen.Reality,
            digest,
            frozen.OwnerUserId,
            frozen.DeviceId,
            frozen.DevicePublicKey);
    }

    /// <summary>
    /// Verifies the envelope against the owner and device identity carried in its own signed body.
    /// </summary>
    public VerifiedRealityTransportProfile VerifyRealitySelfBound(
        SignedTransportProfileEnvelope envelope,
        DateTimeOffset now,
        long minimumRevision)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(envelope.Profile);
        // The owner, device and device-key values are read from the unverified body, so the
        // binding check is trivially met, while signature, revision and policy checks still apply
        // in full.
        return VerifyReality(
            envelope,
            now,
            minimumRevision,
            envelope.Profile.OwnerUserId,
            envelope.Profile.DeviceId,
            envelope.Profile.DevicePublicKey);
    }

    internal static byte[] DecodeSignature(string value)
    {
        // P-256 R and S are fixed 32-byte integers; IEEE P1363 therefore has one exact Base64 text length.
        if (value is null || value.Length != 88)
        {
            throw new ArgumentException("Transport-profile signature text length is invalid.");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(value);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("Transport-profile signature is not canonical Base64.", ex);
        }
        // Base64 of 64 bytes is 21 full groups plus one leftover byte, so 22 four-character groups
        // or 88 characters. The round-trip comparison rejects text that decodes but has non-zero
        // padding bits.
        if (bytes.Length != 64 || Convert.ToBase64String(bytes) != value)
        {
            throw new ArgumentException("Transport-profile signature encoding or length is invalid.");
        }
        return bytes;
    }

    private static bool IsCanonicalLowS(ReadOnlySpan<byte> signature)
    {
        // Compare S with half the P-256 order as big-endian integers; S == 0 is rejected.
        ReadOnlySpan<byte> halfOrder = stackalloc byte[]
        {
            0x7f, 0xff, 0xff, 0xff, 0x80, 0x00, 0x00, 0x00,
            0x7f, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0xde, 0x73, 0x7d, 0x56, 0xd3, 0x8b, 0xcf, 0x42,
            0x79, 0xdc, 0xe5, 0x61, 0x7e, 0x31, 0x92, 0xa8,
        };
        // In P1363 layout R occupies bytes 0 to 31 and S bytes 32 to 63; DecodeSignature
        // guarantees the 64 bytes.
        var s = signature[32..];
        // Both spans are 32 big-endian bytes, so a lexicographic byte comparison equals numeric
        // order. S equal to the bound is accepted.
        return !s.SequenceEqual(stackalloc byte[32]) && s.SequenceCompareTo(halfOrder) <= 0;
    }

    private static bool FixedHexEquals(string expected, string actual)
    {
        // Only 64 lowercase hex characters are accepted, so an uppercase digest fails even when it
        // has the same value.
        if (actual is null || actual.Length != 64 || actual.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            return false;
        }
        var left = Encoding.ASCII.GetBytes(expected);
        var right = Encoding.ASCII.GetBytes(actual);
        // FixedTimeEquals returns false when the lengths differ, and otherwise compares in time
        // independent of where bytes differ.
        return CryptographicOperations.FixedTimeEquals(left, right);
    }

    private static TransportProfileBody Freeze(TransportProfileBody profile)
    {
        // Only the three array members are rebuilt with CreateRange; the other fields, including
        // Reality, are taken from the original record.
        return profile with
        {
            EndpointIpv4Allowlist = ImmutableArray.CreateRange(profile.EndpointIpv4Allowlist),
            Awg = profile.Awg with
            {
                AllowedIps = ImmutableArray.CreateRange(profile.Awg.AllowedIps),
                Dns = ImmutableArray.CreateRange(profile.Awg.Dns),
            },
        };
    }

    private static void ValidateP256SubjectPublicKey(byte[] supplied)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(supplied, out var read);
            // Re-exporting and comparing byte for byte accepts only the exact encoding the
            // platform produces, so the key ID of an equivalent but differently encoded key cannot
            // enter the store.
            if (read != supplied.Length || !IsNistP256(ecdsa) ||
                !ecdsa.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(supplied))
            {
                throw new ArgumentException("Trusted transport-profile key must be canonical ECDSA P-256.");
            }
        }
        catch (CryptographicException ex)
        {
            // Parse failures are turned into ArgumentException so the constructor reports every
            // bad-key case with one exception type.
            throw new ArgumentException("Trusted transport-profile public key is malformed.", ex);
        }
    }

    private static bool IsNistP256(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        return key.KeySize == 256 && parameters.Curve.Oid.Value == "1.2.840.10045.3.1.7";
    }
}

/// <summary>
/// Field-level rules for a profile body, shared by VerifyReality before signature verification;
/// each failure throws ArgumentException.
/// </summary>
internal static class TransportProfileValidation
{
    private static readonly Regex ProfileId = new(@"^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);
    private static readonly Regex StableId = new(@"^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex ShortId = new(@"^[0-9a-f]{16}$", RegexOptions.CultureInvariant);
    private static readonly Regex Header = new(@"^[0-9]{1,10}(?:-[0-9]{1,10})?$", RegexOptions.CultureInvariant);

    /// <summary>Validates all currently supported managed profile fields and required REALITY material.</summary>
    internal static void Validate(TransportProfileBody profile, DateTimeOffset now)
    {
        if (profile.SchemaVersion != 1 || !ProfileId.IsMatch(profile.ProfileId) || profile.Revision <= 0 || profile.OwnerUserId <= 0 || profile.DeviceId <= 0)
        {
            throw new ArgumentException("Transport-profile identity or revision is invalid.");
        }
        if ((profile.Platform is not ("windows" or "android")) ||
            !StableId.IsMatch(profile.ServerId) ||
            profile.FallbackMode is not ("awg_only" or "awg_then_vless_reality"))
        {
            throw new ArgumentException("Transport-profile platform, server, or fallback mode is invalid.");
        }
        ValidateBase64Key(profile.DevicePublicKey, false);
        // The lifetime must be positive and at most 24 hours, and now may be up to five minutes
        // before IssuedAt. For IssuedAt 10:00 and ExpiresAt 18:00, now 09:56 passes, 09:54 fails
        // and 18:00 fails.
        if (profile.ExpiresAt <= profile.IssuedAt || profile.ExpiresAt - profile.IssuedAt > TimeSpan.FromHours(24) ||
            now < profile.IssuedAt - TimeSpan.FromMinutes(5) || now >= profile.ExpiresAt)
        {
            throw new ArgumentException("Transport profile is not currently valid.");
        }
        ValidateIpv4List(profile.EndpointIpv4Allowlist);
        var awg = profile.Awg ?? throw new ArgumentException("AWG transport is required.");
        ValidateIpv4(awg.EndpointIpv4);
        // The AWG endpoint must appear in the allowlist, with port and MTU fixed to exact values.
        if (!profile.EndpointIpv4Allowlist.Contains(awg.EndpointIpv4) || awg.EndpointPort != 443 || awg.Mtu != 1380)
        {
            throw new ArgumentException("AWG endpoint policy is invalid.");
        }
        ValidateIpv4(awg.AssignedIpv4);
        ValidateBase64Key(awg.ServerPublicKey, false);
        // Both entries are required in this exact order.
        if (awg.AllowedIps.IsDefault ||
            !awg.AllowedIps.SequenceEqual(ImmutableArray.Create("0.0.0.0/0", "::/0")))
        {
            throw new ArgumentException("AWG profile must remain full tunnel.");
        }
        // One or two distinct entries are allowed; each may be IPv4 or IPv6, unlike the endpoints.
        if (awg.Dns.IsDefault || awg.Dns.Length is < 1 or > 2 ||
            awg.Dns.Distinct(StringComparer.Ordinal).Count() != awg.Dns.Length)
        {
            throw new ArgumentException("AWG DNS is invalid.");
        }
        foreach (var dns in awg.Dns)
        {
            ValidateCanonicalIp(dns);
        }
        ValidateObfuscation(awg.Obfuscation);

        // An awg_only profile ends validation here and must not carry REALITY data.
        if (profile.FallbackMode == "awg_only")
        {
            if (profile.Reality is not null)
            {
                throw new ArgumentException("AWG-only profile cannot carry REALITY.");
            }
            return;
        }

        var reality = profile.Reality ?? throw new ArgumentException("REALITY fallback profile is required.");
        ValidateIpv4(reality.EndpointIpv4);
        if (!profile.EndpointIpv4Allowlist.Contains(reality.EndpointIpv4) || reality.EndpointPort != 443)
        {
            throw new ArgumentException("REALITY endpoint is not authorized.");
        }
        // Round-tripping through format "D" requires lowercase hyphenated text, so an uppercase
        // GUID that parses still fails.
        if (!Guid.TryParseExact(reality.UserId, "D", out var guid) || guid.ToString("D") != reality.UserId)
        {
            throw new ArgumentException("VLESS user ID is not canonical.");
        }
        // The REALITY key uses the URL-safe unpadded alphabet, while AWG and device keys use
        // standard padded Base64.
        ValidateBase64Key(reality.PublicKey, true);
        if (!ShortId.IsMatch(reality.ShortId) || !IsDnsName(reality.ServerName))
        {
            throw new ArgumentException("REALITY identity is invalid.");
        }
        if (reality.Fingerprint != "chrome" || reality.Flow != "xtls-rprx-vision" ||
            reality.Network != "raw" || reality.Encryption != "none" || reality.Security != "reality")
        {
            throw new ArgumentException("REALITY transport policy is invalid.");
        }
    }

    private static void ValidateIpv4List(ImmutableArray<string> values)
    {
        if (values.IsDefault || values.Length is < 1 or > 8 ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Length)
        {
            throw new ArgumentException("Endpoint allowlist is invalid.");
        }
        uint previous = 0;
        for (var index = 0; index < values.Length; index++)
        {
            ValidateIpv4(values[index]);
            var current = BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(values[index]).GetAddressBytes());
            if (index > 0 && current <= previous)
            {
                throw new ArgumentException("Endpoint allowlist must be numerically sorted.");
            }
            previous = current;
        }
    }

    private static void ValidateIpv4(string value)
    {
        // The ToString round trip rejects shorthand forms, for example "1", which parses as
        // 0.0.0.1.
        if (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != value)
        {
            throw new ArgumentException("IPv4 value is not canonical.");
        }
    }

    private static void ValidateCanonicalIp(string value)
    {
        // IPv6 is allowed here only in canonical text and without a scope ID.
        if (!IPAddress.TryParse(value, out var address) || address.ToString() != value ||
            (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0))
        {
            throw new ArgumentException("IP value is not canonical.");
        }
    }

    private static void ValidateBase64Key(string value, bool url)
    {
        try
        {
            // For URL-safe text the alphabet is mapped back, and one '=' is appended, because a
            // 32-byte key is 43 unpadded characters and 44 padded ones.
            var padded = url ? value.Replace('-', '+').Replace('_', '/') + '=' : value;
            var bytes = Convert.FromBase64String(padded);
            var canonical = url ? Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') : Convert.ToBase64String(bytes);
            // All three conditions must hold together: 32 decoded bytes, an exact round trip to
            // the input, and the exact text length for that alphabet.
            if (bytes.Length != 32 || canonical != value || value.Length != (url ? 43 : 44))
            {
                throw new FormatException();
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            throw new ArgumentException("Profile key is not canonical.", ex);
        }
    }

    private static void ValidateObfuscation(AwgObfuscationProfile value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Counts and sizes must be non-negative with Jmin not above Jmax. Each header must be one
        // number or a range of one to ten digits on each side, such as "5" or "100-200".
        if (new[] { value.Jc, value.Jmin, value.Jmax, value.S1, value.S2, value.S3, value.S4 }.Any(number => number < 0) ||
            value.Jmin > value.Jmax || new[] { value.H1, value.H2, value.H3, value.H4 }.Any(header => !Header.IsMatch(header)))
        {
            throw new ArgumentException("AWG obfuscation is invalid.");
        }
    }

    private static bool IsDnsName(string value)
    {
        // Uppercase, empty or over-long names are rejected before splitting.
        if (string.IsNullOrEmpty(value) || value.Length > 253 || value != value.ToLowerInvariant())
        {
            return false;
        }
        var labels = value.Split('.');
        // At least two labels are required, each 1 to 63 ASCII letters, digits or hyphens, neither
        // starting nor ending with a hyphen. "example.com" passes, while "localhost", "a-.com" and
        // "example.com." fail.
        return labels.Length >= 2 && labels.All(label =>
            label.Length is >= 1 and <= 63 && char.IsAsciiLetterOrDigit(label[0]) &&
            char.IsAsciiLetterOrDigit(label[^1]) && label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'));
    }
}
