using System.ComponentModel;
using Microsoft.Win32.SafeHandles;


namespace RenleBex.Privileged.Client;

public readonly record struct NativePipeProbeResult(uint DesiredAccess, uint ServerProcessId);

public static class NativeNamedPipeIntegrationProbe
{
    public static NativePipeProbeResult Run(INativeNamedPipeApi native, string pipeName, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(native);
        uint milliseconds = checked((uint)Math.Clamp(Math.Ceiling(timeout.TotalMilliseconds), 1, uint.MaxValue - 1));
        if (!native.WaitNamedPipe(pipeName, milliseconds, out int error)) throw new Win32Exception(error);
        const uint desired = 0x0010019Bu;
        using SafeFileHandle handle = native.CreateFile(pipeName, desired, 0x40000000, out error);
        if (handle.IsInvalid) throw new Win32Exception(error);
        if (!native.GetServerProcessId(handle, out uint processId, out error) || processId == 0) throw new Win32Exception(error);
        return new(desired, processId);
    }
}
