/*
 * Runs the repository through failure paths with a scripted privileged service and checks the
 * resulting HomeState. Each test starts the backend with StartAsync and usually signs in first. It
 * then builds a repository over a new FakePrivilegedService, loads the catalog and connects.
 * Finally it asserts the state, the error message, the last privileged call recorded and what the
 * backend saw. Membership in the CredentialStore collection keeps these tests from running
 * alongside others that change the same environment variables and files.
 */
using System.Net;
using System.Net.Sockets;
using RenleBex.Core;
using RenleBex.Privileged.Protocol;
using RenleBex.WinAdapters;
using static RenleBex.Tests.WinAdapters.WinAdaptersBackend;

namespace RenleBex.Tests.WinAdapters;

// The failure paths of connect, disconnect and gaming selection: state, message, cleanup.
[Collection("CredentialStore")]
public sealed class WinAdaptersFailureTests
{
    /// <summary>
    /// Expected when the Reconcile after an unconfirmed disconnect reports CleanupFailed. The test
    /// also expects it to survive a later connect attempt.
    /// </summary>
    private const string CleanupFailed = "RenleBex could not prove that the VPN service stopped. Network state remains blocked until cleanup succeeds.";
    /// <summary>
    /// Expected in every gaming case below where the installed trust, the reflector hosts or the
    /// plan revision cannot be accepted.
    /// </summary>
    private const string Unexpected = "RenleBex blocked the connection after an unexpected local security or runtime failure.";

    [Fact]
    public async Task ServiceRefusalsEndInErrorWithASupportCodeAndUnprovenCleanupBlocksReconnect()
    {
        await using var env = await StartAsync();
        using var client = await env.SignInAsync();
        // Each tuple sets one way for the service to refuse and gives the support code expected at
        // the end of the message. InstallFailed comes from a failed Connect reply. The second case
        // comes from a Status reply that stays Connecting with no error code.
        foreach (var (arrange, code) in new (Action<FakePrivilegedService>, string)[]
        {
            (service => service.ConnectError = PrivilegedErrorCode.InstallFailed, "InstallFailed"),
            (service => service.StatusReply = PrivilegedStatus.Connecting, "Status-Connecting-None"),
        })
        {
            // A fresh service and repository per case, so Calls[^1] reflects only that case.
            var service = new FakePrivilegedService();
            arrange(service);
            await using var repository = Repository(service);
            await repository.LoadServerCatalogAsync();
            await repository.ConnectAsync();
            Assert.Equal(ConnectionState.Error, repository.Current.ConnectionState);
            Assert.EndsWith($"Support code: {code}.", repository.Current.ErrorMessage);
            // Whichever way the connect fails, the repository's last call is Disconnect, so a
            // failed connect always ends by stopping the service.
            Assert.Equal(PrivilegedOperation.Disconnect, service.Calls[^1]);
        }

        // Disconnect unconfirmed: a Clean reconcile proves cleanup, a failed one blocks.
        var cleanup = new FakePrivilegedService { DisconnectReply = PrivilegedStatus.Error };
        // Connect succeeds, but DisconnectReply Error forces a Reconcile, whose default Clean
        // reply lets the state settle at Disconnected.
        await using var blocked = Repository(cleanup);
        await blocked.LoadServerCatalogAsync();
        await blocked.ConnectAsync();
        await blocked.DisconnectAsync();
        Assert.Equal((ConnectionState.Disconnected, PrivilegedOperation.Reconcile), (blocked.Current.ConnectionState, cleanup.Calls[^1]));

        await blocked.ConnectAsync();
        // This time Reconcile reports CleanupFailed after the unconfirmed disconnect.
        cleanup.ReconcileReply = PrivilegedStatus.CleanupFailed;
        await blocked.DisconnectAsync();
        Assert.Equal((ConnectionState.Error, CleanupFailed), (blocked.Current.ConnectionState, blocked.Current.ErrorMessage));
        // Snapshot of the call count: the reconnect below must not reach the service while cleanup
        // is unproven.
        int calls = cleanup.Calls.Count;
        await blocked.ConnectAsync();
        Assert.Equal(CleanupFailed, blocked.Current.ErrorMessage);
        Assert.Equal(calls, cleanup.Calls.Count);
    }

