/*
 * Runs the main user jobs end to end through NativeAmneziaWgVpnRepository. The jobs are connect
 * with live metrics, disconnect and retry; device enrollment and revocation; and measured gaming
 * route selection. The repository runs over a real ServiceTunnelClient and FakePrivilegedService,
 * with the backend from StartAsync. Each test signs in and builds a repository. It then checks
 * what the UI state shows, what payload reached the service, what a new SecureCredentialStore
 * reads back and what the backend recorded.
 */
using System.Text.Json;
using RenleBex.Backend;
using RenleBex.Core;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Operations;
using RenleBex.TunnelService.Transport;
using RenleBex.WinAdapters;
using static RenleBex.Tests.WinAdapters.WinAdaptersBackend;

namespace RenleBex.Tests.WinAdapters;

// One test per job, against the backend stand-in, through the app's own graph.
[Collection("CredentialStore")]
public sealed class WinAdaptersJobTests
{
    [Fact]
    public async Task ConnectProvisionsThroughTheServiceThenMetricsDisconnectAndRetry()
    {
        await using var env = await StartAsync();
        using var client = await env.SignInAsync();
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(env.StoreFile));
        var service = new FakePrivilegedService();
        await using var repository = Repository(service);
        await repository.LoadServerCatalogAsync();
        repository.SelectServer("frankfurt");

        await repository.ConnectAsync();
        HomeState connected = repository.Current;
        Assert.Equal(ConnectionState.Connected, connected.ConnectionState);
        Assert.Null(connected.ErrorMessage);
        Assert.Equal("frankfurt", connected.SelectedServer!.Id);
        Assert.NotNull(connected.Metrics.LatencyMs);
        // Without gaming, the plain Connect path is used and the profile path stays untouched.
        Assert.Null(service.ProfileConnected);
        var payload = service.Connected!;
        // The payload must carry the loopback endpoint and an address in 10.8.0.x. It must also
        // route all IPv4 and IPv6 traffic and hold the private key kept in the store.
        Assert.Equal("127.0.0.1", payload.EndpointHost);
        Assert.StartsWith("10.8.0.", payload.AssignedIpv4);
        Assert.Equal(["0.0.0.0/0", "::/0"], payload.AllowedIps.ToArray());
        Assert.Equal(new SecureCredentialStore().DevicePrivateKeyBase64, payload.PrivateKeyBase64);

        // Live metrics: the session clock runs and "Uploaded" is bytes, not the clock.
        await WaitUntilAsync(() => repository.Current.Metrics.SessionTime > TimeSpan.Zero);
        // UploadedBytes stays 0 while SessionTime is already positive, which shows the two values
        // are not mixed up.
        Assert.Equal(0, repository.Current.Metrics.UploadedBytes);

