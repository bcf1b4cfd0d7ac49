/*
 * Starts, adopts, tracks and stops Xray processes, limited to one configured executable path.
 * SystemXrayProcess wraps a Process and the factory starts or attaches one. The runner keeps a
 * PID-keyed table, guarded by a lock, of each process together with the image path and start time
 * recorded when it was taken over. Every public call first requires the given path to resolve to
 * the configured executable, then rechecks the live process against the recorded identity before
 * reporting or killing. StopAsync tries a graceful close and then a bounded kill. Dispose kills
 * whatever still matches and releases all handles.
 */
using System.Diagnostics;

namespace RenleBex.TunnelService.Operations;

internal sealed class SystemXrayProcess(Process process) : IXraySystemProcess, IDisposable
{
    public int Id => process.Id;
    /// <summary>
    /// MainModule can throw when the process has exited or cannot be inspected. HasExactIdentity
    /// catches this as a mismatch.
    /// </summary>
    public string ImagePath => process.MainModule?.FileName ?? throw new InvalidOperationException("Xray process image is unavailable.");
    /// <summary>
    /// Converted to UTC so it can be compared exactly with persisted UTC start times.
    /// </summary>
    public DateTime StartTimeUtc => process.StartTime.ToUniversalTime();
    public bool HasExited => process.HasExited;
    public bool CloseMainWindow() => process.CloseMainWindow();
    public void Kill(bool entireProcessTree) => process.Kill(entireProcessTree);
    public Task WaitForExitAsync(CancellationToken token) => process.WaitForExitAsync(token);
    public void Dispose() => process.Dispose();
}

internal sealed class SystemXrayProcessFactory : IXraySystemProcessFactory
{
    public IXraySystemProcess Start(ProcessStartInfo startInfo) => new SystemXrayProcess(Process.Start(startInfo) ?? throw new InvalidOperationException("Xray process did not start."));
    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no such PID exists, which AdoptAsync
    /// maps to an absent-process error.
    /// </summary>
    public IXraySystemProcess Attach(int processId) => new SystemXrayProcess(Process.GetProcessById(processId));
}

// Own only exact processes started by this helper or explicitly adopted after service restart.
public sealed class SystemXrayProcessRunner : IXrayProcessRunner, IDisposable
{
    /// <summary>
    /// A snapshot of identity taken at start or adoption; later checks compare the live process
    /// against it.
    /// </summary>
    private sealed record OwnedProcess(IXraySystemProcess Process, string ImagePath, DateTime StartTimeUtc);
    private readonly string expectedImagePath;
    private readonly IXraySystemProcessFactory factory;
    private readonly TimeSpan gracefulStopTimeout;
    private readonly TimeSpan forcedStopTimeout;
    private readonly object sync = new();
    /// <summary>
    /// Entries are removed only by StopAsync and Dispose.
    /// </summary>
    private readonly Dictionary<int, OwnedProcess> owned = [];

    public SystemXrayProcessRunner(string expectedImagePath, IXraySystemProcessFactory? factory = null, TimeSpan? gracefulStopTimeout = null, TimeSpan? forcedStopTimeout = null)
    {
        // Normalized once. All later path comparisons use full paths and ignore case.
        this.expectedImagePath = Path.GetFullPath(expectedImagePath);
        this.factory = factory ?? new SystemXrayProcessFactory();
        this.gracefulStopTimeout = gracefulStopTimeout ?? TimeSpan.FromSeconds(3);
        this.forcedStopTimeout = forcedStopTimeout ?? TimeSpan.FromSeconds(5);
        // Both timeouts must be positive. The exception names the graceful parameter even when the
        // forced one is at fault.
        if (this.gracefulStopTimeout <= TimeSpan.Zero || this.forcedStopTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(gracefulStopTimeout));
    }

