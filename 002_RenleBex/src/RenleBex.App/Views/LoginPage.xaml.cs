/*
 * Code-behind of the sign-in page. It passes the e-mail and password text to LoginViewModel as
 * they change, and submits from the button or from Enter in the password box. It goes to HomePage
 * when the view model raises Authenticated, or at load if it is already authenticated. On leaving,
 * it removes the Authenticated handler added in the constructor and disposes the view model.
 */
using RenleBex.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace RenleBex.App.Views;

public sealed partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
        ViewModel.Authenticated += OnAuthenticated;
    }

    public LoginViewModel ViewModel { get; } = new();

    private void OnPageLoaded(object sender, RoutedEventArgs args)
    {
        if (ViewModel.IsAuthenticated)
        {
            OnAuthenticated(this, EventArgs.Empty);
            return;
        }
        EmailBox.Focus(FocusState.Programmatic);
    }

    private void OnEmailChanged(object sender, TextChangedEventArgs args) => ViewModel.SetEmail(EmailBox.Text);

    private void OnPasswordChanged(object sender, RoutedEventArgs args) => ViewModel.SetPassword(PasswordInput.Password);

    private async void OnPasswordKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Enter) return;
        // Marking Enter as handled stops the key event from bubbling to parent handlers after the
        // submit starts.
        args.Handled = true;
        await ViewModel.SubmitFromEnterAsync();
    }

    private async void OnSubmitClicked(object sender, RoutedEventArgs args) => await ViewModel.SubmitAsync();

    // The repository re-reads the shared credential store, so Home sees the new sign-in.
    private void OnAuthenticated(object? sender, EventArgs args)
    {
        ((App)Application.Current).VpnRepository.RefreshAccessState();
        Frame.Navigate(typeof(HomePage));
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        ViewModel.Authenticated -= OnAuthenticated;
        ViewModel.Dispose();
        base.OnNavigatedFrom(e);
    }
}
