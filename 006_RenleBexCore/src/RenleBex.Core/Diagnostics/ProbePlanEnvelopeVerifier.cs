/*
 * Checks a signed probe-plan envelope and returns its plan only when every rule holds. The rules
 * are: a supported version, algorithm and key ID format, a plan that validates at the given time,
 * a revision at or above the caller's floor, a trusted key, a canonical 64-byte signature, and a
 * valid ECDSA P-256 SHA-256 signature over the canonical encoding. Trust anchors are fixed at
 * construction as one to eight P-256 SubjectPublicKeyInfo blobs, indexed by the key ID derived
 * from each. Any failure throws, and the floor itself is never advanced here.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RenleBex.Core.Diagnostics;

// Fail-closed verifier for signed probe-plan envelopes and accepted-revision floors.
public sealed class ProbePlanEnvelopeVerifier
{
    /// <summary>
    /// A key ID is exactly 64 lowercase hex characters; uppercase hex does not match.
    /// </summary>
    private static readonly Regex KeyIdPattern = new(
        "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

    public const string RequiredAlgorithm = "ecdsa-p256-sha256-p1363";

    /// <summary>
    /// Maps each key ID to this instance's own copy of the SubjectPublicKeyInfo bytes.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> trustedKeys;

    public ProbePlanEnvelopeVerifier(IEnumerable<byte[]> trustedSubjectPublicKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedSubjectPublicKeys);
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var key in trustedSubjectPublicKeys)
        {
            // A coarse size bound applied before any parsing; the P-256 import below does the real
            // check.
            if (key == null || key.Length < 64 || key.Length > 1024)
            {
                throw new ArgumentException("Trusted probe-plan public key is invalid.", nameof(trustedSubjectPublicKeys));
            }
            // Copying keeps later changes to the caller's array from altering a trusted key.
            var copiedKey = key.ToArray();
            ValidateP256SubjectPublicKey(copiedKey);
            // If two keys yield the same ID, TryAdd returns false and construction fails.
            if (!keys.TryAdd(ProbePlanKeyId.FromSubjectPublicKeyInfo(copiedKey), copiedKey))
            {
                throw new ArgumentException("Trusted probe-plan public keys contain a duplicate.", nameof(trustedSubjectPublicKeys));
            }
        }

        // Checked after the loop, so both an empty sequence and more than eight keys fail here.
        if (keys.Count is < 1 or > 8)
        {
            throw new ArgumentException("Probe-plan trust store must contain between one and eight keys.", nameof(trustedSubjectPublicKeys));
        }
        trustedKeys = keys;
    }

    public ProbePlan Verify(
        SignedProbePlanEnvelope envelope,
        DateTimeOffset now,
        int minimumRevision)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(envelope.Plan);
        if (envelope.EnvelopeVersion != 1)
        {
            throw new ArgumentException("Unsupported probe-plan envelope version.");
        }
        if (!string.Equals(
                envelope.Algorithm, RequiredAlgorithm, StringComparison.Ordinal))
        {
            throw new ArgumentException("Unsupported probe-plan signature algorithm.");
        }
        if (!KeyIdPattern.IsMatch(envelope.KeyId))
        {
            throw new ArgumentException("Probe-plan key ID is invalid.");
        }
        // A zero or negative floor is refused outright.
        if (minimumRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumRevision));
        }

        // Copy the targets into a fresh array before validating and checking the signature.
        if (envelope.Plan.Targets.IsDefault)
        {
            // A default ImmutableArray has no backing array and throws on enumeration, so it is
            // reported as an argument error instead.
            throw new ArgumentException("Probe-plan targets are uninitialized.");
        }
        // This same copy is validated, encoded for the signature check and returned, so the plan
        // handed back is exactly the one the signature covered.
        var plan = envelope.Plan with
        {
            Targets = System.Collections.Immutable.ImmutableArray.CreateRange(
                envelope.Plan.Targets),
        };
        var envelopeWithCanonicalPlan = envelope with { Plan = plan };
        // Plan rules and the floor are checked before the key lookup and signature, so a malformed
        // or rolled-back plan fails with ArgumentException before any cryptographic work.
        plan.Validate(now);
        // A revision equal to the floor passes: with a floor of 7, revision 7 is accepted and 6 is
        // rejected.
        if (plan.Revision < minimumRevision)
        {
            throw new ArgumentException("Probe-plan revision is below the anti-rollback floor.");
        }

        if (!trustedKeys.TryGetValue(envelope.KeyId, out var subjectPublicKeyInfo))
        {
            throw new CryptographicException("Probe-plan signing key is not trusted.");
        }
        // Uses the same canonical Base64 rule as the digest: 88 characters, 64 decoded bytes, and
        // an exact re-encoding match.
        if (envelope.SignatureBase64 == null || envelope.SignatureBase64.Length != 88)
        {
            throw new ArgumentException("Probe-plan signature text length is invalid.");
        }
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(envelope.SignatureBase64);
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("Probe-plan signature is not canonical Base64.", exception);
        }
        if (signature.Length != 64 ||
            !string.Equals(Convert.ToBase64String(signature), envelope.SignatureBase64, StringComparison.Ordinal))
        {
            throw new ArgumentException("Probe-plan signature encoding or length is invalid.");
        }

        // Each call imports the stored key into a fresh ECDsa instance, which is disposed on
        // return.
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var consumed);
        if (consumed != subjectPublicKeyInfo.Length || !IsNistP256(key))
        {
            throw new CryptographicException("Probe-plan public key is invalid.");
        }
        var material = ProbePlanCanonicalEncoding.Encode(envelopeWithCanonicalPlan);
        // The IEEE P1363 format is r and s as two fixed 32-byte fields, which matches the 64-byte
        // length checked above.
        if (!key.VerifyData(
                material,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new CryptographicException("Probe-plan signature verification failed.");
        }
        return plan;
    }

    /// <summary>
    /// Requires the import to consume every byte, and maps import errors to ArgumentException so a
    /// bad trust store fails construction with one exception type.
    /// </summary>
    private static void ValidateP256SubjectPublicKey(byte[] subjectPublicKeyInfo)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var consumed);
            if (consumed != subjectPublicKeyInfo.Length || !IsNistP256(key))
            {
                throw new ArgumentException("Trusted probe-plan key must be ECDSA P-256.");
            }
        }
        catch (CryptographicException exception)
        {
            throw new ArgumentException("Trusted probe-plan public key is malformed.", exception);
        }
    }

    private static bool IsNistP256(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        // Requires both a 256-bit key size and the standard named-curve OID for P-256.
        return key.KeySize == 256 && string.Equals(parameters.Curve.Oid.Value, "1.2.840.10045.3.1.7", StringComparison.Ordinal);
    }
}
