/*
 * Drives the settings screen by tying a SettingsViewModel and the app-wide update manager to
 * on-page controls. Property-change events from both are queued onto the page's DispatcherQueue
 * before any control is touched. On load, the server catalog is fetched first and the location
 * list is built from it. Sign-out asks for confirmation and hands the answer to the view model,
 * whose SignedOut event sends the frame to LoginPage. On navigating away, every handler is
 * detached and the view model is disposed.
 */
using System;
using RenleBex.App.Updates;
using RenleBex.App.Shell;
using RenleBex.App.ViewModels;
using RenleBex.Core;

using RenleBex.WinAdapters;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RenleBex.App.Views;

public sealed partial class SettingsPage : Page
{
    private readonly WindowsUpdateManager updateManager;
    /// <summary>
    /// Set while UpdateLocations rebuilds the list, so the selection changes it causes are not sent
    /// back to the view model as user choices.
    /// </summary>
    private bool updatingLocations;

    public SettingsPage()
    {
        ViewModel = new SettingsViewModel(((App)Application.Current).VpnRepository);
        updateManager = ((App)Application.Current).UpdateManager;
        InitializeComponent();
        ViewModel.SignedOut += OnSignedOut;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        updateManager.PropertyChanged += OnUpdatePropertyChanged;
        Loaded += OnLoaded;
    }

    public SettingsViewModel ViewModel { get; }

    private async void OnSignOutClicked(object sender, RoutedEventArgs args)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Sign out?",
            Content = "The VPN will disconnect and this local session will be cleared.",
            PrimaryButtonText = "Sign out",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetName(dialog, "Confirm sign out");
        // Only the primary button counts as confirmation. Cancel or any other result gives false,
        // which is still passed to SignOutAsync.
        var confirmed = await dialog.ShowAsync() == ContentDialogResult.Primary;
        await ViewModel.SignOutAsync(confirmed);
    }

    private void OnSignedOut(object? sender, EventArgs args)
    {
        Frame.Navigate(typeof(LoginPage));
    }

    /// <summary>
    /// Controls are only touched inside the queued callback, so this handler can be raised from any
    /// thread.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            SignOutError.Visibility = ViewModel.ErrorMessage is null
                ? Visibility.Collapsed : Visibility.Visible;
            UpdateLocationState();
        });

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Must finish before UpdateLocations, which reads Servers and SelectedServerId from the
        // loaded catalog.
        await ViewModel.LoadServerCatalogAsync();
        UpdateLocations();
        UpdateUpdateState();
    }

    private async void OnUpdateClicked(object sender, RoutedEventArgs args)
    {
        // One button serves both steps: it installs once an update is known, and otherwise runs a
        // check.
        if (updateManager.HasUpdate)
            await updateManager.InstallAvailableAsync();
        else
            await updateManager.CheckAsync();
    }

    private void OnCreateDesktopShortcutClicked(object sender, RoutedEventArgs args)
    {
        // Any exception becomes the failure message, and the status text is shown in both cases.
        try
        {
            DesktopShortcutService.CreateOrReplace();
            DesktopShortcutStatus.Text = "RenleBex shortcut created on your desktop.";
        }
        catch
        {
            DesktopShortcutStatus.Text = "Could not create the desktop shortcut.";
        }
        DesktopShortcutStatus.Visibility = Visibility.Visible;
    }

    private void OnUpdatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
        DispatcherQueue.TryEnqueue(UpdateUpdateState);

    private void UpdateUpdateState()
    {
        UpdateStatus.Text = updateManager.Status;
        UpdateNotes.Text = updateManager.ReleaseNotes;
        UpdateNotes.Visibility = string.IsNullOrWhiteSpace(updateManager.ReleaseNotes)
            ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.Content = updateManager.ActionLabel;
        UpdateButton.IsEnabled = updateManager.CanAct;
    }

    private void UpdateLocations()
    {
        updatingLocations = true;
        LocationSelector.Items.Clear();
        // The first item has no Tag, so choosing it sends null to SelectServer.
        LocationSelector.Items.Add(new ComboBoxItem
        {
            Content = "Automatic (recommended)",
            IsEnabled = ViewModel.CanSelectServer
        });
        foreach (var server in ViewModel.Servers)
            LocationSelector.Items.Add(new ComboBoxItem
            {
                Content = server.Available
                    ? $"{server.DisplayName} ({server.CountryCode})"
                    : $"{server.DisplayName} — unavailable",
                Tag = server.Id,
                IsEnabled = ViewModel.CanSelectServer && server.Available
            });
        // Defaults to Automatic at index 0. The loop starts at 1 and keeps the last match, so with
        // servers a and b and SelectedServerId "b", it selects index 2; with no match, Automatic
        // stays selected.
        var selected = 0;
        for (var i = 1; i < LocationSelector.Items.Count; i++)
            if ((LocationSelector.Items[i] as ComboBoxItem)?.Tag as string
                == ViewModel.SelectedServerId) selected = i;
        LocationSelector.SelectedIndex = selected;
        updatingLocations = false;
        UpdateLocationState();
    }

    private void UpdateLocationState()
    {
        LocationSelector.IsEnabled = ViewModel.CanSelectServer;
        LocationError.Visibility = ViewModel.ServerCatalogError is null
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnLocationSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Also returns when nothing is selected, as happens after Items.Clear.
        if (updatingLocations || LocationSelector.SelectedItem is not ComboBoxItem item) return;
        ViewModel.SelectServer(item.Tag as string);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // The update manager comes from App and outlives this page, so leaving its handler
        // attached would keep the page reachable and updating.
        ViewModel.SignedOut -= OnSignedOut;
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        updateManager.PropertyChanged -= OnUpdatePropertyChanged;
        Loaded -= OnLoaded;
        ViewModel.Dispose();
        base.OnNavigatedFrom(e);
    }
}
