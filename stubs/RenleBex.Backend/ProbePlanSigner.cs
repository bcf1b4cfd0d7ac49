// Stand-in for the RenleBex backend API: signs gaming probe plans with an
// ECDSA P-256 key generated at each start, over RenleBex.Core's canonical envelope
// encoding and digest, which the client verifies.
using System.Security.Cryptography;
using RenleBex.Core.Diagnostics;

namespace RenleBex.Backend;

// Every target is a UDP echo reflector over IPv4.
internal sealed record PlanTarget(string TargetId, string Host, int Port, string CandidateNodeId);

internal sealed record SignedPlan(
    int Revision,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int SampleCount,
    TimeSpan PerSampleTimeout,
    IReadOnlyList<PlanTarget> Targets,
    string SignatureBase64,
    string EnvelopeSha256);

internal sealed class ProbePlanSigner : IDisposable
{
    public const string Algorithm = "ecdsa-p256-sha256-p1363";
    public const int EnvelopeVersion = 1;
    public const int SchemaVersion = 2;

    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public ProbePlanSigner()
    {
        SubjectPublicKeyInfo = key.ExportSubjectPublicKeyInfo();
        KeyId = Convert.ToHexString(SHA256.HashData(SubjectPublicKeyInfo)).ToLowerInvariant();
    }

    public byte[] SubjectPublicKeyInfo { get; }

    public string KeyId { get; }

    public SignedPlan Sign(
        int revision,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt,
        int sampleCount,
        TimeSpan perSampleTimeout,
        IReadOnlyList<PlanTarget> targets)
    {
        var plan = new ProbePlan(SchemaVersion, revision, issuedAt, expiresAt, sampleCount, perSampleTimeout,
            [.. targets.Select(target => new ProbeTarget(
                target.TargetId, target.Host, target.Port, ProbeProtocol.UdpEcho, ProbeAddressFamily.IPv4, target.CandidateNodeId))]);
        var unsigned = new SignedProbePlanEnvelope(EnvelopeVersion, KeyId, Algorithm, plan, "");
        byte[] signature = key.SignData(ProbePlanCanonicalEncoding.Encode(unsigned), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var signed = unsigned with { SignatureBase64 = Convert.ToBase64String(signature) };
        return new SignedPlan(
            revision, issuedAt, expiresAt, sampleCount, perSampleTimeout, targets,
            signed.SignatureBase64, ProbePlanEnvelopeDigest.ComputeSha256(signed));
    }

    public void Dispose() => key.Dispose();
}
