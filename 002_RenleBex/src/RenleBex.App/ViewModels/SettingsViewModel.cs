/*
 * Backs the settings page: it shows the account email and app version, mirrors the VPN
 * repository's server catalog and selection, and performs a confirmed sign-out. Sign-out asks the
 * server to log out, then clears the local session and disconnects the VPN. SignedOut is raised
 * only when both local steps succeed. Only the repository constructor subscribes to StateChanged,
 * which refreshes all properties, and Dispose removes that subscription.
 */
using System.ComponentModel;
using System.Reflection;
using RenleBex.Core;
using RenleBex.WinAdapters;

namespace RenleBex.App.ViewModels;

public sealed class SettingsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly SecureCredentialStore? credentials;
    private readonly RenleBexApiClient? api;
    private readonly Func<Task> logoutAsync;
    private readonly Action clearSession;
    private readonly Func<Task> disconnectAsync;
    private readonly Func<string?> accountEmail;
    private readonly IVpnRepository? vpnRepository;
    private readonly EventHandler<HomeState>? vpnStateChangedHandler;
    private bool isBusy;
    private string? errorMessage;

    public event EventHandler? SignedOut;
    public event PropertyChangedEventHandler? PropertyChanged;

    public SettingsViewModel(IVpnRepository vpnRepository, string? baseUrl = null)
    {
        this.vpnRepository = vpnRepository;
        credentials = new SecureCredentialStore();
        api = baseUrl is null
            ? new RenleBexApiClient(credentials)
            : new RenleBexApiClient(credentials, baseUrl);
        logoutAsync = () => api.LogoutAsync();
        clearSession = credentials.ClearSession;
        disconnectAsync = () => vpnRepository.DisconnectAsync();
        accountEmail = () => credentials.Email;
        vpnStateChangedHandler = (_, _) => RaiseAll();
        vpnRepository.StateChanged += vpnStateChangedHandler;
    }

    /// <summary>
    /// This constructor leaves the repository, client and handler null. The server-list members
    /// then return empty or null values, and server selection does nothing.
    /// </summary>
    public SettingsViewModel(
        Func<Task> logoutAsync,
        Action clearSession,
        Func<Task> disconnectAsync,
        Func<string?> accountEmail)
    {
        this.logoutAsync = logoutAsync;
        this.clearSession = clearSession;
        this.disconnectAsync = disconnectAsync;
        this.accountEmail = accountEmail;
    }

    public string AccountEmail => accountEmail() ?? "Signed in";
    /// <summary>
    /// The version is shown as major.minor.build. "dev" appears only when the assembly has no
    /// version.
    /// </summary>
    public string AppVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "dev";
    public bool IsBusy => isBusy;
    public bool CanSignOut => !isBusy;
    public string SignOutLabel => isBusy ? "Signing out…" : "Sign out";
    public string? ErrorMessage => errorMessage;

    public IReadOnlyList<VpnServer> Servers => vpnRepository?.Current.Servers ?? Array.Empty<VpnServer>();

    public string? SelectedServerId => vpnRepository?.Current.SelectedServerId;

    /// <summary>
    /// Unlike the home view, gaming acceleration does not block server selection here.
    /// </summary>
    public bool CanSelectServer => vpnRepository?.Current is { } current
        && current.IsServerCatalogLoaded
        && current.ConnectionState is ConnectionState.Disconnected or ConnectionState.Error;

    public string? ServerCatalogError => vpnRepository?.Current.ServerCatalogError;

    public async Task LoadServerCatalogAsync()
    {
        if (vpnRepository is null) return;
        try { await vpnRepository.LoadServerCatalogAsync(); }
        catch { }
    }

    public void SelectServer(string? serverId) => vpnRepository?.SelectServer(serverId);

    public async Task SignOutAsync(bool confirmed)
    {
        if (!confirmed || isBusy) return;
        isBusy = true;
        errorMessage = null;
        RaiseAll();
        try
        {
            // A failed server logout is ignored so local cleanup still runs.
            try { await logoutAsync(); } catch (Exception) { /* Local cleanup cannot revive the session. */ }
            // The session is cleared before the disconnect, so a disconnect failure still leaves
            // it cleared. A failure in either local step shows the cleanup error and skips
            // SignedOut.
            clearSession();
            await disconnectAsync();
            SignedOut?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            errorMessage = "Could not finish local sign-out cleanup. Try again.";
        }
        finally
        {
            isBusy = false;
            RaiseAll();
        }
    }

    private void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    public void Dispose()
    {
        // Unsubscribes only when the repository constructor attached the handler.
        if (vpnRepository is not null && vpnStateChangedHandler is not null)
            vpnRepository.StateChanged -= vpnStateChangedHandler;
        api?.Dispose();
    }
}
