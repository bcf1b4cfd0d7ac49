/*
 * Exposes the VPN repository's current home state as display strings and flags, and forwards user
 * commands back to the repository. Every property reads repository.Current when it is called, so
 * nothing is cached. A repository StateChanged event only raises a notification for all
 * properties, and it can be routed through an optional dispatch action. A lock shared by the
 * notifier and Dispose stops any notification from being raised after disposal has unsubscribed
 * the handler.
 */
using System.ComponentModel;
using RenleBex.Core;

namespace RenleBex.App.ViewModels;

public sealed class HomeViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IVpnRepository repository;
    private readonly object lifetimeLock = new();
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance it attached.
    /// </summary>
    private readonly EventHandler<HomeState> stateChangedHandler;
    /// <summary>
    /// When null, notifications are raised synchronously on whichever thread fires StateChanged.
    /// Otherwise this callback decides where they run.
    /// </summary>
    private readonly Action<Action>? dispatch;
    private bool disposed;

    public HomeState State => repository.Current;

    public string StatusLabel => ConnectionStatePresentation.Present(State.ConnectionState).Label;

    public string PrimaryActionLabel => ConnectionStatePresentation.Present(State.ConnectionState).ActionLabel;

    public string ServerName => State.SelectedServer?.DisplayName ?? "No server selected";

    public string Latency => State.Metrics.LatencyMs is { } latency ? $"{latency} ms" : "—";

    public string RouteQuality => State.Metrics.RouteQualityPercent is { } quality ? $"{quality}%" : "—";

    /// <summary>
    /// Hours do not wrap at 24, so a session of 26 h 5 min 9 s shows as "26:05:09".
    /// </summary>
    public string SessionTime => $@"{(int)State.Metrics.SessionTime.TotalHours:00}:{State.Metrics.SessionTime:mm\:ss}";

    public string Downloaded => FormatBytes(State.Metrics.DownloadedBytes);

    public string Uploaded => FormatBytes(State.Metrics.UploadedBytes);

    public bool SmartRouteEnabled => State.SmartRouteEnabled;

    public bool GamingAccelerationEnabled => State.GamingAccelerationEnabled;

    public string GamingSelectionStatus => State.GamingSelectionStatus ?? "Disabled";

    /// <summary>
    /// Loss is held in basis points, so a value of 125 displays as "1.25% loss".
    /// </summary>
    public string? GamingLoss => State.GamingLossBasisPoints is { } loss ? $"{loss / 100.0:0.00}% loss" : "— loss";

    public string? GamingP95 => State.GamingP95LatencyMs is { } latency ? $"{latency} ms p95" : "— p95";

    public string? GamingJitter => State.GamingJitterMs is { } jitter ? $"{jitter} ms jitter" : "— jitter";

    public bool IsBusy => ConnectionStatePresentation.Present(State.ConnectionState).IsBusy;

    public bool HasConnectionError => State.ConnectionState == ConnectionState.Error;

    public string ConnectionErrorMessage => State.ErrorMessage ?? "The connection failed. Try again.";

    public AccessRequirementPresentation? AccessRequirementPresentation =>
        State.AccessRequirement.Present();

    public IReadOnlyList<VpnServer> Servers => State.Servers ?? Array.Empty<VpnServer>();

    public string? SelectedServerId => State.SelectedServerId;

    /// <summary>
    /// Choosing a server needs a loaded catalog, gaming acceleration turned off, and a connection
    /// that is idle or has failed.
    /// </summary>
    public bool CanSelectServer =>
        State.IsServerCatalogLoaded
        && !State.GamingAccelerationEnabled
        && State.ConnectionState is ConnectionState.Disconnected or ConnectionState.Error;

    public string? ServerCatalogError => State.ServerCatalogError;

    public HomeViewModel(IVpnRepository repository, Action<Action>? dispatch = null)
    {
        this.repository = repository;
        this.dispatch = dispatch;
        stateChangedHandler = (_, _) =>
        {
            DispatchStateChanged();
        };
        repository.StateChanged += stateChangedHandler;
    }

    public async Task PerformPrimaryActionAsync()
    {
        var action = ConnectionStatePresentation.Present(State.ConnectionState).Action;
        // While an access requirement is pending, Connect and Retry do nothing. Cancel and
        // Disconnect still run.
        if (State.AccessRequirement != AccessRequirement.None
            && action is ConnectionAction.Connect or ConnectionAction.Retry)
            return;
        // Any other action value falls through without a repository call.
        switch (action)
        {
            case ConnectionAction.Connect:
                await repository.ConnectAsync();
                break;
            case ConnectionAction.Cancel:
                await repository.CancelAsync();
                break;
            case ConnectionAction.Disconnect:
                await repository.DisconnectAsync();
                break;
            case ConnectionAction.Retry:
                await repository.RetryAsync();
                break;
        }
    }

    public void SetSmartRoute(bool enabled) => repository.SetSmartRoute(enabled);

    public void SetGamingAcceleration(bool enabled) => repository.SetGamingAcceleration(enabled);

    public async Task LoadServerCatalogAsync()
    {
        // Exceptions are discarded, so callers never see a failed catalog load from this method.
        try { await repository.LoadServerCatalogAsync(); }
        catch { }
    }

    public void SelectServer(string? serverId) => repository.SelectServer(serverId);

    /// <summary>
    /// Uses decimal units, so 1,500,000 bytes shows as "1.5 MB" and 999 bytes as "999 B".
    /// </summary>
    private static string FormatBytes(long value) =>
        value switch
        {
            >= 1_000_000_000 => $"{value / 1_000_000_000.0:0.00} GB",
            >= 1_000_000 => $"{value / 1_000_000.0:0.0} MB",
            >= 1_000 => $"{value / 1_000.0:0.0} KB",
            _ => $"{value} B",
        };

    private void DispatchStateChanged()
    {
        if (dispatch is null)
        {
            RaiseAllIfActive();
            return;
        }
        dispatch(RaiseAllIfActive);
    }

    private void RaiseAllIfActive()
    {
        lock (lifetimeLock)
        {
            // A dispatched callback can run after Dispose. Checking the flag under the lock drops
            // it.
            if (disposed)
                return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        lock (lifetimeLock)
        {
            // Repeated Dispose calls return early, so the handler is removed only once.
            if (disposed)
                return;
            disposed = true;
            repository.StateChanged -= stateChangedHandler;
        }
    }
}
