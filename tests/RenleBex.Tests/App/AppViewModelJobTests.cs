using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using RenleBex.App.ViewModels;
using RenleBex.Core;
using RenleBex.DemoAdapters;
using RenleBex.Privileged.Protocol;
using RenleBex.Tests.WinAdapters;
using RenleBex.WinAdapters;
using static RenleBex.Tests.WinAdapters.WinAdaptersBackend;

namespace RenleBex.Tests.App;

// The app's view models as its pages build them, over the demo engine or the native
// engine and the backend stand-in (RENLEBEX_API_BASE_URL points the default client at it).
[Collection("CredentialStore")]
public sealed class AppViewModelJobTests
{
    [Fact]
    public async Task Home_over_the_demo_engine_connects_cancels_disconnects_and_keeps_smart_route()
    {
        using var repository = new InMemoryVpnRepository();
        int dispatched = 0, raised = 0;
        // The dispatcher counts each action and runs it inline; the later check that dispatched
        // equals raised shows that every PropertyChanged passes through it.
        var home = new HomeViewModel(repository, action => { dispatched++; action(); });
        home.PropertyChanged += (_, _) => raised++;
        Assert.Equal(("Disconnected", "Connect", "—", "0 B", false), (home.StatusLabel, home.PrimaryActionLabel, home.Latency, home.Downloaded, home.CanSelectServer));

        // Left unawaited so the view model stays in Connecting; while it is busy, the same primary
        // action means Cancel.
        var connecting = home.PerformPrimaryActionAsync();
        Assert.Equal(("Connecting", "Cancel", true), (home.StatusLabel, home.PrimaryActionLabel, home.IsBusy));
        // The second press cancels the pending connect, so awaiting the first call ends in
        // Disconnected rather than Connected.
        await home.PerformPrimaryActionAsync();
        await connecting;
        Assert.Equal("Disconnected", home.StatusLabel);

        // Smart route is switched on before connecting, and the assertion after disconnect shows
        // it stays on.
        home.SetSmartRoute(true);
        await home.PerformPrimaryActionAsync();
        Assert.Equal(("Connected", "Disconnect", "Demo gateway"), (home.StatusLabel, home.PrimaryActionLabel, home.ServerName));
        // These figures come from the demo engine's fixed connection data.
        Assert.Equal(("24 ms", "97%", "00:00:01", "0 B"), (home.Latency, home.RouteQuality, home.SessionTime, home.Uploaded));

        await home.PerformPrimaryActionAsync();
        Assert.Equal(("Disconnected", true, false), (home.StatusLabel, home.SmartRouteEnabled, home.HasConnectionError));
        Assert.True(raised > 0);
        Assert.Equal(dispatched, raised);

        // After Dispose, an outside change to the repository's smart route must not leave the
        // dispatched and raised counts out of step.
        home.Dispose();
        repository.SetSmartRoute(false);
        Assert.Equal(dispatched, raised);
    }

    [Fact]
    public async Task Sign_in_then_home_over_the_native_engine_picks_a_location_and_retries_a_failed_connect()
    {
        await using var env = await StartAsync();
        // InstallFailed makes the first real connect fail, which the test later clears to exercise
        // Retry.
        var service = new FakePrivilegedService { ConnectError = PrivilegedErrorCode.InstallFailed };
        await using var repository = Repository(service);
        using var home = new HomeViewModel(repository);
        // Without a signed-in account the home page shows a sign-in requirement, and the primary
        // action never reaches the service.
        Assert.Equal("Sign in required", home.AccessRequirementPresentation!.Title);
        await home.PerformPrimaryActionAsync();
        Assert.Null(service.Connected);

        // LoginPage over LoginViewModel: an empty field, a wrong password, then Enter.
        using var login = new LoginViewModel();
        bool authenticated = false;
        login.Authenticated += (_, _) => authenticated = true;
        // Submitting with empty fields via Enter shows no error.
        await login.SubmitFromEnterAsync();
        Assert.Equal((null, Visibility.Collapsed), (login.ErrorMessage, login.ErrorVisibility));
        // The email has surrounding spaces, yet the store later holds Email exactly, so the input
        // is trimmed before it is used.
        login.SetEmail($" {Email} ");
        login.SetPassword("wrong");
        // Typing a password alone does not bring up an error; only a failed submit does.
        Assert.Equal(Visibility.Collapsed, login.ErrorVisibility);
        await login.SubmitAsync();
        Assert.Equal(("Invalid email or password.", false), (login.ErrorMessage, authenticated));
        login.SetPassword(Password);
        await login.SubmitFromEnterAsync();
        Assert.True(authenticated && login.IsAuthenticated);
        // A new SecureCredentialStore sees the email, so sign-in persists the credential rather
        // than keeping it in the view model.
        Assert.Equal(Email, new SecureCredentialStore().Email);
        // The repository reads access state only when asked, so the requirement clears only after
        // this refresh.
        repository.RefreshAccessState();
        Assert.Null(home.AccessRequirementPresentation);

        await home.LoadServerCatalogAsync();
        Assert.True(home.CanSelectServer);
        Assert.Equal(3, home.Servers.Count);
        home.SelectServer(null);
        Assert.Null(home.SelectedServerId);
        home.SelectServer("frankfurt");
        Assert.Equal("frankfurt", home.SelectedServerId);

        // The connect fails with InstallFailed: an error is shown, the action becomes Retry, and
        // server selection is open again.
        await home.PerformPrimaryActionAsync();
        Assert.Equal((true, "Retry", true), (home.HasConnectionError, home.PrimaryActionLabel, home.CanSelectServer));
        // Once the fault is cleared, Retry connects to the selected server, and the server list is
        // locked while connected.
        service.ConnectError = PrivilegedErrorCode.None;
        await home.PerformPrimaryActionAsync();
        Assert.Equal(("Connected", "Frankfurt, Frankfurt", false), (home.StatusLabel, home.ServerName, home.CanSelectServer));
        await home.PerformPrimaryActionAsync();
        Assert.Equal("Disconnected", home.StatusLabel);
    }

