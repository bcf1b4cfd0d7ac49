/*
 * Notifies a caller when a specific owner process exits, using the PID plus creation time so that
 * a different process reusing the PID is rejected. Watch resolves the process, compares its start
 * time with the recorded one, enables exit events and subscribes the callback. It returns a handle
 * whose disposal unsubscribes and releases the Process object.
 */
using System.Diagnostics;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Hosting;

/// <summary>
/// Event-driven exit observer for an owner process identified by its PID and creation time.
/// </summary>
public sealed class WindowsOwnerProcessMonitor : IOwnerProcessMonitor
{
    public IDisposable Watch(OwnerProcessIdentity owner, Action onExit)
    {
        ArgumentNullException.ThrowIfNull(onExit);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Owner monitoring requires Windows.");
        // GetProcessById throws when no process has this PID, so an owner that is already gone
        // fails here instead of getting a callback.
        var process = Process.GetProcessById(owner.ProcessId);
        DateTimeOffset actualCreation;
        try { actualCreation = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero); }
        catch { process.Dispose(); throw; }
        // The 1 ms tolerance absorbs rounding of the recorded time: a difference of 0.6 ms passes,
        // while a later process reusing the PID differs by far more and is rejected.
        if (Math.Abs((actualCreation - owner.CreationTimeUtc).TotalMilliseconds) > 1)
        {
            process.Dispose();
            throw new InvalidOperationException("Owner PID creation identity is stale.");
        }
        process.EnableRaisingEvents = true;
        EventHandler handler = (_, _) => onExit();
        process.Exited += handler;
        // Close the benign startup race after subscription without polling for ordinary exits.
        if (process.HasExited) onExit();
        return new Subscription(process, handler);
    }

    private sealed class Subscription(Process process, EventHandler handler) : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            // Only the first Dispose call unsubscribes and disposes; the atomic exchange makes
            // repeated or concurrent calls no-ops.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            process.Exited -= handler;
            process.Dispose();
        }
    }
}
