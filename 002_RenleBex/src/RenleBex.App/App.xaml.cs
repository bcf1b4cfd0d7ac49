/*
 * Boots the application so that only the first process per Windows user owns the VPN repository
 * and update manager, while later launches forward an activation signal and exit. The constructor
 * picks demo or native mode, builds the repository and wires installer-start and activation events
 * onto the window's dispatcher. It also registers a disconnect on process exit. OnLaunched then
 * creates the main window and starts an update check. Startup failures go to an optional
 * diagnostics file before being rethrown.
 */
#pragma warning disable CA1416 // Windows-only targeting pack
using RenleBex.Core;
using RenleBex.DemoAdapters;
using RenleBex.WinAdapters;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
namespace RenleBex.App;
public partial class App : Application
{
    private Window? window;
    private readonly SingleInstanceCoordinator singleInstance = new();
    private IVpnRepository? vpnRepository;
    private RenleBex.App.Updates.WindowsUpdateManager? updateManager;
    public IVpnRepository VpnRepository =>
        vpnRepository ?? throw new InvalidOperationException("The secondary RenleBex instance does not own VPN state.");
    public RenleBex.App.Updates.WindowsUpdateManager UpdateManager =>
        updateManager ?? throw new InvalidOperationException("The secondary RenleBex instance does not own update state.");
    /// <summary>
    /// Fixed at construction from the command line: any argument equal to --demo ignoring case,
    /// such as --DEMO, selects Demo, and anything else selects Native.
    /// </summary>
    public VpnEngineMode VpnMode { get; } = Array.Exists(Environment.GetCommandLineArgs(), argument => string.Equals(argument, "--demo", StringComparison.OrdinalIgnoreCase))
        ? VpnEngineMode.Demo
        : VpnEngineMode.Native;
    public App()
    {
        InitializeAppComponent();
        // A secondary instance leaves both fields null, so the VpnRepository and UpdateManager
        // properties throw; OnLaunched then forwards activation and exits.
        if (!singleInstance.IsPrimary) { return; }
        try
        {
            vpnRepository = VpnRepositoryFactory.Create(VpnMode);
            updateManager = new RenleBex.App.Updates.WindowsUpdateManager(VpnRepository);
            // Both events can be raised off the UI thread, so the work is queued on the window's
            // dispatcher, and closing the window also runs its disconnect handler.
            UpdateManager.InstallerStarted += (_, _) => window?.DispatcherQueue.TryEnqueue(() => window.Close());
            singleInstance.ActivationRequested += () => window?.DispatcherQueue.TryEnqueue(() =>
            {
                if (window is MainWindow main) { main.Restore(); } else { window?.Activate(); }
            });
        }
        catch (Exception error)
        {
            WriteStartupDiagnostic(error);
            throw;
        }
        // Registered only by the primary instance; it disconnects and then releases the
        // single-instance handles.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            DisconnectOnExit();
            singleInstance.Dispose();
        };
    }
    internal async Task DisconnectForShutdownAsync()
    {
        // Disconnect gets three seconds; failures and cancellation are swallowed so shutdown
        // carries on.
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await VpnRepository.DisconnectAsync(budget.Token).ConfigureAwait(false); }
        catch { }
    }
    private void DisconnectOnExit()
    {
        // Blocks for at most four seconds, one more than the inner token budget; a timed-out Wait
        // just returns false.
        try { DisconnectForShutdownAsync().Wait(TimeSpan.FromSeconds(4)); }
        catch { }
    }
    private void InitializeAppComponent()
    {
        // Attached before InitializeComponent so that XAML load errors and later unhandled
        // exceptions are both recorded.
        UnhandledException += (_, args) => WriteStartupDiagnostic(args.Exception);
        try { InitializeComponent(); }
        catch (Exception error) { WriteStartupDiagnostic(error); throw; }
    }
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (!singleInstance.IsPrimary)
        {
            singleInstance.SignalPrimary();
            Exit();
            return;
        }
        try
        {
            window = new MainWindow();
            window.Activate();
            // The update check is started without awaiting, so launch is not held up by it.
            _ = UpdateManager.CheckAsync();
        }
        catch (Exception error)
        {
            WriteStartupDiagnostic(error);
            throw;
        }
    }
    private static void WriteStartupDiagnostic(Exception error)
    {
        // Diagnostics are written only when this variable names a file; each write replaces the
        // file's contents, and write errors are ignored.
        var path = Environment.GetEnvironmentVariable("RENLEBEX_STARTUP_DIAGNOSTICS");
        if (string.IsNullOrWhiteSpace(path)) { return; }
        try { File.WriteAllText(path, error.ToString()); } catch { }
    }
}
public static class VpnEngineModeExtensions
{
    public static string UiLabel(this VpnEngineMode mode) => mode switch
    {
        VpnEngineMode.Demo => "Demo (InMemory)",
        VpnEngineMode.Native => "Native VPN engine",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };
}
public static class VpnRepositoryFactory
{
    /// <summary>
    /// An unrecognised mode value throws, the same way UiLabel does.
    /// </summary>
    public static IVpnRepository Create(VpnEngineMode mode) => mode switch
    {
        VpnEngineMode.Demo => new InMemoryVpnRepository(),
        VpnEngineMode.Native => new NativeAmneziaWgVpnRepository(),
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };
}
