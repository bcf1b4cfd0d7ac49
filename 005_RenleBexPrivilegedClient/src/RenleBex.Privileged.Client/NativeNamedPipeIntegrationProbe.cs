/*
 * Checks a named pipe end to end through the native API. It waits for the pipe, opens a client
 * handle with the connector's access and flags, and reads the server's process ID. A failed step,
 * or a zero process ID, throws a Win32Exception with the reported error code.
 */
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;


namespace RenleBex.Privileged.Client;

public readonly record struct NativePipeProbeResult(uint DesiredAccess, uint ServerProcessId);

public static class NativeNamedPipeIntegrationProbe
{
    public static NativePipeProbeResult Run(INativeNamedPipeApi native, string pipeName, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Rounds up, then clamps to 1..uint.MaxValue-1, so the wait value is never 0 or
        // uint.MaxValue. For example, 0.2 ms becomes 1.
        uint milliseconds = checked((uint)Math.Clamp(Math.Ceiling(timeout.TotalMilliseconds), 1, uint.MaxValue - 1));
        if (!native.WaitNamedPipe(pipeName, milliseconds, out int error)) throw new Win32Exception(error);
        using SafeFileHandle handle = native.CreateFile(pipeName, WindowsNamedPipeConnector.ClientDesiredAccess, WindowsNamedPipeConnector.AsynchronousFlag, out error);
        if (handle.IsInvalid) throw new Win32Exception(error);
        if (!native.GetServerProcessId(handle, out uint processId, out error) || processId == 0) throw new Win32Exception(error);
        return new(WindowsNamedPipeConnector.ClientDesiredAccess, processId);
    }
}
