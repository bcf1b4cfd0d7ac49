/*
 * Connects a tunnel from a transport profile by verifying the profile and trying awg first. It
 * falls back to the reality lifecycle only when awg reports "HandshakeFailed" and awg cleanup is
 * then observed clean. Observation goes to one transport, chosen by the artifacts' owner, while
 * reconciliation runs cleanup on both awg and reality and reports clean only if both do. Elapsed
 * time since the start of a connect is logged after each stage.
 */
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace RenleBex.TunnelService.Operations;

public sealed class ServiceOwnedTransportOperations : IServiceOwnedTunnelOperations
{
    private readonly IPrivilegedTunnelOperations awg;
    private readonly IServiceOwnedTransportProfileVerifier verifier;
    private readonly IServiceOwnedRealityLifecycle reality;
    private readonly ILogger<ServiceOwnedTransportOperations>? logger;

    public ServiceOwnedTransportOperations(
        IPrivilegedTunnelOperations awg,
        IServiceOwnedTransportProfileVerifier verifier,
        IServiceOwnedRealityLifecycle reality,
        ILogger<ServiceOwnedTransportOperations>? logger = null)
    {
        this.awg = awg;
        this.verifier = verifier;
        this.reality = reality;
        this.logger = logger;
    }

    public async Task<TunnelOperationResult> InstallProfileAndConfirmAsync(
        Guid operationId,
        ConnectTransportProfilePayload payload,
        OwnerProcessIdentity owner,
        CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        // Validation runs outside the try, so anything it throws reaches the caller instead of
        // becoming a Failed result.
        ProtocolValidators.Validate(payload);
        VerifiedRealityTransportProfile profile;
        try
        {
            profile = await verifier.VerifyAsync(payload, owner, token).ConfigureAwait(false);
            logger?.LogInformation(
                "Transport profile verified after {ElapsedMilliseconds}ms.",
                stopwatch.ElapsedMilliseconds);
        }
        catch (UnauthorizedAccessException) { return TunnelOperationResult.Failed("ProfileUnauthorized"); }
        catch (ProtocolException) { return TunnelOperationResult.Failed("InvalidRequest"); }

        // The awg connect payload is built from the verified profile plus the caller's private key
        // from the raw payload.
        var awgPayload = VerifiedTransportProfileRequestMapper.MapAwg(profile, payload.PrivateKeyBase64);
        var firstAwg = await awg.InstallAndConfirmAsync(operationId, awgPayload, token)
            .ConfigureAwait(false);
        logger?.LogInformation(
            "AWG attempt completed with {Result} after {ElapsedMilliseconds}ms.",
            firstAwg.ErrorCode ?? "Success",
            stopwatch.ElapsedMilliseconds);
        // Success, and every error code other than an exact ordinal "HandshakeFailed", is returned
        // unchanged, so reality is tried only after a handshake failure.
        if (firstAwg.Success) { return firstAwg; }
        if (!string.Equals(
            firstAwg.ErrorCode,
            "HandshakeFailed",
            StringComparison.Ordinal))
        { return firstAwg; }
        // Cleanup passes CancellationToken.None, so awg artifacts are still torn down after the
        // connect token is cancelled.
        var awgCleanup = await awg.ReconcileToCleanAsync(
            firstAwg.Artifacts,
            CancellationToken.None)
            .ConfigureAwait(false);
        logger?.LogInformation(
            "AWG cleanup completed with {Result} after {ElapsedMilliseconds}ms.",
            awgCleanup.ErrorCode ?? "Success",
            stopwatch.ElapsedMilliseconds);
        // A null Observation counts as not clean, so fallback needs both success and an observed
        // clean state; without an error code the failure is "CleanupNotProven".
        if (!awgCleanup.Success || awgCleanup.Observation?.IsClean != true)
        { return TunnelOperationResult.Failed(awgCleanup.ErrorCode ?? "CleanupNotProven"); }
        var realityResult = await reality.StartAsync(operationId, owner, profile, token).ConfigureAwait(false);
        logger?.LogInformation(
            "REALITY startup completed with {Result} after {ElapsedMilliseconds}ms.",
            realityResult.ErrorCode ?? "Success",
            stopwatch.ElapsedMilliseconds);
        // The reality result is returned as is, with no awg retry if it fails.
        return realityResult;
    }

    public Task<TunnelOperationResult> InstallAndConfirmAsync(
        Guid operationId,
        ConnectPayload payload,
        CancellationToken token) => awg.InstallAndConfirmAsync(operationId, payload, token);

    /// <summary>
    /// Null artifacts or any owner other than VlessReality are observed through awg.
    /// </summary>
    public Task<TunnelObservation> ObserveAsync(TunnelArtifacts? artifacts,
        CancellationToken token) => artifacts?.TransportOwner == TunnelTransportOwner.VlessReality
            ? reality.ObserveAsync(token) : awg.ObserveAsync(artifacts, token);

    public async Task<TunnelOperationResult> ReconcileToCleanAsync(
        TunnelArtifacts? artifacts,
        CancellationToken token)
    {
        TunnelOperationResult awgResult;
        try
        {
            // awg only gets artifacts it owns; reality-owned or null artifacts become null.
            awgResult = await awg.ReconcileToCleanAsync(
                artifacts?.TransportOwner == TunnelTransportOwner.AmneziaWg ? artifacts : null,
                token).ConfigureAwait(false);
        }
        catch
        {
            // Any exception is turned into a failure so the reality cleanup below still runs.
            awgResult = TunnelOperationResult.Failed("CleanupNotProven");
        }
        TunnelOperationResult realityResult;
        try
        {
            realityResult = await reality.ReconcileToCleanAsync(token)
                .ConfigureAwait(false);
        }
        catch
        {
            realityResult = TunnelOperationResult.Failed("CleanupNotProven");
        }
        // All four checks must hold; a success without an Observation is not treated as clean.
        if (awgResult.Success &&
            awgResult.Observation?.IsClean == true &&
            realityResult.Success &&
            realityResult.Observation?.IsClean == true)
        {
            return TunnelOperationResult.Clean(DateTimeOffset.UtcNow);
        }
        // The awg error code wins; for example, awg failing with no code and reality failing with
        // a code reports reality's code.
        return TunnelOperationResult.Failed(
            awgResult.ErrorCode ?? realityResult.ErrorCode ?? "CleanupNotProven");
    }
}
