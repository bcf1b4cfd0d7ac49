/*
 * Simulates a VPN connection in memory. Every state change is committed under one lock into a
 * queue, then published through StateChanged outside the lock. ConnectAsync sets Connecting, waits
 * 700 ms, and commits Connected only if its attempt is still the active one and no cancellation
 * has claimed it. Disconnect, Cancel, Dispose or a newer connect supersede the running attempt by
 * cancelling it. The internal constructors inject hooks that run around the connected commit.
 */
using RenleBex.Core;

namespace RenleBex.DemoAdapters;

public sealed class InMemoryVpnRepository : IVpnRepository, IDisposable
{
    private readonly object stateLock = new();
    /// <summary>
    /// Holds states in commit order, so subscribers see each committed state once and in sequence
    /// even when several threads commit.
    /// </summary>
    private readonly Queue<HomeState> pendingNotifications = new();
    private readonly Func<Task> beforeConnectedPublication;
    private readonly Action beforeTerminalCommit;
    private HomeState current = HomeState.Empty;
    private ConnectionAttempt? activeConnection;
    /// <summary>
    /// Lets only one thread drain at a time. Other callers return and leave their states to the
    /// running drainer, which also stops a handler that calls back in from being invoked
    /// re-entrantly.
    /// </summary>
    private bool isPublishing;
    private bool disposed;

    public InMemoryVpnRepository()
        : this(static () => Task.CompletedTask, static () => { })
    {
    }

    internal InMemoryVpnRepository(Func<Task> beforeConnectedPublication)
        : this(beforeConnectedPublication, static () => { })
    {
    }

    /// <summary>
    /// beforeConnectedPublication is awaited outside the lock after the delay. beforeTerminalCommit
    /// runs while stateLock is held, just before the outcome is claimed.
    /// </summary>
    internal InMemoryVpnRepository(Func<Task> beforeConnectedPublication, Action beforeTerminalCommit)
    {
        this.beforeConnectedPublication = beforeConnectedPublication;
        this.beforeTerminalCommit = beforeTerminalCommit;
    }

    public HomeState Current
    {
        get
        {
            lock (stateLock)
            {
                return current;
            }
        }
    }

