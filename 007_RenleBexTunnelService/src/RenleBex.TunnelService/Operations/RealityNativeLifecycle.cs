/*
 * Drives start, cleanup, observation, reconcile and status for the service-owned native runtime.
 * It coordinates three collaborators: the native authority starts, observes and cleans artifacts,
 * the runtime store persists a commitment with its phase, and the revision authority blocks
 * profile rollback. Every public method holds the one operation semaphore, so on one instance they
 * run one at a time. A stored commitment means something may exist; its phase moves from Starting
 * to Running, or from Cleaning to CleanupFailed, or the record is cleared. Once cleanup begins,
 * calls pass CancellationToken.None so a cancelled caller cannot stop it halfway.
 */
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Operations;

public sealed class RealityNativeLifecycle : IServiceOwnedRealityLifecycle
{
    private IRealityNativeAuthority authority;
    private IRealityRuntimeStore store;
    private IRealityProfileRevisionAuthority revisions;
    /// <summary>
    /// Single-slot gate shared by all public operations of this instance.
    /// </summary>
    private readonly SemaphoreSlim operation;

    public RealityNativeLifecycle(IRealityNativeAuthority authority, IRealityRuntimeStore store, IRealityProfileRevisionAuthority revisions)
    { this.authority = authority; this.store = store; this.revisions = revisions; operation = new SemaphoreSlim(1, 1); }

    public async Task<TunnelOperationResult> StartAsync(Guid operationId, OwnerProcessIdentity owner, VerifiedRealityTransportProfile profile, CancellationToken token)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (operationId == Guid.Empty) throw new ArgumentException("Operation ID is required.", nameof(operationId));
            // Any stored commitment, including one in CleanupFailed, blocks a new start until
            // cleanup or reconcile clears it.
            if (await store.LoadAsync(token).ConfigureAwait(false) != null) return TunnelOperationResult.Failed("Busy");
            // The revision is checked and recorded before anything native starts. It stays
            // recorded even if the start later fails.
            if (!await revisions.AcceptAsync(profile, token).ConfigureAwait(false)) return TunnelOperationResult.Failed("ProfileRollback");
            // If this throws, no commitment exists yet and the exception leaves StartAsync.
            RealityNativeReceipt receipt = await authority.StartAsync(profile, token).ConfigureAwait(false);
            RealityRuntimeCommitment starting = new(operationId, owner, profile.Revision, profile.EnvelopeSha256, receipt, RealityRuntimePhase.Starting, DateTimeOffset.UtcNow);
            // Starting is saved only after the receipt exists. If the save fails, cleanup still
            // uses the in-memory receipt.
            try { await store.SaveAsync(starting, token).ConfigureAwait(false); }
            catch { return await CleanupFailedStartAsync(starting, "RuntimeCommitmentFailed").ConfigureAwait(false); }
            RealityArtifactObservation observation;
            try { observation = await authority.ObserveAsync(receipt, token).ConfigureAwait(false); }
            catch { return await CleanupFailedStartAsync(starting, "NativeNotConfirmed").ConfigureAwait(false); }
            // A completed observation that is not running is handled like a failed observation.
            if (!observation.IsRunning) return await CleanupFailedStartAsync(starting, "NativeNotConfirmed").ConfigureAwait(false);
            // The phase becomes Running only after the native side is observed running.
            try { await store.SaveAsync(starting with { Phase = RealityRuntimePhase.Running, UpdatedAtUtc = DateTimeOffset.UtcNow }, token).ConfigureAwait(false); }
            catch { return await CleanupFailedStartAsync(starting, "RuntimeCommitmentFailed").ConfigureAwait(false); }
            return TunnelOperationResult.Installed(new TunnelArtifacts("RenleBexXray", "RenleBexReality", null, TunnelTransportOwner.VlessReality));
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Marks the commitment Cleaning on a best-effort basis (save errors are ignored), then asks
    /// the authority to clean and re-observes. The run counts as clean only when that observation
    /// reports IsClean. When clean, the store is cleared; if clearing throws or cleanup is not
    /// proven, CleanupFailed is saved. Both paths return the caller's error code.
    /// </summary>
    private async Task<TunnelOperationResult> CleanupFailedStartAsync(RealityRuntimeCommitment starting, string errorCode)
    {
        RealityRuntimeCommitment cleaning = starting with { Phase = RealityRuntimePhase.Cleaning, UpdatedAtUtc = DateTimeOffset.UtcNow };
        try { await store.SaveAsync(cleaning, CancellationToken.None).ConfigureAwait(false); } catch { }
        bool clean = false;
        try
        {
            await authority.CleanupAsync(starting.Receipt, true, CancellationToken.None).ConfigureAwait(false);
            clean = (await authority.ObserveAsync(starting.Receipt, CancellationToken.None).ConfigureAwait(false)).IsClean;
        }
        catch { clean = false; }
        if (clean)
        {
            try { await store.ClearAsync(CancellationToken.None).ConfigureAwait(false); return TunnelOperationResult.Failed(errorCode); }
            catch { clean = false; }
        }
        // This save is unguarded, so an exception from it propagates out of StartAsync instead of
        // the error code.
        if (!clean) await store.SaveAsync(cleaning with { Phase = RealityRuntimePhase.CleanupFailed, UpdatedAtUtc = DateTimeOffset.UtcNow }, CancellationToken.None).ConfigureAwait(false);
        return TunnelOperationResult.Failed(errorCode);
    }

