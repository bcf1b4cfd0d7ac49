/*
 * Builds a Windows shell link through the COM ShellLink object. The new COM instance is cast to
 * IShellLinkW to set the target, working directory, description and icon. It is then cast to
 * IPersistFile to write the .lnk file, and its wrapper is released whether or not those calls
 * succeed. Because IShellLinkW is declared as a raw COM interface, its members are called by their
 * position in the declaration.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;

namespace RenleBex.App.Shell;

// Creates (or overwrites) a "RenleBex" shortcut on the user's desktop to the running executable.
[SupportedOSPlatform("windows")]
public static class DesktopShortcutService
{
    public static void CreateOrReplace()
    {
        // The process path is needed for both the link target and the icon, so an unknown path
        // fails before any COM object is created.
        string target = Environment.ProcessPath ?? throw new InvalidOperationException("The RenleBex executable path is unknown.");
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenleBex.lnk");
        // The cast makes the runtime query the COM object for the interface; a wrong interface
        // declaration would fail here or on the first call.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            // The working directory is the folder that holds the executable, so relative paths
            // resolve beside it when the app is started from the shortcut.
            link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            link.SetDescription("RenleBex VPN");
            // Icon index 0 selects the first icon resource inside the executable itself.
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(path, true);
        }
        finally
        {
            // This drops every runtime reference to the COM object at once, including when a
            // setter or Save threw partway through.
            Marshal.FinalReleaseComObject(link);
        }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// With an IUnknown-based interface, each member maps to a vtable slot by its order. The unused
    /// getters keep the setters at their correct positions, so reordering, adding or removing
    /// members would call the wrong native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
