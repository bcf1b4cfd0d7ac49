/*
 * Loads the signed-in user's devices into an observable list, hides revoked ones, and revokes a
 * chosen device once the caller confirms. Two flags, isLoading and isRevoking, stop a load and a
 * revoke from overlapping, and they drive the derived state properties. All of these properties
 * refresh together through one empty-name notification. While a revoke runs, every row's revoke
 * action is disabled. Revoking the device this app runs on also disconnects the VPN and clears the
 * stored device identity, and failures after the server call get a different message from failures
 * of the call itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using RenleBex.Core;
using RenleBex.WinAdapters;

namespace RenleBex.App.ViewModels;

/// <summary>Owns Devices feature state: loading, refresh, and confirmed revocation.</summary>
public sealed class DevicesViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly SecureCredentialStore credentials;
    private readonly RenleBexApiClient api;
    private readonly IVpnRepository vpnRepository;
    private readonly Func<Task<IReadOnlyList<DeviceSummary>>> getDevicesAsync;
    private readonly Func<long, Task> revokeDeviceAsync;
    private readonly Func<long?> currentDeviceId;
    private readonly Action clearCurrentDeviceIdentity;
    /// <summary>
    /// isLoading starts true so the view shows a loading state, not an empty list, before the first
    /// LoadAsync finishes.
    /// </summary>
    private bool isLoading = true, isRevoking;
    private string? errorMessage;

    public DevicesViewModel(IVpnRepository vpnRepository, string? baseUrl = null)
    {
        this.vpnRepository = vpnRepository;
        credentials = new SecureCredentialStore();
        // The client and credential store are created here, and the delegate fields below route
        // through them. Dispose releases this client.
        api = baseUrl is null ? new RenleBexApiClient(credentials) : new RenleBexApiClient(credentials, baseUrl);
        getDevicesAsync = () => api.GetDevicesAsync();
        revokeDeviceAsync = id => api.RevokeDeviceAsync(id);
        currentDeviceId = () => credentials.DeviceId;
        clearCurrentDeviceIdentity = credentials.ClearDeviceIdentity;
    }

    public ObservableCollection<DeviceRowViewModel> Devices { get; } = new();
    public bool IsLoading => isLoading;
    public bool IsBusy => isLoading || isRevoking;
    /// <summary>
    /// Once loading ends, these three flags exclude each other. An error wins; otherwise the list
    /// is either empty or has devices.
    /// </summary>
    public bool HasError => !isLoading && errorMessage is not null;
    public bool IsEmpty => !isLoading && errorMessage is null && Devices.Count == 0;
    public bool HasDevices => !isLoading && errorMessage is null && Devices.Count > 0;
    public bool CanRetry => !IsBusy && HasError;
    public string? ErrorMessage => errorMessage;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Builds the model around supplied delegates without creating a credential store or API
    /// client, so api stays null and Dispose does nothing. A missing identity-clearing action
    /// becomes a no-op.
    /// </summary>
    public DevicesViewModel(
        IVpnRepository vpnRepository,
        Func<Task<IReadOnlyList<DeviceSummary>>> getDevicesAsync,
        Func<long, Task> revokeDeviceAsync,
        Func<long?> currentDeviceId,
        Action? clearCurrentDeviceIdentity = null)
    {
        this.vpnRepository = vpnRepository;
        this.getDevicesAsync = getDevicesAsync;
        this.revokeDeviceAsync = revokeDeviceAsync;
        this.currentDeviceId = currentDeviceId;
        this.clearCurrentDeviceIdentity = clearCurrentDeviceIdentity ?? (static () => { });
    }

    public async Task LoadAsync()
    {
        // A load during a revoke is ignored so the list is not replaced under the pending removal.
        if (isRevoking) return;
        isLoading = true;
        errorMessage = null;
        RaiseAll();
        try
        {
            var devices = await getDevicesAsync();
            // Clearing happens only after the fetch succeeds, so the old rows stay in the
            // collection until new data arrives.
            Devices.Clear();
            foreach (var device in devices.Where(device => device.RevokedAt is null))
            {
                // currentDeviceId is read for each row. A null id matches no device, so no row is
                // marked as this device.
                Devices.Add(new DeviceRowViewModel(device, device.Id == currentDeviceId()));
            }
        }
        catch (Exception ex) when (ex is ApiException or TimeoutException or HttpRequestException or TaskCanceledException)
        {
            Devices.Clear();
            errorMessage = "Could not load your devices. Check your connection and try again.";
        }
        catch (Exception)
        {
            Devices.Clear();
            errorMessage = "Could not load your devices. Try again.";
        }
        finally
        {
            isLoading = false;
            RaiseAll();
        }
    }

    /// <summary>
    /// Does nothing while busy or when there is no error to retry.
    /// </summary>
    public Task RetryAsync() => CanRetry ? LoadAsync() : Task.CompletedTask;

    public async Task RevokeAsync(long deviceId, bool confirmed)
    {
        // Unconfirmed requests, requests during a load or revoke, unknown ids and rows that cannot
        // be revoked all return without effect.
        if (!confirmed || IsBusy) return;
        var device = Devices.FirstOrDefault(device => device.Id == deviceId);
        if (device is null || !device.CanRevoke) return;
        isRevoking = true;
        errorMessage = null;
        SetActionsEnabled(false);
        RaiseAll();
        // Records whether the server call succeeded so the catch blocks can tell a failed revoke
        // from a failed local cleanup.
        var serverRevoked = false;
        try
        {
            await revokeDeviceAsync(deviceId);
            serverRevoked = true;
            // The row is removed as soon as the server confirms, before any local cleanup.
            Devices.Remove(device);
            RaiseAll();
            if (deviceId == currentDeviceId())
            {
                await vpnRepository.DisconnectAsync();
                // If the VPN does not report Disconnected after the disconnect, the throw skips
                // clearing the identity and leads to the restart message.
                if (vpnRepository.Current.ConnectionState != ConnectionState.Disconnected)
                    throw new InvalidOperationException("Local VPN cleanup was not confirmed after device revocation.");
                clearCurrentDeviceIdentity();
            }
        }
        catch (Exception ex) when (ex is ApiException or TimeoutException or HttpRequestException or TaskCanceledException)
        {
            errorMessage = serverRevoked
                ? "Device revoked, but local VPN cleanup could not be confirmed. Restart RenleBex before reconnecting."
                : "Could not revoke this device. Check your connection and try again.";
        }
        catch (Exception)
        {
            errorMessage = serverRevoked
                ? "Device revoked, but local VPN cleanup could not be confirmed. Restart RenleBex before reconnecting."
                : "Could not revoke this device. Try again.";
        }
        finally
        {
            isRevoking = false;
            // Re-enables the remaining rows. A removed row is no longer in Devices and stays as it
            // was.
            SetActionsEnabled(true);
            RaiseAll();
        }
    }

    private void SetActionsEnabled(bool enabled)
    {
        foreach (var device in Devices) device.SetActionsEnabled(enabled);
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    public void Dispose() => api?.Dispose();
}
