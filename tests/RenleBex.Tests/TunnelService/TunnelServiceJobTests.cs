/*
 * Runs the assembled tunnel service through TshHost to check its request lifecycle. The tests
 * cover recovery of a previous run's leftovers at start, the installer gate refusing startup, an
 * authenticated connect with status and disconnect, teardown when the owning process exits, and
 * transport-profile connects. Assertions look at protocol replies, at TshMachine flags and at the
 * runtime state saved on disk, so each test checks both what the client was told and what the
 * machine and state file hold. The last test wires a coordinator by hand, with a verifier that
 * refuses every profile, to show which caller identity reaches profile verification.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleBex.Privileged.Protocol;
using RenleBex.Tests.WinAdapters;
using RenleBex.TunnelService.Bootstrap;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Hosting;
using RenleBex.TunnelService.Operations;
using RenleBex.TunnelService.Transport;

namespace RenleBex.Tests.TunnelService;

public sealed class TunnelServiceJobTests
{
    [Fact]
    public async Task Start_recovers_a_previous_runs_tunnel_to_clean_then_serves_the_pipe()
    {
        // The leftover engine service, adapter, routes, DNS records and configuration are seeded
        // before the worker exists.
        await using var host = new TshHost(arrange: h => h.Machine.LeaveTunnelBehind());
        var leftover = new TunnelArtifacts(PrivilegedTunnelOperations.ServiceName, "RenleBex", TshMachine.Luid);
        // The saved state claims that generation 7 is Running with the leftover artifacts, and
        // start-up recovery has to act on it.
        await new RuntimeStateStore(new ProgramDataRuntimeStatePathPolicy(host.Directory), host.Clock).SaveAsync(
            RuntimeState.Clean(7, host.Clock.UtcNow) with { Phase = RuntimePhase.Running, Artifacts = leftover }, CancellationToken.None);

        await host.StartAsync();
        var status = await host.SendAsync(new StatusPayload());

        Assert.Equal((true, PrivilegedStatus.Clean), (status!.Success, status.Status));
        Assert.True(host.Machine.IsClean);
        var state = await host.LoadStateAsync();
        Assert.Equal(RuntimePhase.Clean, state.Phase);
        // Recovery must have saved newer state, so the generation moves past 7.
        Assert.True(state.Generation > 7);
    }

    [Fact]
    public async Task Start_is_refused_off_Windows_by_the_installer_gate_and_no_pipe_opens()
    {
        await using var host = new TshHost(realGate: true);

        await host.StartAsync();

        // StartAsync itself returns normally; the block surfaces as the fault of the background
        // ExecuteTask.
        var blocked = await Assert.ThrowsAsync<StartupBlockedException>(() => host.Worker.ExecuteTask!);
        Assert.Equal(StartupBlockReason.InstallerPolicyUnavailable, blocked.Reason);
        var status = await host.Provider.GetRequiredService<ICoordinatorCommands>().StatusAsync(CancellationToken.None);
        // The coordinator was never started, and status reports this as NotStarted.
        Assert.Equal("NotStarted", status.ErrorCode);
    }

    [Fact]
    public async Task Authenticated_client_connects_an_awg_tunnel_reads_status_and_disconnects_to_proven_clean()
    {
        await using var host = new TshHost();
        await host.StartAsync();

        var connected = await host.SendAsync(TshHost.Connect());

        Assert.Equal((true, PrivilegedStatus.Connected, PrivilegedErrorCode.None), (connected!.Success, connected.Status, connected.ErrorCode));
        // The watched owner is built from the client's SID, session 1, pid 4242 and creation time.
        Assert.Equal(new OwnerProcessIdentity(host.Client.UserSid, 1, 4242, host.Client.CreationTimeUtc), host.Machine.Watched);
        Assert.Contains("Endpoint = localhost:51820", host.Machine.Configuration);
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0", host.Machine.Configuration);
        Assert.True(host.Machine.RoutesBound);
        var running = await host.LoadStateAsync();
        // The saved state records Running and the adapter LUID the machine reported.
        Assert.Equal((RuntimePhase.Running, (ulong?)TshMachine.Luid), (running.Phase, running.Artifacts?.AdapterLuid));

        Assert.Equal(PrivilegedStatus.Running, (await host.SendAsync(new StatusPayload()))!.Status);
        var disconnected = await host.SendAsync(new DisconnectPayload());
        Assert.Equal((true, PrivilegedStatus.Disconnected), (disconnected!.Success, disconnected.Status));
        Assert.True(host.Machine.IsClean);
        Assert.Equal(RuntimePhase.Clean, (await host.LoadStateAsync()).Phase);
        // Reconcile after a clean disconnect finds nothing to remove.
        Assert.Equal(PrivilegedStatus.Clean, (await host.SendAsync(new ReconcilePayload()))!.Status);
    }

    [Fact]
    public async Task Owner_process_exit_tears_the_tunnel_down()
    {
        await using var host = new TshHost();
        await host.StartAsync();
        Assert.Equal(PrivilegedStatus.Connected, (await host.SendAsync(TshHost.Connect()))!.Status);

        // Invokes the callback the service registered through Watch, as if the owner process had
        // ended.
        host.Machine.OwnerExit!();

        // Teardown runs off the test thread, so both the machine and the saved state are polled
        // until they are clean.
        await WinAdaptersBackend.WaitUntilAsync(() => host.Machine.IsClean);
        await WinAdaptersBackend.WaitUntilAsync(() => host.LoadStateAsync().Result.Phase == RuntimePhase.Clean);
        Assert.Equal(PrivilegedStatus.Clean, (await host.SendAsync(new StatusPayload()))!.Status);
    }

    [Fact]
    public async Task Transport_profile_connect_reaches_the_coordinator_under_the_clients_identity()
    {
        await using (var host = new TshHost())
        {
            await host.StartAsync();
            var unavailable = await host.SendAsync(new ConnectTransportProfilePayload(TshHost.Key(1), "{}"));
            Assert.Equal((PrivilegedStatus.NotReady, PrivilegedErrorCode.RealityUnavailable), (unavailable!.Status, unavailable.ErrorCode));
        }

        await using var rig = new TshHost();
        var verifier = new TshRefusingProfileVerifier();
        // This host's worker is never started. The coordinator built here pairs the real tunnel
        // operations with a verifier that refuses every profile and a reality lifecycle that
        // throws if started.
        var operations = new ServiceOwnedTransportOperations(rig.Provider.GetRequiredService<PrivilegedTunnelOperations>(), verifier, new TshCleanReality());
        await using var coordinator = new TunnelCoordinator(rig.Provider.GetRequiredService<IRuntimeStateStore>(), operations, rig.Machine, rig.Clock);
        Assert.True((await coordinator.StartAsync(CancellationToken.None)).Success);
        var handler = new CoordinatorCommandHandler(coordinator, new ServiceOwnedTransportCoordinatorCommandAdapter(coordinator));
        var request = new PrivilegedRequest(ProtocolCodec.Version, Guid.NewGuid(), PrivilegedOperation.ConnectTransportProfile,
            new ConnectTransportProfilePayload(TshHost.Key(1), "{\"signed\":true}"));
        var client = new AuthenticatedClientContext(rig.Client.UserSid, 1, 4242, rig.Client.CreationTimeUtc);

        var response = ProtocolCodec.DeserializeResponse(await handler.HandleAsync(ProtocolCodec.SerializeRequest(request), client, CancellationToken.None));

        // The verifier's UnauthorizedAccessException comes back as an Error reply with
        // Unauthorized.
        Assert.Equal((PrivilegedStatus.Error, PrivilegedErrorCode.Unauthorized), (response.Status, response.ErrorCode));
        // The verifier received the identity of the authenticated client context.
        Assert.Equal(new OwnerProcessIdentity(client.UserSid, 1, 4242, client.CreationTimeUtc), verifier.Owner);
        // No engine install happened, so the refusal stops the request before any tunnel work.
        Assert.Equal(0, rig.Machine.Installs);
    }
}

internal sealed class TshRefusingProfileVerifier : IServiceOwnedTransportProfileVerifier
{
    public OwnerProcessIdentity? Owner;
    public ValueTask<RenleBex.Core.Transport.VerifiedRealityTransportProfile> VerifyAsync(ConnectTransportProfilePayload payload, OwnerProcessIdentity owner, CancellationToken token)
    {
        // Records the owner before refusing, so the test can check which identity was passed.
        Owner = owner;
        throw new UnauthorizedAccessException("unsigned profile");
    }
}

internal sealed class TshCleanReality : IServiceOwnedRealityLifecycle
{
    /// <summary>
    /// Throws if called; the test expects the profile refusal to end the request before any start.
    /// </summary>
    public Task<TunnelOperationResult> StartAsync(Guid operationId, OwnerProcessIdentity owner, RenleBex.Core.Transport.VerifiedRealityTransportProfile profile, CancellationToken token) =>
        throw new InvalidOperationException("REALITY must not start");
    public Task<TunnelObservation> ObserveAsync(CancellationToken token) => Task.FromResult(TunnelObservation.Clean(DateTimeOffset.UtcNow));
    public Task<TunnelOperationResult> ReconcileToCleanAsync(CancellationToken token) => Task.FromResult(TunnelOperationResult.Clean(DateTimeOffset.UtcNow));
}
