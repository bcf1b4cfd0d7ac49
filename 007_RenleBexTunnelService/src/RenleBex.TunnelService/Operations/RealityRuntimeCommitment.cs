/*
 * Records one REALITY runtime's owner, revision, envelope hash, native receipt and phase, and sums
 * up five per-artifact presence checks as fully clean or fully running.
 */
using RenleBex.TunnelService.Coordination;
using System.Text.Json;
using NSec.Cryptography;

namespace RenleBex.TunnelService.Operations;

/// <summary>
/// Exact runtime commitment for one owned REALITY runtime.
/// </summary>
public sealed record RealityRuntimeCommitment(
    Guid OperationId,
    OwnerProcessIdentity Owner,
    long Revision,
    string EnvelopeSha256,
    RealityNativeReceipt Receipt,
    RealityRuntimePhase Phase,
    DateTimeOffset UpdatedAtUtc);

/// <summary>Concrete Windows/Xray/WFP observations.</summary>
public sealed record RealityArtifactObservation(bool ProcessPresent, bool TunPresent, bool RoutePresent, bool DnsPresent, bool WfpPresent)
{
    /// <summary>
    /// True only when all five artifacts are absent.
    /// </summary>
    public bool IsClean => !ProcessPresent && !TunPresent && !RoutePresent && !DnsPresent && !WfpPresent;
    /// <summary>
    /// True only when all five are present; a partial state such as a running process with no TUN
    /// device is neither clean nor running.
    /// </summary>
    public bool IsRunning => ProcessPresent && TunPresent && RoutePresent && DnsPresent && WfpPresent;
}
