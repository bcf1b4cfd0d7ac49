/*
 * Shows the user's VPN devices and lets them revoke one after confirming in a dialog. Loading,
 * retrying and revoking are handed to the view model. The page listens for every view-model
 * property change and queues a refresh of the loading, error, empty and list panels on its UI
 * dispatcher. On navigating away it unsubscribes and disposes the view model.
 */
using System;
using System.Linq;
using RenleBex.App.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RenleBex.App.Views;

public sealed partial class DevicesPage : Page
{
    public DevicesViewModel ViewModel { get; }

    public DevicesPage()
    {
        ViewModel = new DevicesViewModel(((App)Application.Current).VpnRepository, null);
        InitializeComponent();
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private async void OnPageLoaded(object sender, RoutedEventArgs args)
    {
        await ViewModel.LoadAsync();
    }

    private async void OnRevokeClicked(object sender, RoutedEventArgs args)
    {
        // The Tag must hold a boxed long device id; any other sender or tag type ends the handler
        // without a dialog.
        if (sender is not FrameworkElement element || element.Tag is not long deviceId)
        {
            return;
        }

        var device = ViewModel.Devices.FirstOrDefault(item => item.Id == deviceId);
        // An id no longer in the current list is ignored.
        if (device is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Revoke device?",
            Content = $"Revoke {device.Name}? This device will lose VPN access.",
            PrimaryButtonText = "Revoke",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        AutomationProperties.SetName(dialog, $"Confirm revoke {device.Name}");
        var confirmed = await dialog.ShowAsync() == ContentDialogResult.Primary;
        // Called on cancel too, with confirmed false, so the view model decides what a declined
        // revoke does.
        await ViewModel.RevokeAsync(deviceId, confirmed);
    }

    private async void OnRetryClicked(object sender, RoutedEventArgs args)
    {
        await ViewModel.RetryAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Change events may arrive off the UI thread, so panel updates are queued on the page's
        // dispatcher.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, UpdateStates);
    }

    /// <summary>
    /// All four panels are recomputed on any change, each from its own flag, regardless of which
    /// property fired.
    /// </summary>
    private void UpdateStates()
    {
        LoadingState.Visibility = ViewModel.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        ErrorState.Visibility = ViewModel.HasError ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = ViewModel.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        DeviceList.Visibility = ViewModel.HasDevices ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Unsubscribing before disposal stops later change events from queueing updates for a page
        // being left.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.Dispose();
        base.OnNavigatedFrom(e);
    }
}
