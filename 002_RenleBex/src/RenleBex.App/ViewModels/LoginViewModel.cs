/*
 * Drives the sign-in form. It holds the typed email and password, allows submission only when both
 * are non-blank, and calls the login delegate with the trimmed email. On success it stores the
 * email, clears the password and raises Authenticated. On failure it sets a message, which editing
 * either field clears. Every state change raises one notification for all properties.
 */
using System.ComponentModel;
using RenleBex.WinAdapters;
using Microsoft.UI.Xaml;

namespace RenleBex.App.ViewModels;

public sealed class LoginViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly SecureCredentialStore credentials;
    private readonly RenleBexApiClient api;
    private readonly Func<string, string, Task> loginAsync;
    private readonly Action<string?> setAuthenticatedEmail;
    private readonly Func<bool> isAuthenticated;
    private bool isSubmitting;
    private string? errorMessage;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Authenticated;
    private string email = string.Empty;
    private string password = string.Empty;

    public LoginViewModel()
    {
        credentials = new SecureCredentialStore();
        api = new RenleBexApiClient(credentials);
        loginAsync = (user, secret) => api.LoginAsync(user, secret);
        setAuthenticatedEmail = value => credentials.Email = value;
        isAuthenticated = () => credentials.IsAuthenticated;
    }

    /// <summary>
    /// Delegate-based constructor that creates no credential store or client, so Dispose does
    /// nothing. Without an isAuthenticated delegate, the model reports not authenticated.
    /// </summary>
    public LoginViewModel(
        Func<string, string, Task> loginAsync,
        Action<string?> setAuthenticatedEmail,
        Func<bool>? isAuthenticated = null)
    {
        this.loginAsync = loginAsync;
        this.setAuthenticatedEmail = setAuthenticatedEmail;
        this.isAuthenticated = isAuthenticated ?? (() => false);
    }

    public bool IsAuthenticated => isAuthenticated();
    public bool IsNotSubmitting => !isSubmitting;
    public string? ErrorMessage => errorMessage;
    public Visibility ErrorVisibility => errorMessage is null ? Visibility.Collapsed : Visibility.Visible;
    public string SubmitLabel => isSubmitting ? "Signing in…" : "Sign in";
    /// <summary>
    /// Whitespace-only input counts as empty, so an email of "  " keeps submission disabled.
    /// </summary>
    public bool CanSubmit => !isSubmitting
        && !string.IsNullOrWhiteSpace(email)
        && !string.IsNullOrWhiteSpace(password);

    public void SetEmail(string value)
    {
        email = value;
        errorMessage = null;
        RaiseAll();
    }

    public void SetPassword(string value)
    {
        password = value;
        errorMessage = null;
        RaiseAll();
    }

    public Task SubmitFromEnterAsync() => SubmitAsync();

    public async Task SubmitAsync()
    {
        // This check also guards the Enter-key path, so a second submit during a pending one
        // returns at once.
        if (!CanSubmit)
        {
            return;
        }

        isSubmitting = true;
        errorMessage = null;
        RaiseAll();
        try
        {
            var normalizedEmail = email.Trim();
            await loginAsync(normalizedEmail, password);
            // Runs only after loginAsync completes. If the login throws, the email is not stored
            // and the password is kept for a retry.
            setAuthenticatedEmail(normalizedEmail);
            password = string.Empty;
            Authenticated?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            // Status 401 maps to a credentials message. Other API statuses get generic text, and
            // non-API exceptions get a connection hint.
            errorMessage = ex.StatusCode == 401
                ? "Invalid email or password."
                : "Sign-in failed. Try again.";
        }
        catch (Exception)
        {
            errorMessage = "Sign-in failed. Check your connection.";
        }
        finally
        {
            isSubmitting = false;
            RaiseAll();
        }
    }

    private void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    public void Dispose() => api?.Dispose();
}
