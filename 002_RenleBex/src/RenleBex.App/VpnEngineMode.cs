namespace RenleBex.App;

// Which VPN repository the app starts: `--demo` on the command line selects the in-memory demo one.
public enum VpnEngineMode
{
    /// <summary>
    /// Demo is 0, so default(VpnEngineMode) is Demo.
    /// </summary>
    Demo,
    Native,
}
