/*
 * Exercises signing and verification of transport-profile and probe-plan envelopes, using
 * CoreTestSigning as the signing authority. A verifier is built from a list of subject public key
 * infos and accepts envelopes signed by a listed key. It also checks a revision floor and the
 * current time, and for transport profiles the device binding, then returns the verified content.
 * Signature failures surface as CryptographicException and policy or format failures as
 * ArgumentException. Re-signing identical content gives an equal canonical encoding but a
 * different envelope digest, so the digest also covers the signature.
 */
using System.Security.Cryptography;
using RenleBex.Core.Diagnostics;
using RenleBex.Core.Transport;

namespace RenleBex.Tests.Core;

public sealed class SignedEnvelopeTests
{
    /// <summary>
    /// One shared clock, so envelopes signed by CoreTestSigning and the verification time line up.
    /// The two-hour shift used below is expected to be rejected.
    /// </summary>
    private static readonly DateTimeOffset Now = CoreTestSigning.Now;

    [Fact]
    public void Transport_profile_envelope_verifies_bound_to_its_device_with_its_digest()
    {
        using var authority = new CoreTestSigning();
        var envelope = authority.SignTransport(CoreTestSigning.RealityBody());
        var verifier = new TransportProfileEnvelopeVerifier([authority.Spki]);

        // The signed revision is 5, so passing 5 as the third argument succeeds. The next test
        // shows that a floor of 6 fails, and that changing the fifth argument from 9 to 10 fails
        // too.
        var verified = verifier.VerifyReality(envelope, Now, 5, 7, 9, envelope.Profile.DevicePublicKey);

        Assert.Equal(authority.KeyId, TransportProfileKeyId.FromSubjectPublicKeyInfo(authority.Spki));
        Assert.Equal((5L, "fra-1", "www.hetzner.com"), (verified.Revision, verified.ServerId, verified.Reality.ServerName));
        Assert.Equal(envelope.EnvelopeSha256, verified.EnvelopeSha256);
        // The self-bound variant takes no explicit device key. With a revision floor of 1 it must
        // still return a result equal to the explicitly bound one.
        Assert.Equal(verified, verifier.VerifyRealitySelfBound(envelope, Now, 1));
        var resigned = authority.SignTransport(envelope.Profile);
        // Same canonical encoding but different digests: the encoding depends only on the signed
        // profile, while EnvelopeSha256 also depends on the signature bytes.
        Assert.Equal(TransportProfileCanonicalEncoding.Encode(envelope), TransportProfileCanonicalEncoding.Encode(resigned));
        Assert.NotEqual(envelope.EnvelopeSha256, resigned.EnvelopeSha256);
    }

    [Fact]
    public void Transport_profile_envelope_rejects_forgery_rollback_rebinding_and_policy()
    {
        using var authority = new CoreTestSigning();
        using var stranger = new CoreTestSigning();
        var envelope = authority.SignTransport(CoreTestSigning.RealityBody());
        var verifier = new TransportProfileEnvelopeVerifier([authority.Spki]);
        var device = envelope.Profile.DevicePublicKey;

        // A signature rewritten by HighS is rejected with CryptographicException, the same way a
        // profile edited after signing or a key outside the verifier's list is rejected.
        Assert.Throws<CryptographicException>(() => verifier.VerifyRealitySelfBound(
            envelope with { SignatureBase64 = CoreTestSigning.HighS(envelope.SignatureBase64) }, Now, 1));
        Assert.Throws<CryptographicException>(() => verifier.VerifyRealitySelfBound(
            envelope with { Profile = envelope.Profile with { ServerId = "ams-1" } }, Now, 1));
        Assert.Throws<CryptographicException>(() => new TransportProfileEnvelopeVerifier([stranger.Spki]).VerifyRealitySelfBound(envelope, Now, 1));
        // From here on the failures are policy failures, so they raise ArgumentException: a
        // revision floor above 5, a changed fifth argument, a wrong digest, a time two hours
        // ahead, and a profile without a Reality section.
        Assert.Throws<ArgumentException>(() => verifier.VerifyRealitySelfBound(envelope, Now, 6));
        Assert.Throws<ArgumentException>(() => verifier.VerifyReality(envelope, Now, 1, 7, 10, device));
        // A digest that does not match the envelope is rejected even though the signature itself
        // is untouched.
        Assert.Throws<ArgumentException>(() => verifier.VerifyRealitySelfBound(envelope with { EnvelopeSha256 = new string('0', 64) }, Now, 1));
        Assert.Throws<ArgumentException>(() => verifier.VerifyRealitySelfBound(envelope, Now.AddHours(2), 1));
        // An awg_only profile with no Reality section signs normally, but the Reality verifier
        // refuses it.
        var awgOnly = authority.SignTransport(CoreTestSigning.RealityBody() with { FallbackMode = "awg_only", Reality = null });
        Assert.Throws<ArgumentException>(() => verifier.VerifyRealitySelfBound(awgOnly, Now, 1));
        // The verifier constructor refuses a key info with one trailing extra byte, and also
        // refuses the same key listed twice.
        Assert.Throws<ArgumentException>(() => new TransportProfileEnvelopeVerifier([[.. authority.Spki, 0]]));
        Assert.Throws<ArgumentException>(() => new TransportProfileEnvelopeVerifier([authority.Spki, authority.Spki]));
    }

