/*
 * Builds a HomeViewModel from the app's VPN repository and hands it a callback that queues work on
 * this page's dispatcher. Every view model property change then copies state into the controls by
 * hand, and control events call back into the view model. Two flags stop the events that this code
 * raises itself from being sent back. The server list is filled only after the page loads. On
 * navigating away, the page unsubscribes from the view model and disposes it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RenleBex.App.ViewModels;
using RenleBex.Core;

namespace RenleBex.App.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Set while UpdateGamingState writes IsOn, so the Toggled event this raises is ignored and not
    /// sent back to the view model.
    /// </summary>
    bool updatingGamingState;
    /// <summary>
    /// Serves the same purpose for LocationSelector: clearing items and setting SelectedIndex raise
    /// SelectionChanged while UpdateLocations runs.
    /// </summary>
    bool updatingLocations;

    public HomePage()
    {
        // The second argument lets the view model post an action onto the UI thread through
        // TryEnqueue; whether the enqueue succeeds is discarded.
        ViewModel = new HomeViewModel(
            ((App)Application.Current).VpnRepository,
            action => DispatcherQueue.TryEnqueue(() => action()));

        InitializeComponent();
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Initial sync before any property change arrives; the location list stays empty until
        // OnPageLoaded.
        UpdateAccessRequirement();
        UpdateConnectionError();
        UpdateGamingState();
    }

    public HomeViewModel ViewModel { get; }

    async void OnConnectionActionRequested(object sender, RenleBex.DesignSystem.Controls.TallabexConnectionActionEventArgs args)
    {
        // While an access requirement is shown, AddSubscription and Renew go to the access flow.
        // Any other action, such as Disconnect, still reaches PerformPrimaryActionAsync.
        if (ViewModel.AccessRequirementPresentation is not null &&
            args.Action is ConnectionAction.AddSubscription or ConnectionAction.Renew)
        {
            await RequestAccessAsync();
            return;
        }

        await ViewModel.PerformPrimaryActionAsync();
    }

    void OnSmartRouteChanged(object sender, RenleBex.DesignSystem.Controls.TallabexToggleChangedEventArgs args)
    {
        ViewModel.SetSmartRoute(args.IsOn);
    }

    void OnGamingAccelerationToggled(object sender, RoutedEventArgs args)
    {
        if (updatingGamingState) return;

        try
        {
            // If the view model rejects the change with InvalidOperationException,
            // UpdateGamingState puts the toggle back to the view model's value under the guard.
            ViewModel.SetGamingAcceleration(GamingAccelerationToggle.IsOn);
        }
        catch (InvalidOperationException)
        {
            UpdateGamingState();
        }
    }

    void UpdateGamingState()
    {
        updatingGamingState = true;
        GamingAccelerationToggle.IsOn = ViewModel.GamingAccelerationEnabled;
        // The toggle can only be changed while Disconnected or in Error.
        GamingAccelerationToggle.IsEnabled =
            ViewModel.State.ConnectionState is ConnectionState.Disconnected or ConnectionState.Error;
        updatingGamingState = false;
    }

    void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        UpdateAccessRequirement();
        UpdateConnectionError();
        UpdateLocationState();
        UpdateGamingState();
    }

    void UpdateLocations()
    {
        updatingLocations = true;
        LocationSelector.Items.Clear();
        // Index 0 is always the automatic entry and has no Tag, so choosing it passes null to
        // SelectServer.
        LocationSelector.Items.Add(new ComboBoxItem
        {
            Content = "Automatic (recommended)",
            IsEnabled = ViewModel.CanSelectServer
        });

        foreach (var server in ViewModel.Servers)
        {
            LocationSelector.Items.Add(new ComboBoxItem
            {
                Content = server.Available
                    ? $"{server.DisplayName} ({server.CountryCode})"
                    : $"{server.DisplayName} — unavailable",
                Tag = server.Id,
                IsEnabled = ViewModel.CanSelectServer && server.Available
            });
        }

        var selectedIndex = 0;
        // The search starts at 1 to skip the automatic entry. When no Tag equals SelectedServerId,
        // for example when it is null, index 0 stays selected.
        for (var index = 1; index < LocationSelector.Items.Count; index++)
        {
            if ((LocationSelector.Items[index] as ComboBoxItem)?.Tag is string tag &&
                tag == ViewModel.SelectedServerId)
            {
                selectedIndex = index;
                break;
            }
        }

        LocationSelector.SelectedIndex = selectedIndex;
        updatingLocations = false;
        UpdateLocationState();
    }

    void UpdateLocationState()
    {
        LocationSelector.IsEnabled = ViewModel.CanSelectServer;
        LocationError.Visibility = ViewModel.ServerCatalogError is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    void OnLocationSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectedItem is null after Items.Clear, and those events are skipped.
        if (updatingLocations ||
            LocationSelector.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        ViewModel.SelectServer(item.Tag as string);
    }

    void UpdateAccessRequirement()
    {
        var presentation = ViewModel.AccessRequirementPresentation;
        AccessRequirementState.Visibility = presentation is null
            ? Visibility.Collapsed
            : Visibility.Visible;

        var presentedAction = ConnectionStatePresentation.Present(ViewModel.State.ConnectionState).Action;
        // With a requirement shown, the hero control stays enabled only when the presented action
        // is Retry or Disconnect.
        HeroStatus.IsEnabled = presentation is null ||
            presentedAction is ConnectionAction.Retry or ConnectionAction.Disconnect;

        if (presentation is null) return;

        AccessRequirementState.Title = presentation.Title;
        AccessRequirementState.Value = presentation.Message;
        AccessRequirementState.Subtitle = "Access requirement · separate from connection state";
        AccessRequirementAction.Content = presentation.ActionLabel;
    }

    void UpdateConnectionError()
    {
        ConnectionErrorState.Visibility = ViewModel.HasConnectionError
            ? Visibility.Visible
            : Visibility.Collapsed;
        ConnectionErrorState.Title = "Connection error";
        ConnectionErrorState.Value = ViewModel.ConnectionErrorMessage;
        ConnectionErrorState.Subtitle = "The tunnel remains fail-closed until this error is resolved.";
    }

    async void OnAccessRequirementAction(object sender, RoutedEventArgs e)
    {
        await RequestAccessAsync();
    }

    async Task RequestAccessAsync()
    {
        var presentation = ViewModel.AccessRequirementPresentation;
        if (presentation is null) return;

        // Only AuthenticationRequired navigates to LoginPage; every other requirement shows a
        // dialog.
        if (ViewModel.State.AccessRequirement == AccessRequirement.AuthenticationRequired)
        {
            Frame.Navigate(typeof(LoginPage));
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = presentation.Title,
            Content = $"{presentation.ActionLabel} requires a provisioning adapter.",
            CloseButtonText = "Close"
        };

        await dialog.ShowAsync();
    }

    void OnPageSizeChanged(object sender, SizeChangedEventArgs args)
    {
        ApplyResponsiveStates(args.NewSize.Width);
    }

    async void OnPageLoaded(object sender, RoutedEventArgs args)
    {
        ApplyResponsiveStates(ActualWidth);
        // UpdateLocations runs only after the catalog load completes, so the list reflects the
        // loaded servers and any catalog error.
        await ViewModel.LoadServerCatalogAsync();
        UpdateLocations();
    }

    void ApplyResponsiveStates(double width)
    {
        // The two breakpoints are independent. For example, a width of 950 gives Wide and
        // DashboardNarrow.
        VisualStateManager.GoToState(this, width < 900 ? "Narrow" : "Wide", false);
        VisualStateManager.GoToState(this, width < 1000 ? "DashboardNarrow" : "DashboardWide", false);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Unsubscribing before Dispose keeps any change raised during disposal from reaching this
        // page's controls.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.Dispose();
        base.OnNavigatedFrom(e);
    }
}