        // A Home/Settings visit reloads the catalog without dropping the tunnel.
        await repository.LoadServerCatalogAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);
        Assert.Equal("frankfurt", repository.Current.SelectedServerId);
        // The backend must have a diagnostic recording a successful connect to frankfurt.
        Assert.Contains(env.Backend.TransportDiagnostics, diagnostic =>
            diagnostic.Event.GetProperty("stage").GetString() == "connected" &&
            diagnostic.Event.GetProperty("outcome").GetString() == "succeeded" &&
            diagnostic.Event.GetProperty("server_id").GetString() == "frankfurt");

        await repository.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);
        // The selected server survives a disconnect, so RetryAsync reconnects to the same one.
        Assert.Equal("frankfurt", repository.Current.SelectedServerId);
        Assert.Equal(PrivilegedOperation.Disconnect, service.Calls[^1]);

        await repository.RetryAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);
        // Reconnecting reuses the device registered on the first connect instead of enrolling
        // another.
        Assert.Single(await client.GetDevicesAsync());
    }

    [Fact]
    public async Task DevicesAreListedAndRevokingThisDeviceEnrollsANewOneOnConnect()
    {
        await using var env = await StartAsync();
        using var client = await env.SignInAsync();
        // LoadServerCatalogAsync is deliberately not called here.
        await using var repository = Repository(new FakePrivilegedService());
        // Connect fetches the catalog itself, before any Home visit loaded it.
        await repository.ConnectAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);
        await repository.DisconnectAsync();

        var store = new SecureCredentialStore();
        // The first connect enrolled a device and stored its ID.
        long firstId = store.DeviceId!.Value;
        DeviceSummary device = Assert.Single(await client.GetDevicesAsync());
        // The device is listed with the stored ID, the "windows" platform and no revocation time.
        Assert.Equal((firstId, "windows", null), (device.Id, device.Platform, device.RevokedAt));
        Assert.NotNull(device.AssignedVpnIp);
        // Registering a known key again falls back to its existing record.
        Assert.Equal(firstId, await client.EnsureDeviceRegisteredAsync("pc", "windows", store.DevicePublicKeyBase64!));

        // Devices page: revoke this device, forget its identity.
        await client.RevokeDeviceAsync(firstId);
        // With the stored identity cleared, the next connect has to generate and enroll a new key.
        store.ClearDeviceIdentity();
        Assert.Equal((null, null), (store.DeviceId, store.DevicePublicKeyBase64));
        // The list still has one record, now revoked.
        Assert.NotNull(Assert.Single(await client.GetDevicesAsync()).RevokedAt);

        await repository.ConnectAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);
        // A second record was enrolled, with a different ID from the first.
        long secondId = new SecureCredentialStore().DeviceId!.Value;
        Assert.NotEqual(firstId, secondId);

        // Revoked elsewhere, identity still stored: provision's 409 re-enrolls once.
        await repository.DisconnectAsync();
        // Revokes the current device on the server while the store still holds its identity.
        await client.RevokeDeviceAsync(secondId);
        await repository.ConnectAsync();
        Assert.Equal(ConnectionState.Connected, repository.Current.ConnectionState);
        // The three records are the two revoked devices plus the one enrolled after the 409.
        Assert.Equal(3, (await client.GetDevicesAsync()).Count);
    }

    [Fact]
    public async Task GamingMeasuresTheReflectorsLocksTheWinnerAndTerminatesOnDisconnect()
    {
        // Helsinki ranks first and amsterdam third, but both reflectors add 60 ms while frankfurt
        // adds none. Locking frankfurt therefore shows that measured latency overrides automatic
        // rank.
        await using var env = await StartAsync(
            new BackendServer("helsinki", "Helsinki", "FI", "Helsinki", AutomaticRank: 1, ReflectorDelayMs: 60),
            new BackendServer("frankfurt", "Frankfurt", "DE", "Frankfurt", AutomaticRank: 2),
            new BackendServer("amsterdam", "Amsterdam", "NL", "Amsterdam", AutomaticRank: 3, ReflectorDelayMs: 60));
        // Installs a trust signed by the backend's own key and listing its real reflectors.
        env.WriteTrust();
        using var client = await env.SignInAsync();
        var service = new FakePrivilegedService();
        await using var repository = Repository(service);
        await repository.LoadServerCatalogAsync();
        repository.SetGamingAcceleration(true);

        await repository.ConnectAsync();
        Assert.Equal("frankfurt", repository.Current.SelectedServerId);
        Assert.Equal("Measured route locked: frankfurt", repository.Current.GamingSelectionStatus);
        BackendGamingSession session = Assert.Single(env.Backend.GamingSessions);
        Assert.Equal(("frankfurt", false), (session.ServerId, session.Terminated));
        // After the lock, the store's plan revision floor equals the session's probe plan
        // revision.
        Assert.Equal(session.ProbePlanRevision, new SecureCredentialStore().ProbePlanRevisionFloor);
        Assert.Equal((ConnectionState.Connected, "frankfurt"), (repository.Current.ConnectionState, repository.Current.SelectedServer!.Id));

        // The service gets the signed profile, not raw parameters, and its verifier binds it to the winner and this device.
        Assert.Null(service.Connected);
        // Builds a verifier from the trust file the backend wrote: its signer SPKI and minimum
        // revision, with the other capability strings left empty.
        using var trust = JsonDocument.Parse(File.ReadAllText(env.TransportProfileTrustFile));
        var capability = new RealityNativeCapability(true, "", "", "", "",
            trust.RootElement.GetProperty("signerSpki").GetBytesFromBase64(), trust.RootElement.GetProperty("minimumRevision").GetInt64());
        var verifier = new RealityPrivilegedAuthorizationVerifier(capability, new SystemClock(),
            new FileRealityDeviceBindingAuthority(Path.Combine(Path.GetDirectoryName(env.StoreFile)!, "device-binding.json")));
        // The client context is arbitrary; the test checks only the server and device the profile
        // is bound to.
        var verified = await verifier.VerifyAsync(service.ProfileConnected!, new AuthenticatedClientContext("S-1-5-21-1", 1, 4242, DateTimeOffset.UtcNow), default);
        Assert.Equal(("frankfurt", new SecureCredentialStore().DeviceId), (verified.ServerId, (long?)verified.DeviceId));

        await repository.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);
        // Disconnect terminates the backend gaming session and clears the stored session ID.
        Assert.True(Assert.Single(env.Backend.GamingSessions).Terminated);
        Assert.Null(new SecureCredentialStore().GamingSessionId);
    }
}
