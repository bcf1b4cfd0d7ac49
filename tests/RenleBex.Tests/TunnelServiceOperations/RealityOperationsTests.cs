using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using RenleBex.Core.Transport;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Operations;
using RenleBex.TunnelService.Transport;

namespace RenleBex.Tests.TunnelServiceOperations;

public sealed class RealityOperationsTests
{
    /// <summary>
    /// Waits up to five seconds for the process to end. GetProcessById throws ArgumentException
    /// when no process has that id, which is also counted as exited.
    /// </summary>
    private static bool Exited(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.WaitForExit(5000); }
        catch (ArgumentException) { return true; }
    }

    /// <summary>
    /// Connects through the default AWG fake, which fails with HandshakeFailed, so the result comes
    /// from the REALITY fallback. It returns the operations, their services, the install result and
    /// the commitment read back from the runtime store.
    /// </summary>
    private static async Task<(ServiceOwnedTransportOperations Operations, IServiceProvider Services, TunnelOperationResult Result, RealityRuntimeCommitment Committed)>
        StartRealityAsync(RealityTestRig rig, long revision = 3)
    {
        var (operations, services) = rig.Start(new FakeAwgOperations());
        var result = await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(revision), RealityTestRig.Owner(), default);
        // The error code is passed as the assertion message, so a failed install shows why it
        // failed.
        Assert.True(result.Success, result.ErrorCode);
        var committed = await services.GetRequiredService<IRealityRuntimeStore>().LoadAsync(default);
        return (operations, services, result, committed!);
    }

    [Fact]
    public async Task AwgHandshakeFailureFallsBackToRealityAndRecordsItRunning()
    {
        using var rig = new RealityTestRig();
        var awg = new FakeAwgOperations();
        var (operations, services) = rig.Start(awg);

        var result = await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(), RealityTestRig.Owner(), default);

        Assert.True(result.Success, result.ErrorCode);
        // AWG is attempted once before the fallback.
        Assert.Equal(1, awg.Installs);
        Assert.Equal(TunnelTransportOwner.VlessReality, result.Artifacts!.TransportOwner);
        var committed = (await services.GetRequiredService<IRealityRuntimeStore>().LoadAsync(default))!;
        Assert.Equal(RealityRuntimePhase.Running, committed.Phase);
        // The committed process id is the PID that the xray script wrote to its marker file.
        Assert.Equal(rig.XrayPid(), committed.Receipt.ProcessId);
        Assert.Equal(FakeRealityNetworkNative.Luid, committed.Receipt.AdapterLuid);
        // The WFP lease id is "reality-" plus the envelope digest, and the lease is bound to the
        // TUN adapter LUID from the network fake.
        Assert.Equal(FakeRealityNetworkNative.Luid, rig.Wfp.Leases["reality-" + committed.EnvelopeSha256]);
        Assert.Equal(committed.Receipt.EndpointRoute, Assert.Single(rig.Route.Routes));
        // "Ethernet" comes from FakeUnderlay and is written into the xray config.
        Assert.Contains("\"Ethernet\"", File.ReadAllText(committed.Receipt.ConfigPath));
        Assert.True(File.Exists(Path.Combine(rig.StateDirectory, "device-binding.json")));
    }

    [Fact]
    public async Task ObservesRunningThenReconcilesToCleanAfterServiceCrash()
    {
        using var rig = new RealityTestRig();
        var (operations, _, result, committed) = await StartRealityAsync(rig);
        Assert.True((await operations.ObserveAsync(result.Artifacts, default)).IsConfirmedRunning);

        // The service dies without stopping anything; the next instance adopts xray by PID and start time.
        var (restarted, _) = rig.Start(new FakeAwgOperations());
        // The restarted instance has only what was persisted to work from.
        var clean = await restarted.ReconcileToCleanAsync(result.Artifacts, default);

        Assert.True(clean.Success && clean.Observation!.IsClean, clean.ErrorCode);
        // Reconcile stops the xray process that the first instance left running, deletes its
        // config and the runtime file, and removes the lease and route.
        Assert.True(Exited(committed.Receipt.ProcessId));
        Assert.False(File.Exists(committed.Receipt.ConfigPath));
        Assert.Empty(rig.Wfp.Leases);
        Assert.Empty(rig.Route.Routes);
        Assert.False(File.Exists(rig.RuntimePath));
        Assert.True((await restarted.ObserveAsync(result.Artifacts, default)).IsClean);
    }

    [Fact]
    public async Task ReconcileAfterRebootLeavesARecycledPidAloneAndStillCleans()
    {
        using var rig = new RealityTestRig();
        var (_, services, _, committed) = await StartRealityAsync(rig);
        // Kills xray and then starts an unrelated long-running process. The record is rewritten
        // with that process's PID but keeps the original start time, so the PID matches while the
        // start time does not.
        Process.GetProcessById(committed.Receipt.ProcessId).Kill(true);
        Assert.True(Exited(committed.Receipt.ProcessId));
        using var stranger = Process.Start(new ProcessStartInfo("sleep", "30"))!;
        await services.GetRequiredService<IRealityRuntimeStore>().SaveAsync(
            committed with { Receipt = committed.Receipt with { ProcessId = stranger.Id } }, default);

        var (restarted, _) = rig.Start(new FakeAwgOperations());
        // Reconcile is given no artifacts and must work from the persisted record.
        var clean = await restarted.ReconcileToCleanAsync(null, default);

        Assert.True(clean.Success, clean.ErrorCode);
        // The process whose start time does not match is left running, yet the lease, route and
        // runtime file are still cleaned.
        Assert.False(stranger.HasExited);
        Assert.Empty(rig.Wfp.Leases);
        Assert.Empty(rig.Route.Routes);
        Assert.False(File.Exists(rig.RuntimePath));
        // Stops the unrelated process before the using block disposes it.
        stranger.Kill();
    }

    [Fact]
    public async Task RefusedProfilesAndNonHandshakeAwgFailuresNeverStartReality()
    {
        using var rig = new RealityTestRig();
        using var stranger = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var awg = new FakeAwgOperations();
        var (operations, _) = rig.Start(awg);
        // An envelope signed by a key that is not in the trust file is refused.
        Assert.Equal("ProfileUnauthorized", (await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(3, stranger), RealityTestRig.Owner(), default)).ErrorCode);
        // Revision 1 is below the trust file's minimum of 2.
        Assert.Equal("ProfileUnauthorized", (await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(revision: 1), RealityTestRig.Owner(), default)).ErrorCode);
        // A private key that does not match the profile's device public key is refused.
        Assert.Equal("ProfileUnauthorized", (await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload() with { PrivateKeyBase64 = Convert.ToBase64String(new byte[32]) }, RealityTestRig.Owner(), default)).ErrorCode);
        // All three refusals happen before AWG is tried.
        Assert.Equal(0, awg.Installs);

        var (timeout, _) = rig.Start(new FakeAwgOperations("EngineStartFailed"));
        // An AWG failure other than HandshakeFailed is returned as it is, with no fallback.
        Assert.Equal("EngineStartFailed", (await timeout.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(), RealityTestRig.Owner(), default)).ErrorCode);
        var (dirty, _) = rig.Start(new FakeAwgOperations(cleanAfterFailure: false));
        // When AWG cannot be cleaned after its failure, the cleanup error is returned and REALITY
        // is not started.
        Assert.Equal("ServiceStillPresent", (await dirty.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(), RealityTestRig.Owner(), default)).ErrorCode);
        // No marker PID means xray never ran in any of the starts above.
        Assert.Null(rig.XrayPid());
        Assert.Empty(rig.Wfp.Leases);
        Assert.False(File.Exists(rig.RuntimePath));
    }

    [Fact]
    public async Task LifecycleRefusesBusyRollbackForeignOwnersAndDirectConnects()
    {
        using var rig = new RealityTestRig();
        // Starting at revision 5 sets the floor that is used by the rollback check at the end.
        var (operations, services, _, _) = await StartRealityAsync(rig, revision: 5);
        var lifecycle = services.GetRequiredService<RealityNativeLifecycle>();
        var commands = services.GetRequiredService<IRealityCoordinatorCommands>();
        var owner = new AuthenticatedClientContext("S-1-5-21-1", 1, 4242, DateTimeOffset.UtcNow);

        // A second connect while REALITY is running is refused as Busy.
        Assert.Equal("Busy", (await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(6), RealityTestRig.Owner(), default)).ErrorCode);
        Assert.Equal("Connected", (await commands.StatusAsync(owner, default)).Status);
        // Asking the lifecycle directly for another SID's status throws, rather than returning a
        // status.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => lifecycle.StatusAsync(RealityTestRig.Owner("S-1-5-21-2"), default));
        // A connect through the REALITY coordinator commands is always refused, whatever its
        // payload.
        Assert.Equal("DirectRealityForbidden", (await commands.ConnectAsync(Guid.NewGuid(), new("{}"), owner, default)).ErrorCode);

        // xray dies under a Running record: status reports and persists CleanupFailed.
        var xrayPid = rig.XrayPid()!.Value;
        Process.GetProcessById(xrayPid).Kill(true);
        Assert.True(Exited(xrayPid));
        var failed = await commands.StatusAsync(owner, default);
        // Status both reports CleanupFailed and records that the failure state was persisted.
        Assert.Equal(("CleanupFailed", true), (failed.Status, failed.FailureStatePersisted));
        // Disconnect clears the CleanupFailed record and deletes the runtime file.
        Assert.True((await commands.DisconnectAsync(owner, default)).Success);
        Assert.False(File.Exists(rig.RuntimePath));

        // Revision 4 is below the persisted floor of 5, so it is refused as ProfileRollback even
        // with nothing running.
        Assert.Equal("ProfileRollback", (await operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(4), RealityTestRig.Owner(), default)).ErrorCode);
    }

    [Fact]
    public async Task NativeStartWithoutTunUndoesItsRouteLeaseAndXray()
    {
        using var rig = new RealityTestRig();
        // The adapter never appears, so the native start fails after xray, the route and the lease
        // already exist.
        rig.Network.TunSuppressed = true;
        var (operations, _) = rig.Start(new FakeAwgOperations());

        // The failure reaches the caller as an exception, not as a failed result.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            operations.InstallProfileAndConfirmAsync(Guid.NewGuid(), rig.Payload(), RealityTestRig.Owner(), default));

        // Even after the exception, the start undoes xray, the lease, the route, the runtime file
        // and the config files in the Runtime/Reality directory.
        Assert.True(Exited(rig.XrayPid()!.Value));
        Assert.Empty(rig.Wfp.Leases);
        Assert.Empty(rig.Route.Routes);
        Assert.False(File.Exists(rig.RuntimePath));
        Assert.Empty(Directory.GetFiles(Path.Combine(rig.Root, "Runtime", "Reality")));
    }
}