    [Fact]
    public async Task Devices_are_listed_retried_after_a_failure_and_revoked_only_when_confirmed()
    {
        await using var env = await StartAsync();
        // Two devices are registered under one signed-in client; thisId is stored as the current
        // device, so it is shown as "This device".
        using var client = await env.SignInAsync();
        long thisId = await client.EnsureDeviceRegisteredAsync("This PC", "windows", NewKey());
        long otherId = await client.EnsureDeviceRegisteredAsync("Laptop", "windows", NewKey());
        var store = new SecureCredentialStore { DeviceId = thisId };
        using var repository = new InMemoryVpnRepository();
        using var devices = new DevicesViewModel(repository);

        // With the session expired, loading fails and offers a retry with a message.
        await env.ExpireSessionAsync();
        await devices.LoadAsync();
        Assert.Equal((true, "Could not load your devices. Check your connection and try again."), (devices.CanRetry, devices.ErrorMessage));
        (await env.SignInAsync()).Dispose();
        await devices.RetryAsync();
        Assert.Equal(["Laptop", "This PC"], devices.Devices.Select(device => device.Name));
        Assert.Equal("Pending · This device", devices.Devices[1].StatusAndSubtitle);
        Assert.StartsWith("Pending · Enrolled ", devices.Devices[0].StatusAndSubtitle);

        // An unconfirmed revoke does nothing, and a revoke under an expired session leaves the
        // list unchanged, so both devices stay revocable.
        await devices.RevokeAsync(otherId, confirmed: false);
        await env.ExpireSessionAsync();
        await devices.RevokeAsync(otherId, confirmed: true);
        Assert.Equal("Could not revoke this device. Check your connection and try again.", devices.ErrorMessage);
        Assert.Equal(2, devices.Devices.Count(device => device.CanRevoke));
        (await env.SignInAsync()).Dispose();
        await devices.RevokeAsync(otherId, confirmed: true);
        Assert.Equal(thisId, Assert.Single(devices.Devices).Id);

        // Revoking the current device while connected empties the list, disconnects, clears the
        // stored DeviceId, and the backend then reports every device as revoked.
        await repository.ConnectAsync();
        await devices.RevokeAsync(thisId, confirmed: true);
        Assert.True(devices.IsEmpty);
        Assert.Equal(ConnectionState.Disconnected, repository.Current.ConnectionState);
        Assert.Null(store.DeviceId);
        Assert.All(await client.GetDevicesAsync(), device => Assert.NotNull(device.RevokedAt));
    }

    [Fact]
    public async Task Settings_shows_version_and_account_and_sign_out_clears_the_session_and_disconnects()
    {
        await using var env = await StartAsync();
        // Signing in here writes the credential that SettingsViewModel reads for AccountEmail.
        using (var login = new LoginViewModel())
        {
            login.SetEmail(Email);
            login.SetPassword(Password);
            await login.SubmitAsync();
        }
        using var repository = new InMemoryVpnRepository();
        await repository.ConnectAsync();
        using var settings = new SettingsViewModel(repository);
        int signedOut = 0;
        settings.SignedOut += (_, _) => signedOut++;
        Assert.Equal(Email, settings.AccountEmail);

        // Without confirmation, sign-out leaves the stored credential in place.
        await settings.SignOutAsync(confirmed: false);
        Assert.True(new SecureCredentialStore().IsAuthenticated);
        // A confirmed sign-out raises SignedOut once, clears the credential, disconnects the
        // repository and reports no error.
        await settings.SignOutAsync(confirmed: true);
        Assert.Equal((1, false, ConnectionState.Disconnected, null), (signedOut, new SecureCredentialStore().IsAuthenticated, repository.Current.ConnectionState, settings.ErrorMessage));

        // An engine that can no longer disconnect: sign-out reports it and stays on the page.
        repository.Dispose();
        // SignedOut is not raised again, the error is shown, and CanSignOut stays true so the user
        // can try again.
        await settings.SignOutAsync(confirmed: true);
        Assert.Equal((1, "Could not finish local sign-out cleanup. Try again.", true), (signedOut, settings.ErrorMessage, settings.CanSignOut));
    }

    /// <summary>
    /// Produces 32 random bytes in base64, used as each registered device's key string.
    /// </summary>
    private static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