    public Task<int> StartAsync(string path, IReadOnlyList<string> arguments, string configPath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!string.Equals(Path.GetFullPath(path), expectedImagePath, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Xray executable path is not authorized.");
        // Accept only the exact "run -config <path>" argument list.
        if (arguments.Count != 3 || arguments[0] != "run" || arguments[1] != "-config" || !string.Equals(Path.GetFullPath(arguments[2]), Path.GetFullPath(configPath), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Xray arguments are not authorized.");
        // No shell, no window and no redirected streams. The working directory is the executable's
        // own folder.
        var startInfo = new ProcessStartInfo
        {
            FileName = expectedImagePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            RedirectStandardInput = false,
            WorkingDirectory = Path.GetDirectoryName(expectedImagePath),
        };
        // ArgumentList passes each argument separately, so the config path needs no quoting.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        var externalProcess = factory.Start(startInfo);
        try
        {
            // The started image is rechecked after launch. If reading it throws, the catch below
            // still kills and disposes the process.
            var image = Path.GetFullPath(externalProcess.ImagePath);
            if (externalProcess.HasExited || !string.Equals(image, expectedImagePath, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Started Xray process identity is invalid.");
            var ownedProcess = new OwnedProcess(externalProcess, image, externalProcess.StartTimeUtc);
            lock (sync)
            {
                // A PID already in the table is an error. The new process is then killed by the
                // catch below.
                if (owned.ContainsKey(externalProcess.Id)) throw new InvalidOperationException("Xray process ID is already owned.");
                owned.Add(externalProcess.Id, ownedProcess);
            }
            return Task.FromResult(externalProcess.Id);
        }
        catch
        {
            // Any failure after launch kills the whole tree and disposes the handle before
            // rethrowing. Errors from the kill itself are ignored.
            try { if (!externalProcess.HasExited) externalProcess.Kill(entireProcessTree: true); } catch { }
            externalProcess.Dispose();
            throw;
        }
    }

    public Task<bool> IsRunningAsync(int processId, string expectedPath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var value = GetOwned(processId, expectedPath);
        // An unknown PID, a wrong path, a changed identity or an exited process all give false
        // rather than an exception.
        return Task.FromResult(value is not null && HasExactIdentity(value) && !value.Process.HasExited);
    }

    public Task<DateTime> GetOwnedStartTimeUtcAsync(int processId, string expectedPath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var value = GetOwned(processId, expectedPath);
        if (value is null || !HasExactIdentity(value) || value.Process.HasExited) throw new InvalidOperationException("Xray process identity is not owned.");
        return Task.FromResult(value.StartTimeUtc);
    }

    // Compare platform process creation time as well as PID/path so a recycled PID cannot be stopped.
    public Task AdoptAsync(int processId, string expectedPath, DateTime expectedStartTimeUtc, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // An already owned PID is a no-op, without comparing the supplied start time again.
        if (GetOwned(processId, expectedPath) is not null) return Task.CompletedTask;
        // A Local or Unspecified Kind is refused even if it denotes the same instant.
        if (!string.Equals(Path.GetFullPath(expectedPath), expectedImagePath, StringComparison.OrdinalIgnoreCase) || expectedStartTimeUtc.Kind != DateTimeKind.Utc) throw new UnauthorizedAccessException("Persisted Xray process identity is invalid.");
        IXraySystemProcess? externalProcess;
        try { externalProcess = factory.Attach(processId); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { throw new InvalidOperationException("Persisted Xray process is absent.", exception); }
        try
        {
            var image = Path.GetFullPath(externalProcess.ImagePath);
            // The start time must match exactly, so a recycled PID with a later start time is
            // refused.
            if (externalProcess.HasExited || !string.Equals(image, expectedImagePath, StringComparison.OrdinalIgnoreCase) || externalProcess.StartTimeUtc != expectedStartTimeUtc) throw new UnauthorizedAccessException("Persisted Xray process identity did not match.");
            lock (sync)
            {
                if (owned.ContainsKey(processId)) throw new InvalidOperationException("Xray process ID is already owned.");
                owned.Add(processId, new OwnedProcess(externalProcess, image, expectedStartTimeUtc));
            }
            return Task.CompletedTask;
        }
        catch
        {
            // On failure the attached handle is only disposed, never killed, since the process was
            // not proven to be this runner's.
            externalProcess.Dispose();
            throw;
        }
    }

    public async Task StopAsync(int processId, string expectedPath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // An unowned PID or a wrong path returns silently, making repeated stops harmless.
        var current = GetOwned(processId, expectedPath);
        if (current is null) return;
        // Do not kill a recycled PID if the process exited between ownership discovery and this operation.
        if (current.Process.HasExited)
        {
            lock (sync) owned.Remove(processId);
            current.Process.Dispose();
            return;
        }
        if (!HasExactIdentity(current)) throw new InvalidOperationException("Xray process identity changed.");
        // Request graceful exit first; forceful termination is restricted to the verified PID/start-time/path.
        current.Process.CloseMainWindow();
        if (!await WaitBoundedAsync(current.Process, gracefulStopTimeout, token).ConfigureAwait(false))
        {
            if (!HasExactIdentity(current)) throw new InvalidOperationException("Xray process identity changed before forced stop.");
            current.Process.Kill(entireProcessTree: true);
            // With defaults, a stop takes at most about 3 s graceful plus 5 s forced. On timeout
            // the entry stays in the table.
            if (!await WaitBoundedAsync(current.Process, forcedStopTimeout, token).ConfigureAwait(false)) throw new TimeoutException("Xray process did not stop within its cleanup budget.");
        }
        lock (sync) owned.Remove(processId);
        current.Process.Dispose();
    }

    private OwnedProcess? GetOwned(int processId, string expectedPath)
    {
        if (!string.Equals(Path.GetFullPath(expectedPath), expectedImagePath, StringComparison.OrdinalIgnoreCase)) return null;
        lock (sync) return owned.GetValueOrDefault(processId);
    }

    private static bool HasExactIdentity(OwnedProcess value)
    {
        // Any exception while reading the live process counts as an identity mismatch.
        try { return value.Process.Id > 0 && string.Equals(Path.GetFullPath(value.Process.ImagePath), value.ImagePath, StringComparison.OrdinalIgnoreCase) && value.Process.StartTimeUtc == value.StartTimeUtc; }
        catch { return false; }
    }

    private static async Task<bool> WaitBoundedAsync(IXraySystemProcess process, TimeSpan timeout, CancellationToken externalToken)
    {
        // A linked source, so either the caller's token or the timeout ends the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        deadline.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!externalToken.IsCancellationRequested)
        {
            return process.HasExited;
        }
    }

    // Kill only processes whose identity still matches, then release every handle.
    public void Dispose()
    {
        OwnedProcess[] processes;
        lock (sync)
        {
            // The table is copied and cleared under the lock, and processes are killed outside it,
            // so slow kills do not hold the lock.
            processes = [.. owned.Values];
            owned.Clear();
        }
        foreach (var value in processes)
        {
            try { if (HasExactIdentity(value) && !value.Process.HasExited) value.Process.Kill(entireProcessTree: true); }
            catch { }
            try { value.Process.Dispose(); } catch { }
        }
    }
}
