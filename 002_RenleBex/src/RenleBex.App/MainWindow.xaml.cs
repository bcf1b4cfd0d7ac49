/*
 * Limits RenleBex to one primary process per Windows user and hosts the main window.
 * SingleInstanceCoordinator tries to take a per-user named mutex, and the owner listens on a named
 * event that later launches set, raising ActivationRequested on a thread-pool thread. MainWindow
 * creates the tray host and sizes itself, then picks the login or home page from the repository's
 * access requirement. On close it disposes the tray and disconnects the VPN.
 */
using RenleBex.App.Tray;
using RenleBex.App.Views;
using RenleBex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
namespace RenleBex.App;
internal sealed class SingleInstanceCoordinator : IDisposable
{
    private readonly Mutex ownership;
    private readonly EventWaitHandle activation;
    private readonly RegisteredWaitHandle? activationWait;
    private bool ownsMutex;
    private bool disposed;
    public bool IsPrimary => ownsMutex;
    public event Action? ActivationRequested;
    public SingleInstanceCoordinator()
    {
        var userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("Could not determine the current Windows user.");
        // Names are built from the user SID so each user gets separate handles in the
        // session-local namespace; a backslash would act as a namespace separator.
        var suffix = userSid.Replace('\\', '_');
        ownership = new Mutex(false, $@"Local\RenleBex.App.Owner.{suffix}");
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\RenleBex.App.Activate.{suffix}");
        // A zero timeout makes this a non-blocking attempt, and an abandoned mutex still passes
        // ownership to this process.
        try { ownsMutex = ownership.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { ownsMutex = true; }
        if (ownsMutex)
        {
            // With an infinite timeout, timedOut stays false. Because executeOnlyOnce is false,
            // the callback runs again for every Set, and the auto-reset event rearms itself after
            // each one.
            activationWait = ThreadPool.RegisterWaitForSingleObject(activation, (state, timedOut) =>
            {
                if (!timedOut) { ((SingleInstanceCoordinator)state!).ActivationRequested?.Invoke(); }
            }, this, Timeout.InfiniteTimeSpan, executeOnlyOnce: false);
        }
    }
    public void SignalPrimary() { if (!ownsMutex) { activation.Set(); } }
    public void Dispose()
    {
        if (disposed) { return; }
        disposed = true;
        activationWait?.Unregister(null);
        activation.Dispose();
        // Releasing the mutex lets the next launch acquire ownership and become primary.
        if (ownsMutex) { ownership.ReleaseMutex(); ownsMutex = false; }
        ownership.Dispose();
    }
}
public sealed partial class MainWindow : Window
{
    private readonly RenleBex.App.Tray.SystemTrayHost tray;
    public MainWindow()
    {
        InitializeComponent();
        tray = new RenleBex.App.Tray.SystemTrayHost(this);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        appWindow.Resize(new Windows.Graphics.SizeInt32(1280, 800));
        Closed += async (_, _) =>
        {
            tray.Dispose();
            await ((App)Application.Current).DisconnectForShutdownAsync();
        };
        ContentFrame.Navigate(((App)Application.Current).VpnRepository.Current.AccessRequirement == AccessRequirement.AuthenticationRequired
            ? typeof(LoginPage)
            : typeof(HomePage));
    }
    /// <summary>
    /// Called by App when another launch asks the primary instance to show itself.
    /// </summary>
    internal void Restore() => tray.Restore();
    private void OnNavigationClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Only buttons with a string Tag navigate; unrecognised tags are ignored.
        if (sender is not Button { Tag: string tag }) { return; }
        switch (tag)
        {
            case "home": ContentFrame.Navigate(typeof(HomePage)); break;
            case "devices": ContentFrame.Navigate(typeof(DevicesPage)); break;
            case "settings": ContentFrame.Navigate(typeof(SettingsPage)); break;
        }
    }
}
