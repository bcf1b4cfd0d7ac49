/*
 * Tests how the tunnel service maps coordinator results to protocol responses, persists runtime
 * state, and handles failed installs, unproven cleanup, retried requests, rejected clients and
 * broken sessions. The first test calls CoordinatorCommandHandler.Map directly and round-trips
 * each result through ProtocolCodec. The remaining tests work through a TshHost, which starts the
 * service against a simulated machine and client, sends payloads, and exposes the machine's
 * install count and the persisted state for assertions. Each TshHost is disposed at the end of its
 * test through await using.
 */
using System.Text;
using System.Text.Json.Nodes;
using RenleBex.Privileged.Protocol;
using RenleBex.Tests.WinAdapters;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;

namespace RenleBex.Tests.TunnelService;

public sealed class TunnelServiceRuleTests
{
    /// <summary>
    /// Each row feeds one coordinator outcome into the mapper. A failed result's free-form code
    /// decides the error code, for example EngineUntrusted maps to InstallFailed, CleanupRequired
    /// and IntakeStopped map to Busy, and DirectRealityForbidden maps to Unauthorized.
    /// </summary>
    [Theory]
    [InlineData(PrivilegedOperation.Connect, true, "Running", null, PrivilegedStatus.Connected, PrivilegedErrorCode.None)]
    [InlineData(PrivilegedOperation.ConnectTransportProfile, true, "Running", null, PrivilegedStatus.Connected, PrivilegedErrorCode.None)]
    [InlineData(PrivilegedOperation.Connect, false, "Clean", "HandshakeFailed", PrivilegedStatus.Error, PrivilegedErrorCode.HandshakeFailed)]
    [InlineData(PrivilegedOperation.Connect, false, "Clean", "EngineUntrusted", PrivilegedStatus.Error, PrivilegedErrorCode.InstallFailed)]
    [InlineData(PrivilegedOperation.Connect, false, "Running", "CleanupRequired", PrivilegedStatus.Error, PrivilegedErrorCode.Busy)]
    [InlineData(PrivilegedOperation.Connect, false, "InvalidRequest", "RequestIdConflict", PrivilegedStatus.Error, PrivilegedErrorCode.InvalidRequest)]
    [InlineData(PrivilegedOperation.Connect, false, "CleanupFailed", "StateWriteFailed", PrivilegedStatus.CleanupFailed, PrivilegedErrorCode.CleanupFailed)]
    [InlineData(PrivilegedOperation.Status, true, "CleanupFailed", null, PrivilegedStatus.CleanupFailed, PrivilegedErrorCode.CleanupFailed)]
    [InlineData(PrivilegedOperation.Status, true, "Installing", null, PrivilegedStatus.Installing, PrivilegedErrorCode.None)]
    [InlineData(PrivilegedOperation.Status, false, "NotStarted", "NotStarted", PrivilegedStatus.NotReady, PrivilegedErrorCode.NotReady)]
    [InlineData(PrivilegedOperation.Disconnect, false, "Clean", "IntakeStopped", PrivilegedStatus.Error, PrivilegedErrorCode.Busy)]
    [InlineData(PrivilegedOperation.Reconcile, false, "Cleaning", "Canceled", PrivilegedStatus.Error, PrivilegedErrorCode.InternalFailure)]
    [InlineData(PrivilegedOperation.ConnectReality, false, "Forbidden", "DirectRealityForbidden", PrivilegedStatus.Error, PrivilegedErrorCode.Unauthorized)]
    public void Coordinator_results_map_to_responses_the_codec_accepts(
        PrivilegedOperation operation, bool success, string status, string? code, PrivilegedStatus expectedStatus, PrivilegedErrorCode expectedCode)
    {
        // Every row uses a StatusPayload, so only the operation and the coordinator result vary
        // between rows.
        var request = new PrivilegedRequest(ProtocolCodec.Version, Guid.NewGuid(), operation, new StatusPayload());
        // Every failing row supplies a code, so the null-forgiving operator only applies where a
        // code is present.
        var result = success ? CoordinatorResult.Ok(status) : CoordinatorResult.Failed(status, code!);

        var response = CoordinatorCommandHandler.Map(request, result);

        // Success is expected exactly when the error code is None. For example, the row Status,
        // true, "CleanupFailed" comes from an Ok result, yet it must produce
        // CleanupFailed/CleanupFailed with Success false.
        Assert.Equal((expectedStatus, expectedCode, expectedCode == PrivilegedErrorCode.None), (response.Status, response.ErrorCode, response.Success));
        // Record equality after serializing and deserializing proves that every mapped response is
        // one the codec writes and reads back unchanged.
        Assert.Equal(response, ProtocolCodec.DeserializeResponse(ProtocolCodec.SerializeResponse(response)));
    }