    public event EventHandler<HomeState>? StateChanged;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
        }

        var connection = new ConnectionAttempt(cancellationToken);
        // A caller cancel claims the Cancelled outcome through this registration even if it
        // arrives after the delay has finished.
        var callerCancellation = cancellationToken.Register(connection.MarkCancelled);
        try
        {
            lock (stateLock)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A newer connect supersedes the old attempt. That attempt's finally then sees it
                // is no longer active and leaves the state alone.
                activeConnection?.Cancel();
                activeConnection = connection;
                CommitLocked(current with
                {
                    ConnectionState = ConnectionState.Connecting,
                    ErrorMessage = null
                });
            }
            DrainNotifications();

            // Throws OperationCanceledException when the linked token is cancelled by the caller,
            // Cancel, Disconnect, Dispose or a newer connect.
            await Task.Delay(700, connection.Token);
            await beforeConnectedPublication();

            lock (stateLock)
            {
                if (ReferenceEquals(activeConnection, connection) &&
                    !connection.IsCancellationRequested &&
                    !cancellationToken.IsCancellationRequested)
                {
                    beforeTerminalCommit();
                    // Rechecked after the hook, so a caller cancel raised during it claims
                    // Cancelled before TryCommitConnected can claim Connected.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        connection.MarkCancelled();
                    }

                    // Succeeds only while the outcome is still Pending. Clearing activeConnection
                    // first stops the finally block from reverting to Disconnected.
                    if (connection.TryCommitConnected())
                    {
                        activeConnection = null;
                        CommitLocked(current with
                        {
                            ConnectionState = ConnectionState.Connected,
                            SelectedServer = new ServerSummary("demo", "Demo gateway", null, 24, false),
                            Metrics = new ConnectionMetrics(
                                LatencyMs: 24,
                                RouteQualityPercent: 97,
                                SessionTime: TimeSpan.FromSeconds(1),
                                UploadedBytes: 0,
                                DownloadedBytes: 0,
                                LatencySamples: new[] { 28.0, 26.0, 25.0, 24.0 },
                                QualitySamples: new[] { 92.0, 94.0, 96.0, 97.0 })
                            });
                    }
                }
            }
            DrainNotifications();
        }
        catch (OperationCanceledException) when (connection.IsCancellationRequested)
        {
        }
        finally
        {
            // An attempt that is still active here was cancelled by its caller or ended by an
            // exception, so it is reset to Disconnected. Superseded attempts skip this because the
            // other operation already replaced activeConnection. Exceptions other than
            // cancellation still propagate after this block.
            lock (stateLock)
            {
                if (ReferenceEquals(activeConnection, connection))
                {
                    activeConnection = null;
                    CommitLocked(current with { ConnectionState = ConnectionState.Disconnected });
                }
            }
            // The registration is disposed before the attempt because its callback targets the
            // attempt.
            callerCancellation.Dispose();
            connection.Dispose();
            DrainNotifications();
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            activeConnection?.Cancel();
            activeConnection = null;
            // Disconnect resets server, metrics and error to the empty state and keeps only
            // SmartRouteEnabled. Cancel, by contrast, changes only ConnectionState.
            CommitLocked(HomeState.Empty with { SmartRouteEnabled = current.SmartRouteEnabled });
        }
        DrainNotifications();
        return Task.CompletedTask;
    }

    public Task CancelAsync(CancellationToken cancellationToken = default)
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            activeConnection?.Cancel();
            activeConnection = null;
            CommitLocked(current with { ConnectionState = ConnectionState.Disconnected });
        }
        DrainNotifications();
        return Task.CompletedTask;
    }

    public Task RetryAsync(CancellationToken cancellationToken = default) => ConnectAsync(cancellationToken);

    public void SetSmartRoute(bool enabled)
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            CommitLocked(current with { SmartRouteEnabled = enabled });
        }
        DrainNotifications();
    }

    /// <summary>
    /// The caller must hold stateLock. Publishing happens later in DrainNotifications.
    /// </summary>
    private void CommitLocked(HomeState state)
    {
        current = state;
        pendingNotifications.Enqueue(state);
    }

    private void DrainNotifications()
    {
        lock (stateLock)
        {
            if (isPublishing)
            {
                return;
            }
            isPublishing = true;
        }

        // Handler exceptions are collected so every queued state is still delivered. The first one
        // is then rethrown with its original stack trace.
        Exception? firstNotificationError = null;
        while (true)
        {
            HomeState state;
            lock (stateLock)
            {
                if (pendingNotifications.Count == 0)
                {
                    // Cleared under the same lock that saw the queue empty. Any later commit
                    // therefore finds isPublishing false and drains its own state, so no state is
                    // stranded.
                    isPublishing = false;
                    break;
                }
                state = pendingNotifications.Dequeue();
            }

            try
            {
                StateChanged?.Invoke(this, state);
            }
            catch (Exception error)
            {
                firstNotificationError ??= error;
            }
        }

        if (firstNotificationError is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(firstNotificationError)
                .Throw();
        }
    }

    public void Dispose()
    {
        lock (stateLock)
        {
            if (disposed)
            {
                return;
            }

            activeConnection?.Cancel();
            activeConnection = null;
            disposed = true;
            // Only transitional states are rewritten. A Connected or Disconnected state is kept as
            // it is, and the final state is still published.
            if (current.ConnectionState is ConnectionState.Connecting or ConnectionState.Disconnecting)
            {
                CommitLocked(current with { ConnectionState = ConnectionState.Disconnected });
            }
        }
        DrainNotifications();
    }

    private sealed class ConnectionAttempt : IDisposable
    {
        private const int Pending = 0;
        private const int Connected = 1;
        private const int Cancelled = 2;

        private readonly CancellationTokenSource source;
        /// <summary>
        /// Holds 0 for Pending, 1 for Connected or 2 for Cancelled. It leaves Pending at most once,
        /// so one outcome wins.
        /// </summary>
        private int terminalOutcome;

        public ConnectionAttempt(CancellationToken callerToken)
        {
            source = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        }

        public CancellationToken Token => source.Token;
        public bool IsCancellationRequested => source.IsCancellationRequested || Volatile.Read(ref terminalOutcome) == Cancelled;

        public void MarkCancelled()
        {
            // Moves only Pending to Cancelled. Once Connected has been claimed, this call does
            // nothing.
            Interlocked.CompareExchange(ref terminalOutcome, Cancelled, Pending);
        }

        public bool TryCommitConnected()
        {
            return Interlocked.CompareExchange(ref terminalOutcome, Connected, Pending) == Pending;
        }

        public void Cancel()
        {
            MarkCancelled();
            source.Cancel();
        }

        public void Dispose()
        {
            source.Dispose();
        }
    }
}