    public async Task<TunnelOperationResult> CleanupAsync(OwnerProcessIdentity owner, CancellationToken token)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RealityRuntimeCommitment? current = await store.LoadAsync(token).ConfigureAwait(false);
            // No commitment means there is nothing to clean, so the result is success with a clean
            // observation.
            if (current == null) return new TunnelOperationResult(true, null, TunnelObservation.Clean(DateTimeOffset.UtcNow), null);
            // A caller from another user or session gets an exception rather than a failure
            // result.
            if (!SameAuthorizedSession(current.Owner, owner)) throw new UnauthorizedAccessException("REALITY cleanup owner mismatch.");
            current = current with { Phase = RealityRuntimePhase.Cleaning, UpdatedAtUtc = DateTimeOffset.UtcNow };
            // Cleaning is saved before native cleanup, so if the process stops midway the record
            // still shows cleanup in progress.
            await store.SaveAsync(current, CancellationToken.None).ConfigureAwait(false);
            await authority.CleanupAsync(current.Receipt, true, CancellationToken.None).ConfigureAwait(false);
            // If cleanup cannot be proven, the state is stored as CleanupFailed, which keeps
            // blocking StartAsync.
            if (!(await authority.ObserveAsync(current.Receipt, CancellationToken.None).ConfigureAwait(false)).IsClean)
            { await store.SaveAsync(current with { Phase = RealityRuntimePhase.CleanupFailed, UpdatedAtUtc = DateTimeOffset.UtcNow }, CancellationToken.None).ConfigureAwait(false); return TunnelOperationResult.Failed("CleanupNotProven"); }
            await store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            return new TunnelOperationResult(true, null, TunnelObservation.Clean(DateTimeOffset.UtcNow), null);
        }
        finally { operation.Release(); }
    }

    public async Task<TunnelObservation> ObserveAsync(CancellationToken token)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RealityRuntimeCommitment? current = await store.LoadAsync(token).ConfigureAwait(false);
            if (current == null) return TunnelObservation.Clean(DateTimeOffset.UtcNow);
            RealityArtifactObservation observed = await authority.ObserveAsync(current.Receipt, token).ConfigureAwait(false);
            // If the runtime is running, all four flags are true. Otherwise the first three are
            // true only when the artifacts are not clean, and the fourth is false; for example,
            // stopped and clean gives all false.
            return observed.IsRunning
                ? new TunnelObservation(true, true, true, true, DateTimeOffset.UtcNow)
                : new TunnelObservation(!observed.IsClean, !observed.IsClean, !observed.IsClean, false, DateTimeOffset.UtcNow);
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Works like CleanupAsync but takes no owner, so any stored commitment is cleaned whoever
    /// created it.
    /// </summary>
    public async Task<TunnelOperationResult> ReconcileToCleanAsync(CancellationToken token)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RealityRuntimeCommitment? current = await store.LoadAsync(token).ConfigureAwait(false);
            if (current == null) return TunnelOperationResult.Clean(DateTimeOffset.UtcNow);
            current = current with { Phase = RealityRuntimePhase.Cleaning, UpdatedAtUtc = DateTimeOffset.UtcNow };
            await store.SaveAsync(current, CancellationToken.None).ConfigureAwait(false);
            await authority.CleanupAsync(current.Receipt, true, CancellationToken.None).ConfigureAwait(false);
            if (!(await authority.ObserveAsync(current.Receipt, CancellationToken.None).ConfigureAwait(false)).IsClean)
            { await store.SaveAsync(current with { Phase = RealityRuntimePhase.CleanupFailed, UpdatedAtUtc = DateTimeOffset.UtcNow }, CancellationToken.None).ConfigureAwait(false); return TunnelOperationResult.Failed("CleanupNotProven"); }
            await store.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            return TunnelOperationResult.Clean(DateTimeOffset.UtcNow);
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// With no commitment, reports Disconnected. Running is re-observed, and a runtime no longer
    /// running is recorded as CleanupFailed. Starting maps to Connecting and Cleaning to
    /// Disconnecting. CleanupFailed or any other phase reports failure.
    /// </summary>
    public async Task<CoordinatorResult> StatusAsync(OwnerProcessIdentity owner, CancellationToken token)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RealityRuntimeCommitment? current = await store.LoadAsync(token).ConfigureAwait(false);
            if (current == null) return CoordinatorResult.Ok("Disconnected");
            if (!SameAuthorizedSession(current.Owner, owner)) throw new UnauthorizedAccessException("REALITY status owner mismatch.");
            if (current.Phase == RealityRuntimePhase.Running)
            {
                RealityArtifactObservation observation = await authority.ObserveAsync(current.Receipt, token).ConfigureAwait(false);
                if (!observation.IsRunning)
                {
                    await store.SaveAsync(current with { Phase = RealityRuntimePhase.CleanupFailed, UpdatedAtUtc = DateTimeOffset.UtcNow }, CancellationToken.None).ConfigureAwait(false);
                    return CoordinatorResult.Failed("CleanupFailed", "CleanupNotProven", true);
                }
                return CoordinatorResult.Ok("Connected");
            }
            return current.Phase switch
            {
                RealityRuntimePhase.Starting => CoordinatorResult.Ok("Connecting"),
                RealityRuntimePhase.Cleaning => CoordinatorResult.Ok("Disconnecting"),
                _ => CoordinatorResult.Failed("CleanupFailed", "CleanupNotProven", true),
            };
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Process id and creation time are not compared, so another process of the same user and
    /// session passes.
    /// </summary>
    private static bool SameAuthorizedSession(OwnerProcessIdentity committed, OwnerProcessIdentity caller) =>
        string.Equals(committed.UserSid, caller.UserSid, StringComparison.Ordinal)
        && committed.SessionId == caller.SessionId;
}
