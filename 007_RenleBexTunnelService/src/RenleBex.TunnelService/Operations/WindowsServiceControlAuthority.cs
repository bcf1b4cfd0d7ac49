/*
 * Controls a single Windows service, the one named "AmneziaWGTunnel$RenleBex", through the Service
 * Control Manager. WindowsServiceControlAuthority rejects any other name, then hands query, stop
 * and delete to IWindowsServiceNative, and polls Query until the service is gone.
 * WindowsServiceNative opens the SCM and the service with only the rights each operation needs. A
 * missing service is treated as absent rather than as an error. Status and configuration are read
 * into unmanaged buffers that are freed in finally blocks. ExtractExecutablePath reduces the
 * configured command line to the executable path stored in the snapshot.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RenleBex.TunnelService.Operations;

public sealed class WindowsServiceControlAuthority : IServiceControlAuthority
{
    private readonly IWindowsServiceNative native;
    /// <summary>
    /// This is the delay between absence checks. A zero or negative value makes WaitForAbsentAsync
    /// poll with no delay at all.
    /// </summary>
    private readonly TimeSpan pollInterval;

    /// <summary>
    /// Production default: real SCM calls, polling every 200 ms.
    /// </summary>
    public WindowsServiceControlAuthority() : this(new WindowsServiceNative(), TimeSpan.FromMilliseconds(200))
    {
    }

    public WindowsServiceControlAuthority(IWindowsServiceNative native, TimeSpan pollInterval)
    {
        this.native = native;
        this.pollInterval = pollInterval;
    }

    public Task<ServiceSnapshot?> InspectExactAsync(string serviceName, CancellationToken cancellationToken)
    {
        RequireExpectedName(serviceName);
        cancellationToken.ThrowIfCancellationRequested();
        var result = native.Query(serviceName);
        // The snapshot's name must equal the requested name exactly (ordinal comparison),
        // otherwise the call fails rather than return a look-alike service.
        if (result is not null && !string.Equals(result.Name, serviceName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("SCM returned an ambiguous service identity.");
        }

        return Task.FromResult(result);
    }

    public Task StopAndDeleteExactAsync(string serviceName, CancellationToken cancellationToken)
    {
        RequireExpectedName(serviceName);
        cancellationToken.ThrowIfCancellationRequested();
        // Returning early when the service is absent makes a repeated call a no-op.
        if (native.Query(serviceName) is null)
        {
            return Task.CompletedTask;
        }

        // The service is stopped before it is deleted. Stop already succeeds for a service that is
        // not running.
        native.Stop(serviceName);
        native.Delete(serviceName);
        return Task.CompletedTask;
    }

    public async Task<bool> WaitForAbsentAsync(string serviceName, CancellationToken cancellationToken)
    {
        RequireExpectedName(serviceName);
        // The 10-second deadline is fixed and does not depend on pollInterval. Because this is a
        // do-while, the service is always queried at least once.
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(10);
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (native.Query(serviceName) is null)
            {
                return true;
            }

            if (pollInterval > TimeSpan.Zero)
            {
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        while (DateTimeOffset.UtcNow < deadline);

        // Timing out returns false, while cancellation throws instead.
        return false;
    }

    /// <summary>
    /// A quoted path is returned without its quotes: "\"C:\\Program Files\\x\\svc.exe\" -a" gives
    /// C:\Program Files\x\svc.exe. An unquoted line is cut just after the first ".exe":
    /// "C:\\x\\svc.exe --flag" gives C:\x\svc.exe.
    /// </summary>
    public static string ExtractExecutablePath(string binaryCommandLine)
    {
        if (string.IsNullOrWhiteSpace(binaryCommandLine))
        {
            throw new InvalidOperationException("The service binary path is empty.");
        }

        var trimmed = binaryCommandLine.Trim();
        if (trimmed[0] == '"')
        {
            var end = trimmed.IndexOf('"', 1);
            // A value of -1 means there is no closing quote, and 1 means an empty "" pair. Both
            // are rejected.
            if (end <= 1)
            {
                throw new InvalidOperationException("The service binary path is malformed.");
            }

            return trimmed[1..end];
        }

        var executableExtension = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // An index of -1 (".exe" not found) or 0 (no characters before it) cannot be an executable
        // path.
        if (executableExtension < 1)
        {
            throw new InvalidOperationException("The service binary path is not an executable.");
        }

        return trimmed[..(executableExtension + 4)];
    }

    private static void RequireExpectedName(string serviceName)
    {
        // Case-sensitive comparison, so a name that differs only in case is also rejected.
        if (!string.Equals(serviceName, "AmneziaWGTunnel$RenleBex", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only the exact RenleBex tunnel service may be controlled.");
        }
    }
}

internal sealed class WindowsServiceNative : IWindowsServiceNative
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStop = 0x0020;
    /// <summary>
    /// Standard DELETE access right, needed by DeleteService.
    /// </summary>
    private const uint DeleteAccess = 0x00010000;
    /// <summary>
    /// Info level for QueryServiceStatusEx, which returns a SERVICE_STATUS_PROCESS.
    /// </summary>
    private const uint ScStatusProcessInfo = 0;
    private const uint ServiceControlStop = 0x00000001;
    /// <summary>
    /// Win32 error codes: service does not exist, insufficient buffer, service not active.
    /// </summary>
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorServiceNotActive = 1062;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeServiceHandle OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeServiceHandle OpenService(SafeServiceHandle manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        SafeServiceHandle service,
        uint level,
        nint buffer,
        uint size,
        out uint needed);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryServiceConfig(
        SafeServiceHandle service,
        nint config,
        uint size,
        out uint needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(
        SafeServiceHandle service,
        uint control,
        out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(SafeServiceHandle service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    public ServiceSnapshot? Query(string exactName)
    {
        EnsureWindows();
        // With allowMissing true, a missing service comes back as an invalid handle, and Query
        // turns that into null.
        using var handles = Open(exactName, ServiceQueryConfig | ServiceQueryStatus, true);
        if (handles.Service.IsInvalid)
        {
            return null;
        }

        var status = QueryStatus(handles.Service);
        var binary = QueryBinaryCommandLine(handles.Service);
        return new ServiceSnapshot(
            exactName,
            MapState(status.dwCurrentState),
            WindowsServiceControlAuthority.ExtractExecutablePath(binary));
    }

    public void Stop(string exactName)
    {
        EnsureWindows();
        using var handles = Open(exactName, ServiceStop | ServiceQueryStatus, true);
        if (handles.Service.IsInvalid)
        {
            return;
        }

        // ERROR_SERVICE_NOT_ACTIVE counts as success, so stopping a service that is already
        // stopped does not throw.
        if (!ControlService(handles.Service, ServiceControlStop, out _) &&
            Marshal.GetLastWin32Error() != ErrorServiceNotActive)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not stop the exact RenleBex tunnel service.");
        }
    }

    public void Delete(string exactName)
    {
        EnsureWindows();
        using var handles = Open(exactName, DeleteAccess, true);
        if (handles.Service.IsInvalid)
        {
            return;
        }

        if (!DeleteService(handles.Service))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not delete the exact RenleBex tunnel service.");
        }
    }

    private static ServiceHandles Open(string name, uint access, bool allowMissing)
    {
        // Null machine and database names mean the local SCM and its default database. Only
        // connect access is requested.
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open SCM.");
        }

        var service = OpenService(manager, name, access);
        if (service.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            // Only "does not exist" is tolerated, and only when allowMissing is set. In that case
            // the invalid service handle is returned inside ServiceHandles for the caller to
            // check. Every other failure disposes both handles and throws.
            if (!allowMissing || error != ErrorServiceDoesNotExist)
            {
                manager.Dispose();
                service.Dispose();
                throw new Win32Exception(error, "Could not open the exact RenleBex tunnel service.");
            }
        }

        return new ServiceHandles(manager, service);
    }

    private static ServiceStatusProcess QueryStatus(SafeServiceHandle service)
    {
        // The buffer is the exact size of the managed struct, so a single call is enough.
        var size = (uint)Marshal.SizeOf<ServiceStatusProcess>();
        var buffer = Marshal.AllocHGlobal(checked((int)size));
        try
        {
            if (!QueryServiceStatusEx(service, ScStatusProcessInfo, buffer, size, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return Marshal.PtrToStructure<ServiceStatusProcess>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string QueryBinaryCommandLine(SafeServiceHandle service)
    {
        // Size probe: this first call passes no buffer and is expected to fail with
        // ERROR_INSUFFICIENT_BUFFER while reporting the size needed. Any other outcome throws.
        QueryServiceConfig(service, nint.Zero, 0, out var needed);
        if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || needed == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The size reported covers the struct and the strings it points to, so the whole
        // configuration fits in this one buffer.
        var buffer = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            if (!QueryServiceConfig(service, buffer, needed, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // lpBinaryPathName points inside the buffer, so the string must be copied out before
            // the finally block frees it.
            var config = Marshal.PtrToStructure<QueryServiceConfigNative>(buffer);
            return Marshal.PtrToStringUni(config.lpBinaryPathName) ??
                throw new InvalidOperationException("SCM returned no binary path.");
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// SCM states 1 to 4 are mapped. Every other value, such as the pause-related states, becomes
    /// Unknown.
    /// </summary>
    private static ServiceRunState MapState(uint state) => state switch
    {
        1 => ServiceRunState.Stopped,
        2 => ServiceRunState.StartPending,
        3 => ServiceRunState.StopPending,
        4 => ServiceRunState.Running,
        _ => ServiceRunState.Unknown
    };

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows SCM APIs require Windows.");
        }
    }

    /// <summary>
    /// Owns the SCM handle and the service handle together. The service handle is released before
    /// the manager handle.
    /// </summary>
    private sealed class ServiceHandles : IDisposable
    {
        public ServiceHandles(SafeServiceHandle manager, SafeServiceHandle service)
        {
            Manager = manager;
            Service = service;
        }

        public SafeServiceHandle Manager { get; }
        public SafeServiceHandle Service { get; }

        public void Dispose()
        {
            Service.Dispose();
            Manager.Dispose();
        }
    }

    /// <summary>
    /// Zero is the invalid handle value. The handle is owned, so ReleaseHandle closes it with
    /// CloseServiceHandle.
    /// </summary>
    internal sealed class SafeServiceHandle : SafeHandle
    {
        public SafeServiceHandle() : base(nint.Zero, true)
        {
        }

        public override bool IsInvalid => handle == nint.Zero;
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    /// <summary>
    /// Mirrors QUERY_SERVICE_CONFIGW. The order and types of the fields must match the native
    /// layout for PtrToStructure to read it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct QueryServiceConfigNative
    {
        public uint dwServiceType;
        public uint dwStartType;
        public uint dwErrorControl;
        public nint lpBinaryPathName;
        public nint lpLoadOrderGroup;
        public uint dwTagId;
        public nint lpDependencies;
        public nint lpServiceStartName;
        public nint lpDisplayName;
    }

    /// <summary>
    /// Mirrors SERVICE_STATUS, filled in by ControlService.
    /// </summary>
    private struct ServiceStatus
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// Mirrors SERVICE_STATUS_PROCESS: SERVICE_STATUS plus the process ID and flags.
    /// </summary>
    private struct ServiceStatusProcess
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }
}