    [Fact]
    public void Probe_plan_envelope_verifies_and_digest_binds_the_signature()
    {
        using var authority = new CoreTestSigning();
        var envelope = authority.SignPlan(CoreTestSigning.GamingPlan());

        // A floor of 3 is accepted because the signed plan has revision 3. The returned plan keeps
        // the signed target order.
        var plan = new ProbePlanEnvelopeVerifier([authority.Spki]).Verify(envelope, Now, 3);

        Assert.Equal(3, plan.Revision);
        Assert.Equal(["fra-1", "ams-1"], plan.Targets.Select(target => target.ServerId));
        Assert.Equal(authority.KeyId, ProbePlanKeyId.FromSubjectPublicKeyInfo(authority.Spki));
        var digest = ProbePlanEnvelopeDigest.ComputeSha256(envelope);
        Assert.Matches("^[a-f0-9]{64}$", digest);
        // Swapping in the verified plan leaves the digest unchanged, so verification returns
        // content that hashes the same. Re-signing the same plan changes the digest because the
        // signature is part of it.
        Assert.Equal(digest, ProbePlanEnvelopeDigest.ComputeSha256(envelope with { Plan = plan }));
        Assert.NotEqual(digest, ProbePlanEnvelopeDigest.ComputeSha256(authority.SignPlan(envelope.Plan)));
    }

    [Fact]
    public void Probe_plan_envelope_rejects_forgery_rollback_and_invalid_plans()
    {
        using var authority = new CoreTestSigning();
        using var stranger = new CoreTestSigning();
        var verifier = new ProbePlanEnvelopeVerifier([authority.Spki]);
        var envelope = authority.SignPlan(CoreTestSigning.GamingPlan());
        var plan = envelope.Plan;

        // Changing SampleCount after signing breaks the signature, so this raises
        // CryptographicException rather than ArgumentException.
        Assert.Throws<CryptographicException>(() => verifier.Verify(envelope with { Plan = plan with { SampleCount = 11 } }, Now, 1));
        Assert.Throws<CryptographicException>(() => new ProbePlanEnvelopeVerifier([stranger.Spki]).Verify(envelope, Now, 1));
        // Bumping the character at index 85 and re-appending the padding gives a signature string
        // that is rejected with ArgumentException, unlike the content tampering above.
        Assert.Throws<ArgumentException>(() => verifier.Verify(envelope with { SignatureBase64 = envelope.SignatureBase64[..85] + (char)(envelope.SignatureBase64[85] + 1) + "==" }, Now, 1));
        Assert.Throws<ArgumentException>(() => verifier.Verify(envelope, Now, 4));
        Assert.Throws<ArgumentException>(() => verifier.Verify(envelope, Now.AddHours(2), 1));
        // These plans still carry the original signature, which no longer matches them, yet
        // ArgumentException is expected. So plan validation errors are raised before any signature
        // mismatch could surface.
        ProbePlan[] invalid =
        [
            plan with { Targets = [plan.Targets[0] with { ServerId = null }] },
            plan with { Targets = [plan.Targets[0] with { Host = "fra.example.com" }] },
            plan with { Targets = [plan.Targets[0], plan.Targets[0]] },
        ];
        foreach (var candidate in invalid)
        {
            Assert.Throws<ArgumentException>(() => verifier.Verify(envelope with { Plan = candidate }, Now, 1));
        }
    }
}