    [Fact]
    public async Task CancelWhileConnectingStopsTheServiceAndReturnsToDisconnected()
    {
        await using var env = await StartAsync();
        using var client = await env.SignInAsync();
        // HoldConnect makes the service record the payload and then wait on the token, so the
        // connect stays pending until it is cancelled.
        var service = new FakePrivilegedService { HoldConnect = true };
        await using var repository = Repository(service);
        await repository.LoadServerCatalogAsync();

        Task connecting = repository.ConnectAsync();
        // Connected is set on entry to the service's ConnectAsync, so this waits until the call
        // has actually reached the service.
        await WaitUntilAsync(() => service.Connected is not null);
        Assert.Equal(ConnectionState.Connecting, repository.Current.ConnectionState);
        await repository.CancelAsync();
        // The pending connect completes normally once cancelled, rather than leaving an error
        // state.
        await connecting;
        Assert.Equal((ConnectionState.Disconnected, null), (repository.Current.ConnectionState, repository.Current.ErrorMessage));
        Assert.Equal(PrivilegedOperation.Disconnect, service.Calls[^1]);
        Assert.Contains(env.Backend.TransportDiagnostics, diagnostic =>
            diagnostic.Event.GetProperty("outcome").GetString() == "cancelled");
    }

    [Fact]
    public async Task AnExpiredSessionAsksForSignInAndAConnectWithoutOneIsRefused()
    {
        await using var env = await StartAsync();
        using var client = await env.SignInAsync();
        var service = new FakePrivilegedService();
        await using var repository = Repository(service);
        await repository.LoadServerCatalogAsync();

        // Only the server forgets the session; the local store still holds its cookie.
        await env.ExpireSessionAsync();
        await repository.ConnectAsync();
        HomeState state = repository.Current;
        Assert.Equal(
            (ConnectionState.Error, AccessRequirement.AuthenticationRequired, "Your session expired. Sign in again to reconnect."),
            (state.ConnectionState, state.AccessRequirement, state.ErrorMessage));
        // The refused connect also clears local authentication.
        Assert.False(new SecureCredentialStore().IsAuthenticated);

        // With no session left, the connect is refused before any payload reaches the service.
        await repository.ConnectAsync();
        Assert.Equal("Sign in before starting a secure connection.", repository.Current.ErrorMessage);
        Assert.Null(service.Connected);
    }

    [Fact]
    public async Task AnErrorWhoseDetailIsNotTextIsStillAnApiExceptionWithItsStatus()
    {
        await using var env = await StartAsync();
        // Port 0 picks a free loopback port, which is released at once so HttpListener can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Answers exactly one request with 422 and a detail that is an array of objects rather
        // than a string.
        Task answering = Task.Run(async () =>
        {
            HttpListenerContext context = await server.GetContextAsync();
            context.Response.StatusCode = 422;
            await context.Response.OutputStream.WriteAsync("{\"detail\":[{\"loc\":[\"body\",\"email\"],\"msg\":\"field required\"}]}"u8.ToArray());
            context.Response.Close();
        });

        // This client targets the listener directly, not the backend started above.
        using var client = new RenleBexApiClient(new SecureCredentialStore(), $"http://127.0.0.1:{port}");
        ApiException error = await Assert.ThrowsAsync<ApiException>(() => client.LoginAsync(Email, Password));
        Assert.Equal(422, error.StatusCode);
        // Awaiting the responder surfaces any failure it hit.
        await answering;
    }

    [Fact]
    public async Task GamingFailsClosedWithoutInstalledTrustKnownNodesOrAFreshPlanRevision()
    {
        await using var env = await StartAsync();
        using var client = await env.SignInAsync();
        // No trust file has been written yet, so enabling gaming throws at once.
        await using (var untrusted = Repository(new FakePrivilegedService()))
        {
            Assert.Throws<InvalidOperationException>(() => untrusted.SetGamingAcceleration(true));
        }

        // Each action installs a trust that must be rejected: a foreign signing key, reflector
        // hosts with ".invalid" appended, or a valid trust with the stored plan revision floor at
        // int.MaxValue.
        foreach (Action install in new Action[]
        {
            () => env.WriteTrust(signingKey: ForeignSigningKey()),
            () => env.WriteTrust(hostSuffix: ".invalid"),
            () =>
            {
                env.WriteTrust();
                new SecureCredentialStore().Update(values => values.ProbePlanRevisionFloor = int.MaxValue);
            },
        })
        {
            install();
            var service = new FakePrivilegedService();
            await using var repository = Repository(service);
            await repository.LoadServerCatalogAsync();
            // With a trust file present enabling succeeds, so the rejection has to surface at
            // connect.
            repository.SetGamingAcceleration(true);
            await repository.ConnectAsync();
            Assert.Equal((ConnectionState.Error, Unexpected), (repository.Current.ConnectionState, repository.Current.ErrorMessage));
            // Neither connect path reached the service, and no gaming session was opened on the
            // backend.
            Assert.Equal((null, null), (service.Connected, service.ProfileConnected));
            Assert.Empty(env.Backend.GamingSessions);
        }
    }
}
