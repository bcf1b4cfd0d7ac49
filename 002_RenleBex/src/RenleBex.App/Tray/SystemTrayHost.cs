/*
 * Puts the running executable's icon in the notification area and restores the main window on a
 * left click or double click. Mouse events arrive through the tray icon's message window and are
 * queued onto the window's dispatcher, where Restore runs. Dispose removes the tray icon before
 * freeing the extracted icon.
 */
using System.Runtime.Versioning;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace RenleBex.App.Tray;

// The notification-area icon of the main window: a click on it restores the window.
[SupportedOSPlatform("windows10.0.17763")]
internal sealed class SystemTrayHost : IDisposable
{
    private readonly Window window;
    private readonly System.Drawing.Icon? icon;
    private readonly TrayIcon trayIcon;

    public SystemTrayHost(Window window)
    {
        this.window = window;
        // When the process path is unknown, no icon is extracted and the tray icon keeps whatever
        // image it has by default.
        icon = Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null;
        trayIcon = new TrayIcon("RenleBex.App.TrayIcon") { ToolTip = "RenleBex" };
        if (icon is not null) trayIcon.Icon = icon.Handle;
        // The handler may run off the UI thread, so it only queues Restore on the window's
        // dispatcher rather than touching the window directly.
        trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick)
                window.DispatcherQueue.TryEnqueue(Restore);
        };
        // Create runs last, after the icon, tooltip and mouse handler are in place.
        trayIcon.Create();
    }

    // Shows, un-minimises and activates the window.
    public void Restore()
    {
        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(window)));
        // Only a minimised overlapped window needs restoring; other presenters or states go
        // straight to Show and Activate.
        if (appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        appWindow.Show();
        window.Activate();
    }

    public void Dispose()
    {
        // The tray icon is disposed first, while the icon handle it was given is still valid.
        trayIcon.Dispose();
        icon?.Dispose();
    }
}