    [Fact]
    public async Task Runtime_state_survives_a_restart_and_an_untrusted_file_fails_closed()
    {
        // A unique temp directory keeps runs apart, and the finally block removes it.
        var directory = Path.Combine(Path.GetTempPath(), "tsh-" + Guid.NewGuid().ToString("N"));
        var clock = new TshClock();
        var paths = new ProgramDataRuntimeStatePathPolicy(directory);
        var store = new RuntimeStateStore(paths, clock);
        try
        {
            // With no state file yet, loading yields a Clean state rather than a failure.
            Assert.Equal(RuntimePhase.Clean, (await store.LoadAsync(CancellationToken.None)).Phase);
            var owner = new OwnerProcessIdentity("S-1-5-21-9", 1, 77, clock.UtcNow);
            var running = new RuntimeState(1, RuntimePhase.Running, Guid.NewGuid(), 3, owner,
                new TunnelArtifacts("AmneziaWGTunnel$RenleBex", "RenleBex", 9), new TunnelObservation(true, true, true, true, clock.UtcNow), 1, null, clock.UtcNow);
            await store.SaveAsync(running, CancellationToken.None);
            // A second store on the same paths stands in for a service restart, so the state must
            // come back equal from disk alone.
            Assert.Equal(running, await new RuntimeStateStore(paths, clock).LoadAsync(CancellationToken.None));
            // The phase is written to the file as its name, not as a number.
            Assert.Contains("\"Running\"", File.ReadAllText(paths.StateFilePath));
            // Once group and other read are added to the file mode, the next load reports
            // CleanupFailed with StateFileUntrusted instead of the saved state.
            File.SetUnixFileMode(paths.StateFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            Assert.Equal((RuntimePhase.CleanupFailed, "StateFileUntrusted"), Failure(await store.LoadAsync(CancellationToken.None)));
            // Saving again gives the following checks a freshly written file, so each of them
            // fails for its own reason only.
            await store.SaveAsync(running, CancellationToken.None);

            var document = JsonNode.Parse(File.ReadAllText(paths.StateFilePath))!;
            // Changing only the stored phase by hand, with the rest of the file left as written,
            // is reported as StateFileTampered rather than being loaded as Clean.
            document["state"]!["phase"] = "Clean";
            File.WriteAllText(paths.StateFilePath, document.ToJsonString());
            Assert.Equal((RuntimePhase.CleanupFailed, "StateFileTampered"), Failure(await store.LoadAsync(CancellationToken.None)));

            // The store writes a state with Version 2 but refuses to load it, reporting
            // StateFileVersion.
            await store.SaveAsync(running with { Version = 2 }, CancellationToken.None);
            Assert.Equal((RuntimePhase.CleanupFailed, "StateFileVersion"), Failure(await store.LoadAsync(CancellationToken.None)));

            // Truncated JSON that cannot be parsed is reported as StateFileInvalid.
            File.WriteAllText(paths.StateFilePath, "{\"state\":");
            Assert.Equal((RuntimePhase.CleanupFailed, "StateFileInvalid"), Failure(await store.LoadAsync(CancellationToken.None)));
        }
        finally
        {
            Directory.Delete(directory, true);
        }

        // Projects a loaded state to the phase and failure code that each failing load is compared
        // with.
        static (RuntimePhase, string?) Failure(RuntimeState state) => (state.Phase, state.FailureCode);
    }

    [Fact]
    public async Task Failed_installs_answer_their_error_and_leave_the_machine_clean()
    {
        // The first host lives in its own block, so it is disposed before the second host is
        // created.
        await using (var host = new TshHost(arrange: h => h.Machine.HandshakeWorks = false))
        {
            await host.StartAsync();
            var response = await host.SendAsync(TshHost.Connect());
            Assert.Equal((false, PrivilegedStatus.Error, PrivilegedErrorCode.HandshakeFailed), (response!.Success, response.Status, response.ErrorCode));
            // A handshake failure must answer with its error and also undo the install on the
            // machine and in the persisted state.
            Assert.True(host.Machine.IsClean);
            Assert.Equal(RuntimePhase.Clean, (await host.LoadStateAsync()).Phase);
        }

        // A host whose engine is not trusted refuses with InstallFailed before any install is
        // attempted, so Installs stays at zero.
        await using var untrusted = new TshHost(trustedEngine: false);
        await untrusted.StartAsync();
        var refused = await untrusted.SendAsync(TshHost.Connect());
        Assert.Equal((PrivilegedStatus.Error, PrivilegedErrorCode.InstallFailed), (refused!.Status, refused.ErrorCode));
        Assert.Equal(0, untrusted.Machine.Installs);
    }

    [Fact]
    public async Task Unproven_cleanup_persists_CleanupFailed_and_blocks_new_connects()
    {
        await using var host = new TshHost();
        await host.StartAsync();
        Assert.Equal(PrivilegedStatus.Connected, (await host.SendAsync(TshHost.Connect()))!.Status);
        // After a successful connect, the adapter is made unremovable so that the following
        // disconnect cannot prove its cleanup.
        host.Machine.AdapterStuck = true;

        var disconnect = await host.SendAsync(new DisconnectPayload());

        Assert.Equal((PrivilegedStatus.CleanupFailed, PrivilegedErrorCode.CleanupFailed), (disconnect!.Status, disconnect.ErrorCode));
        // The CleanupFailed phase is persisted, not only reported in the response.
        Assert.Equal(RuntimePhase.CleanupFailed, (await host.LoadStateAsync()).Phase);
        var status = await host.SendAsync(new StatusPayload());
        // While in CleanupFailed, even a status request answers Success false.
        Assert.Equal((false, PrivilegedStatus.CleanupFailed), (status!.Success, status.Status));
        Assert.Equal(PrivilegedErrorCode.CleanupFailed, (await host.SendAsync(TshHost.Connect()))!.ErrorCode);
        // The refused connect did not reach the machine, so there is still only the one install
        // from the first connect.
        Assert.Equal(1, host.Machine.Installs);
        host.Machine.AdapterStuck = false;
    }

    [Fact]
    public async Task A_connect_retried_with_its_request_id_is_answered_once_and_a_changed_payload_is_refused()
    {
        await using var host = new TshHost();
        await host.StartAsync();
        var requestId = Guid.NewGuid();

        Assert.Equal(PrivilegedStatus.Connected, (await host.SendAsync(TshHost.Connect(), requestId))!.Status);
        // Repeating the same request id with an equal payload returns the first answer again
        // without a second install.
        Assert.Equal(PrivilegedStatus.Connected, (await host.SendAsync(TshHost.Connect(), requestId))!.Status);
        // The same request id sent with a different Connect payload is answered as InvalidRequest.
        var conflict = await host.SendAsync(TshHost.Connect("vpn.example"), requestId);

        Assert.Equal(PrivilegedErrorCode.InvalidRequest, conflict!.ErrorCode);
        Assert.Equal(1, host.Machine.Installs);
    }

    [Theory]
    [InlineData("elevated")]
    [InlineData("other-path")]
    [InlineData("tampered-image")]
    public async Task Unauthenticated_clients_get_no_answer_and_reach_nothing(string fault)
    {
        // Each case changes exactly one client property before the host starts, or changes the app
        // image afterwards.
        await using var host = new TshHost(arrange: h =>
        {
            if (fault == "elevated") h.Client.IsElevated = true;
            if (fault == "other-path") h.Client.CanonicalImagePath = Path.Combine(h.Directory, "Other.exe");
        });
        // The app image is modified after the host is built but before it starts, so the client's
        // image no longer matches the file on disk.
        if (fault == "tampered-image") File.AppendAllText(host.AppPath, "patched");
        await host.StartAsync();

        // A null response means the pipe session closed without any reply.
        Assert.Null(await host.SendAsync(TshHost.Connect()));

        Assert.Equal(0, host.Machine.Installs);
        // Besides seeing no install, the machine has no watched process recorded for a client that
        // was refused.
        Assert.Null(host.Machine.Watched);
    }

    [Fact]
    public async Task A_vanished_or_malformed_client_drops_only_its_own_session()
    {
        // The first client connection disappears before it gets an answer.
        await using var host = new TshHost(arrange: h => h.Client.VanishedClients = 1);
        await host.StartAsync();
        var valid = ProtocolCodec.SerializeRequest(new PrivilegedRequest(ProtocolCodec.Version, Guid.NewGuid(), PrivilegedOperation.Status, new StatusPayload()));
        // Adds an unknown "extra" property next to the status payload in otherwise valid request
        // bytes. This only works if the serialized request contains the exact text
        // "\"status\":{}".
        var malformed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(valid).Replace("\"status\":{}", "\"status\":{},\"extra\":1"));

        Assert.Null(await host.SendAsync(new StatusPayload()));
        Assert.Null(await host.Pipes.SendRawAsync(malformed));
        // Waits until the pipe layer has recorded the malformed session as MalformedClient before
        // checking that the service still works.
        await WinAdaptersBackend.WaitUntilAsync(() => host.Pipes.Fault == PipeSessionFault.MalformedClient);

        // A well-formed request after both broken sessions is answered normally, which shows that
        // the failures did not stop the service.
        Assert.Equal(PrivilegedStatus.Clean, (await host.SendAsync(new StatusPayload()))!.Status);
    }
}
