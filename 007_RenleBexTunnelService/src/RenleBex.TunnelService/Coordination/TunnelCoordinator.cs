/*
 * Runs tunnel lifecycle commands (startup, connect, disconnect, reconcile, status, stop, owner
 * exit and install completion) through a bounded channel that one actor loop reads in order.
 * Connect requests are deduplicated by request id plus a SHA-256 commitment over payload and
 * owner, and recent results are kept for retries. An install runs off the actor and reports back
 * through an InstallCompletedCommand. A generation counter is bumped by each install, cleanup,
 * invalidation and owner exit, so reports carrying an older generation are ignored. Cleanup
 * persists Cleaning, asks the operations to reconcile to clean, requires a clean observation and
 * then persists Clean, recording CleanupFailed otherwise; a semaphore serializes it because late
 * reconciliation and emergency stop run outside the actor.
 */
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Operations;

namespace RenleBex.TunnelService.Coordination;

public sealed class TunnelCoordinator : ICoordinatorCommands, ICoordinatorLifecycle, IAsyncDisposable
{
    private readonly IRuntimeStateStore stateStore;
    private readonly IPrivilegedTunnelOperations operations;
    private readonly IOwnerProcessMonitor ownerMonitor;
    private readonly IClock clock;
    /// <summary>
    /// Bounded queue with one reader, the actor loop started by the constructor; every command
    /// handler runs from that loop.
    /// </summary>
    private readonly Channel<CoordinatorCommand> queue;
    /// <summary>
    /// Cancelled only by disposal, and only when the actor has not finished within
    /// installJoinBudget after the writer was completed.
    /// </summary>
    private readonly CancellationTokenSource actorLifetime = new();
    private readonly Task actor;
    /// <summary>
    /// Caps how long a stop, disconnect or disposal waits for an in-flight install; it also bounds
    /// emergency stop, disposal cleanup and the wait for the actor to exit.
    /// </summary>
    private readonly TimeSpan installJoinBudget;
    /// <summary>
    /// Serializes CleanupAsync between the actor and background reconciliation or emergency stop,
    /// which would otherwise run cleanup against the same state at once.
    /// </summary>
    private readonly SemaphoreSlim cleanupGate = new(1, 1);
    private readonly object requestLock = new();
    /// <summary>
    /// Guards reading and invalidating activeConnect against the owner-monitor callback, and guards
    /// the single lateCompletionTask slot.
    /// </summary>
    private readonly object connectLock = new();
    private readonly object disposeLock = new();
    /// <summary>
    /// Results per connect request id, pending and completed; pending entries are never evicted,
    /// and completed ones are evicted oldest first past CompletedRequestLimit.
    /// </summary>
    private readonly Dictionary<Guid, RequestEntry> requestResults = new();
    private readonly LinkedList<Guid> completedRequests = new();
    private const int CompletedRequestLimit = 128;
    private Task? disposalTask;
    /// <summary>
    /// Holds at most one background reconciliation; a new one starts only after the previous one
    /// has completed.
    /// </summary>
    private Task? lateCompletionTask;

    /// <summary>
    /// The last known runtime state, read by every handler; PersistCleanupFailureAsync updates it
    /// before the save, so it can hold a state that did not reach the store.
    /// </summary>
    private RuntimeState state;
    private volatile bool accepting;
    /// <summary>
    /// Once set, the actor answers IntakeStopped to every queued command except Stop and install
    /// notifications.
    /// </summary>
    private volatile bool stopping;
    private bool started;
    /// <summary>
    /// Shared by the actor, background tasks and the owner callback, so it changes through
    /// Interlocked. Startup seeds it from the persisted state.
    /// </summary>
    private long generation;
    /// <summary>
    /// The install currently in flight, or null; it is volatile because background tasks and the
    /// owner callback read it.
    /// </summary>
    private volatile ActiveConnect? activeConnect;
    private IDisposable? ownerSubscription;

    public TunnelCoordinator(IRuntimeStateStore stateStore, IPrivilegedTunnelOperations operations, IOwnerProcessMonitor ownerMonitor, IClock clock, int queueCapacity = 32, TimeSpan? installJoinBudget = null)
    {
        if (queueCapacity < 1) throw new ArgumentOutOfRangeException(nameof(queueCapacity));
        this.stateStore = stateStore; this.operations = operations; this.ownerMonitor = ownerMonitor; this.clock = clock;
        this.installJoinBudget = installJoinBudget ?? TimeSpan.FromSeconds(2);
        if (this.installJoinBudget <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(installJoinBudget));
        // Until StartAsync loads the persisted state, the coordinator reports a fail-closed
        // NotStarted state.
        state = RuntimeState.FailClosed("NotStarted", clock.UtcNow);
        // Submit uses TryWrite, so a full queue fails a command at once with QueueFull; only
        // StopAsync waits for space. Continuations are not run synchronously, so the actor does
        // not resume on a writer's thread.
        queue = Channel.CreateBounded<CoordinatorCommand>(new BoundedChannelOptions(queueCapacity) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait, AllowSynchronousContinuations = false });
        accepting = true;
        // The actor starts at construction, but Submit rejects every command except startup until
        // startup has run.
        actor = RunActorAsync();
    }

    /// <summary>
    /// Set from startup's cleanup result and cleared by stop, disposal, owner exit, install join
    /// timeouts and owner-monitor disposal failures; late reconciliation can set it again.
    /// </summary>
    public bool ListenerMayOpen { get; private set; }
    public Task<CoordinatorResult> StartAsync(CancellationToken cancellationToken) => Submit(new StartupCommand(cancellationToken), allowBeforeStart: true);
    /// <summary>
    /// A fresh id per call means this overload never matches a cached earlier request.
    /// </summary>
    public Task<CoordinatorResult> ConnectAsync(ConnectPayload payload, OwnerProcessIdentity owner, CancellationToken cancellationToken)
        => ConnectAsync(Guid.NewGuid(), payload, owner, cancellationToken);
    public Task<CoordinatorResult> ConnectAsync(Guid requestId, ConnectPayload payload, OwnerProcessIdentity owner, CancellationToken cancellationToken)
        => ConnectCore(requestId, payload, owner, cancellationToken);
    public Task<CoordinatorResult> ConnectTransportProfileAsync(Guid requestId, ConnectTransportProfilePayload payload, OwnerProcessIdentity owner, CancellationToken cancellationToken)
        => ConnectCore(requestId, payload, owner, cancellationToken);

    /// <summary>
    /// Makes connect idempotent per request id: a retry with the same id and the same payload and
    /// owner gets the same task, while a different payload under that id is refused.
    /// </summary>
    private Task<CoordinatorResult> ConnectCore(Guid requestId, IPrivilegedPayload payload, OwnerProcessIdentity owner, CancellationToken cancellationToken)
    {
        // An empty id is refused before queuing and is never recorded.
        if (requestId == Guid.Empty)
            return Task.FromResult(CoordinatorResult.Failed(state.Phase.ToString(), "InvalidRequestId"));
        // Computed outside the lock; an unsupported payload type throws here, to the caller,
        // rather than producing a failed result.
        var commitment = ComputeRequestCommitment(payload, owner);
        lock (requestLock)
        {
            if (requestResults.TryGetValue(requestId, out var existing))
            {
                // The stored and new commitments are compared in constant time; a mismatch leaves
                // the stored entry untouched.
                if (!CryptographicOperations.FixedTimeEquals(existing.Commitment, commitment))
                    return Task.FromResult(CoordinatorResult.Failed("InvalidRequest", "RequestIdConflict"));
                TouchCompletedRequest(existing);
                return existing.Task;
            }
            var task = Submit(new ConnectCommand(requestId, payload, owner, cancellationToken));
            // A connect the full queue refused never ran: a retry with the same id may still run it.
            if (task.IsCompletedSuccessfully && task.Result.ErrorCode == "QueueFull") return task;
            // Other immediate refusals, such as IntakeStopped or NotStarted, are recorded like any
            // result, so a retry with the same id gets the same answer.
            var entry = new RequestEntry(commitment, task);
            requestResults.Add(requestId, entry);
            // Registers the finished request for eviction. If the task is already complete, this
            // may run inline while this thread still holds requestLock, which the reentrant
            // Monitor lock permits.
            _ = task.ContinueWith(
                _ => MarkRequestCompleted(requestId, entry),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return task;
        }
    }

    /// <summary>
    /// Hashes the exact payload type name, a zero byte, the payload serialized as JSON with that
    /// type, another zero byte, and the owner as JSON. The type tag keeps the two payload types
    /// apart even if their JSON were equal, and the separators keep field boundaries from shifting.
    /// </summary>
    private static byte[] ComputeRequestCommitment(IPrivilegedPayload payload, OwnerProcessIdentity owner)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var type = payload.GetType();
        // The runtime type must match exactly, so subclasses of either payload type are rejected.
        if (type != typeof(ConnectPayload) && type != typeof(ConnectTransportProfilePayload))
            throw new ArgumentException("Unsupported connect payload type.", nameof(payload));
        var tag = Encoding.UTF8.GetBytes(type.FullName!);
        var encodedPayload = JsonSerializer.SerializeToUtf8Bytes(payload, type);
        var encodedOwner = JsonSerializer.SerializeToUtf8Bytes(owner);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(tag);
        hash.AppendData(new byte[] { 0 });
        hash.AppendData(encodedPayload);
        hash.AppendData(new byte[] { 0 });
        hash.AppendData(encodedOwner);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Appends the id to the tail of the completed list and evicts from the head while the list is
    /// longer than 128. For example, the 129th completion evicts the oldest completed id, while
    /// pending requests stay.
    /// </summary>
    private void MarkRequestCompleted(Guid requestId, RequestEntry entry)
    {
        lock (requestLock)
        {
            // Skips entries that were already removed, or whose id now maps to a different entry.
            if (!requestResults.TryGetValue(requestId, out var current) || !ReferenceEquals(current, entry))
                return;
            entry.CompletedNode = completedRequests.AddLast(requestId);
            while (completedRequests.Count > CompletedRequestLimit)
            {
                var oldest = completedRequests.First!;
                completedRequests.RemoveFirst();
                // Only removes the dictionary entry when it still points at the evicted node.
                if (requestResults.TryGetValue(oldest.Value, out var oldEntry) &&
                    ReferenceEquals(oldEntry.CompletedNode, oldest))
                {
                    requestResults.Remove(oldest.Value);
                }
            }
        }
    }

    /// <summary>
    /// Moves a completed entry to the tail so a request that keeps being retried is evicted last;
    /// pending entries have no node and are left alone.
    /// </summary>
    private void TouchCompletedRequest(RequestEntry entry)
    {
        if (entry.CompletedNode is null)
            return;
        // Callers hold `requestLock`, which serializes all list mutation.
        completedRequests.Remove(entry.CompletedNode);
        completedRequests.AddLast(entry.CompletedNode);
    }
    public Task<CoordinatorResult> DisconnectAsync(CancellationToken cancellationToken) => Submit(new DisconnectCommand(cancellationToken));
    /// <summary>
    /// Reconcile and disconnect share HandleCleanupCommandAsync and differ only in the status
    /// reported on success.
    /// </summary>
    public Task<CoordinatorResult> ReconcileAsync(CancellationToken cancellationToken) => Submit(new ReconcileCommand(cancellationToken));
    public Task<CoordinatorResult> StatusAsync(CancellationToken cancellationToken) => Submit(new StatusCommand(cancellationToken));

    /// <summary>
    /// Closes intake before queuing the stop, so new submissions fail and already queued commands
    /// are answered IntakeStopped. The stop itself may wait for queue space within the host budget.
    /// </summary>
    public async Task<CoordinatorResult> StopAsync(CancellationToken hostStopBudget)
    {
        accepting = false; stopping = true; ListenerMayOpen = false;
        var command = new StopCommand(hostStopBudget);
        try
        {
            await queue.Writer.WriteAsync(command, hostStopBudget).ConfigureAwait(false);
            return await command.Completion.Task.WaitAsync(hostStopBudget).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ChannelClosedException)
        {
            // When the budget runs out or the channel is closed, an emergency stop runs outside
            // the actor. It is waited on for at most installJoinBudget and otherwise left running
            // with its exceptions observed.
            var emergency = EmergencyStopAsync();
            try { await emergency.WaitAsync(installJoinBudget).ConfigureAwait(false); }
            catch (TimeoutException) { _ = ObserveBackgroundAsync(emergency); }
            // The result is reported as durable when the state is already Clean, or else when the
            // failure record was saved; the stop is still reported as failed either way.
            var durable = state.Phase == RuntimePhase.Clean
                || await PersistCleanupFailureAsync("StopBudgetExceeded").ConfigureAwait(false);
            return CoordinatorResult.Failed("CleanupFailed", "StopBudgetExceeded", durable);
        }
    }

    /// <summary>
    /// Checks run in order: intake closed, not started (unless allowed), then queue full. A command
    /// refused here is completed at once and never reaches the actor.
    /// </summary>
    private Task<CoordinatorResult> Submit(CoordinatorCommand command, bool allowBeforeStart = false)
    {
        if (!accepting) return Task.FromResult(CoordinatorResult.Failed(state.Phase.ToString(), "IntakeStopped"));
        if (!allowBeforeStart && !started) return Task.FromResult(CoordinatorResult.Failed("NotStarted", "NotStarted"));
        if (!queue.Writer.TryWrite(command)) command.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "QueueFull"));
        return command.Completion.Task;
    }

    /// <summary>
    /// Handles one command at a time. A cancellation is reported as Canceled only when it came from
    /// that command's own token, and any other exception becomes CoordinatorFailure; because
    /// Complete keeps the first result, an answer a handler already gave is not replaced.
    /// </summary>
    private async Task RunActorAsync()
    {
        try
        {
            await foreach (var command in queue.Reader.ReadAllAsync(actorLifetime.Token).ConfigureAwait(false))
            {
                try
                {
                    // During a stop only Stop and install notifications get through, so an install
                    // that finishes late can still be reconciled.
                    if (stopping && command is not StopCommand && command is not InstallCompletedCommand)
                    {
                        command.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "IntakeStopped"));
                        continue;
                    }
                    await DispatchAsync(command).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (command.RequestCancellation.IsCancellationRequested)
                {
                    command.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "Canceled"));
                }
                catch
                {
                    command.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "CoordinatorFailure"));
                }
                // Delivers an install notification that found the queue full. It only runs after
                // some later command has been read.
                await HandlePendingInstallNotificationAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (actorLifetime.IsCancellationRequested) { }
        finally
        {
            // Answers whatever is still queued when the loop ends, so no caller waits forever.
            while (queue.Reader.TryRead(out var remaining))
                remaining.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "IntakeStopped"));
        }
    }

    private Task DispatchAsync(CoordinatorCommand command) => command switch
    {
        StartupCommand c => HandleStartupAsync(c),
        ConnectCommand c => HandleConnectAsync(c),
        InstallCompletedCommand c => HandleInstallCompletedAsync(c),
        DisconnectCommand c => HandleCleanupCommandAsync(c, "Disconnected"),
        ReconcileCommand c => HandleCleanupCommandAsync(c, "Clean"),
        OwnerExitedCommand c => HandleOwnerExitAsync(c),
        StatusCommand c => CompleteStatus(c),
        StopCommand c => HandleStopAsync(c),
        _ => Task.CompletedTask,
    };

    private Task CompleteStatus(StatusCommand command)
    { command.Complete(CoordinatorResult.Ok(state.Phase.ToString())); return Task.CompletedTask; }

    /// <summary>
    /// Repeated startups only report the current phase. The first one loads the persisted state and
    /// continues the generation from it, then runs a full cleanup so anything left by an earlier
    /// run is reconciled.
    /// </summary>
    private async Task HandleStartupAsync(StartupCommand command)
    {
        if (started) { command.Complete(CoordinatorResult.Ok(state.Phase.ToString())); return; }
        // If loading throws, started stays false and the actor reports the failure, so startup can
        // be tried again.
        state = await stateStore.LoadAsync(command.RequestCancellation).ConfigureAwait(false);
        generation = state.Generation;
        var reconciliation = await CleanupAsync("Startup", command.RequestCancellation, false).ConfigureAwait(false);
        // started is set even when the cleanup failed, so later commands are accepted, but
        // listeners stay closed.
        started = true;
        // Startup success qualifies listener opening.
        ListenerMayOpen = reconciliation.Success;
        command.Complete(reconciliation);
    }

    private async Task HandleConnectAsync(ConnectCommand command)
    {
        // A connect needs a Clean state and no install in flight; the payload reference is dropped
        // on every refusal path.
        if (state.Phase != RuntimePhase.Clean || activeConnect is not null)
        { command.ClearPayload(); command.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "CleanupRequired")); return; }
        var nextGeneration = Interlocked.Increment(ref generation);
        // Installing is persisted before any side effect, so a crash mid-install leaves a record
        // that forces cleanup on the next startup.
        var installing = new RuntimeState(RuntimeState.CurrentVersion, RuntimePhase.Installing, command.RequestId, nextGeneration, command.Owner, null, null, RetryCount: 0, FailureCode: null, UpdatedAtUtc: clock.UtcNow);
        try { await stateStore.SaveAsync(installing, command.RequestCancellation).ConfigureAwait(false); state = installing; }
        catch { command.ClearPayload(); state = RuntimeState.FailClosed("InstallingStateWriteFailed", clock.UtcNow) with { Generation = nextGeneration }; command.Complete(CoordinatorResult.Failed("CleanupFailed", "StateWriteFailed")); return; }

        // Linked to the request's token, and also cancelled by invalidation and owner exit.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(command.RequestCancellation);
        var connect = new ActiveConnect(nextGeneration, command.RequestId, command, linked);
        activeConnect = connect;
        try
        {
            if (!TryDisposeOwnerSubscription()) throw new InvalidOperationException("Owner monitor disposal failed.");
            // The callback captures this install's generation, so QueueOwnerExit can drop
            // callbacks from an earlier owner.
            ownerSubscription = ownerMonitor.Watch(command.Owner, () => QueueOwnerExit(nextGeneration));
        }
        catch
        {
            activeConnect = null; linked.Dispose(); command.ClearPayload();
            // Cleanup after a failed watch runs without the request's token, so the caller's
            // cancellation cannot cut it short.
            var cleanup = await CleanupAsync("OwnerWatchFailed", CancellationToken.None, false).ConfigureAwait(false);
            command.Complete(cleanup.Success ? CoordinatorResult.Failed("Clean", "OwnerMonitorFailed") : cleanup);
            return;
        }

        // The payload is taken exactly once, here; every other path only clears it.
        var payload = command.TakePayload();
        // The install runs on the thread pool, so the actor can keep handling commands such as
        // Stop and Disconnect. The connect's caller is answered later, by the completion handler
        // or by an invalidation.
        _ = Task.Run(() => ExecuteInstallAndCompleteAsync(connect, payload));
        _ = NotifyInstallCompletionAsync(connect);
    }

    /// <summary>
    /// RunInstallCoreAsync sets Result before InstallCompletion is set, so anything awaiting
    /// InstallTask can read Result.
    /// </summary>
    private async Task ExecuteInstallAndCompleteAsync(
        ActiveConnect connect,
        IPrivilegedPayload payload)
    {
        var result = await RunInstallCoreAsync(connect, payload).ConfigureAwait(false);
        connect.InstallCompletion.TrySetResult(result);
    }

    /// <summary>
    /// Picks the operation by payload type. A transport-profile payload needs operations that
    /// implement IServiceOwnedTunnelOperations, and otherwise fails with
    /// TransportProfileUnavailable. Exceptions become failed results, so InstallTask completes with
    /// a result instead of faulting.
    /// </summary>
    private async Task<TunnelOperationResult> RunInstallCoreAsync(
        ActiveConnect connect,
        IPrivilegedPayload payload)
    {
        TunnelOperationResult result;
        try
        {
            result = payload switch
            {
                ConnectPayload connectPayload =>
                    await operations.InstallAndConfirmAsync(
                            connect.OperationId,
                            connectPayload,
                            connect.Cancellation.Token)
                        .ConfigureAwait(false),
                ConnectTransportProfilePayload profilePayload when operations is IServiceOwnedTunnelOperations serviceOwned =>
                    await serviceOwned.InstallProfileAndConfirmAsync(
                            connect.OperationId,
                            profilePayload,
                            connect.Command.Owner,
                            connect.Cancellation.Token)
                        .ConfigureAwait(false),
                _ => TunnelOperationResult.Failed("TransportProfileUnavailable"),
            };
        }
        catch (OperationCanceledException)
            when (connect.Cancellation.IsCancellationRequested)
        {
            result = TunnelOperationResult.Failed("Canceled");
        }
        catch
        {
            result = TunnelOperationResult.Failed("InstallFailed");
        }

        connect.Result = result;
        return result;
    }

    /// <summary>
    /// Queues the completion once the install ends. TryWrite fails when the queue is full or its
    /// writer is completed; the flag then lets the actor pick the notification up after its next
    /// command.
    /// </summary>
    private async Task NotifyInstallCompletionAsync(ActiveConnect connect)
    {
        await connect.InstallTask.ConfigureAwait(false);
        var notification = new InstallCompletedCommand(
            connect.Generation,
            connect.Result!);
        // A bounded queue can legitimately be full during an unrelated cleanup
        // round; rechecking keeps post-timeout reconciliation live.
        if (!queue.Writer.TryWrite(notification))
            connect.NotificationPending = true;
    }

    /// <summary>
    /// Only looks at the current activeConnect; the flag is cleared before handling, so the
    /// notification is handled at most once.
    /// </summary>
    private async Task HandlePendingInstallNotificationAsync()
    {
        var connect = activeConnect;
        if (connect is null || !connect.NotificationPending ||
            !connect.InstallTask.IsCompleted)
        {
            return;
        }
        connect.NotificationPending = false;
        await HandleInstallCompletedAsync(
                new InstallCompletedCommand(
                    connect.Generation,
                    connect.Result!))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Has three outcomes: reconcile an install that was already marked for reconciliation, ignore
    /// a stale report, or confirm and persist Running, cleaning up on any doubt.
    /// </summary>
    private async Task HandleInstallCompletedAsync(InstallCompletedCommand command)
    {
        var late = activeConnect;
        // An install marked for reconciliation (after a join timeout) is cleaned up here if the
        // actor wins TryBeginReconciliation; otherwise ReconcileLateCompletionAsync owns it.
        if (late is not null && late.RequiresReconciliation && late.Generation == command.Generation)
        {
            if (!late.TryBeginReconciliation()) { command.Complete(CoordinatorResult.Ok("ReconciliationOwned")); return; }
            activeConnect = null;
            var lateCleanup = await CleanupAsync("LateInstallReconciliation", CancellationToken.None, true, late.Result?.Artifacts).ConfigureAwait(false);
            ListenerMayOpen = lateCleanup.Success && !stopping;
            late.Cancellation.Dispose();
            command.Complete(CoordinatorResult.Ok("Reconciled"));
            return;
        }
        // Stale when the active install changed or the counter moved. For example, an install
        // started at generation 5 followed by a disconnect (now 6 or more) is reported
        // StaleIgnored.
        if (activeConnect is null || activeConnect.Generation != command.Generation || generation != command.Generation) { command.Complete(CoordinatorResult.Ok("StaleIgnored")); return; }
        var connect = activeConnect;
        // A failed install, or one with no artifacts, is cleaned using whatever artifacts it
        // reported, falling back to the persisted ones. On success the caller gets the install's
        // own error code.
        if (!command.Result.Success || command.Result.Artifacts is null)
        {
            activeConnect = null;
            var cleanup = await CleanupAsync("InstallFailed", CancellationToken.None, false, command.Result.Artifacts).ConfigureAwait(false);
            connect.Command.Complete(cleanup.Success ? CoordinatorResult.Failed("Clean", command.Result.ErrorCode ?? "InstallFailed") : cleanup);
            connect.Cancellation.Dispose(); command.Complete(CoordinatorResult.Ok("Handled"));
            return;
        }

        TunnelObservation observation;
        // Exceptions from ObserveAsync do not escape; the check below decides from the observation
        // built in the catch.
        try { observation = await operations.ObserveAsync(command.Result.Artifacts, connect.Cancellation.Token).ConfigureAwait(false); }
        catch { observation = new TunnelObservation(true, true, true, false, clock.UtcNow); }
        if (!observation.IsConfirmedRunning || IsInvalidated(connect, command.Generation))
        {
            if (!connect.TryBeginReconciliation()) { command.Complete(CoordinatorResult.Ok("ReconciliationOwned")); return; }
            activeConnect = null;
            var cleanup = await CleanupAsync("RunningNotConfirmed", CancellationToken.None, false, command.Result.Artifacts).ConfigureAwait(false);
            connect.Command.Complete(cleanup.Success ? CoordinatorResult.Failed("Clean", "RunningNotConfirmed") : cleanup);
            connect.Cancellation.Dispose(); command.Complete(CoordinatorResult.Ok("Handled")); return;
        }
        var running = state with { Phase = RuntimePhase.Running, Artifacts = command.Result.Artifacts, Observation = observation, UpdatedAtUtc = clock.UtcNow };
        try
        {
            // Checked again just before persisting, because the owner callback and invalidation
            // run on other threads and can mark the install at any moment.
            if (IsInvalidated(connect, command.Generation))
            {
                if (!connect.TryBeginReconciliation()) { command.Complete(CoordinatorResult.Ok("ReconciliationOwned")); return; }
                activeConnect = null;
                var superseded = await CleanupAsync("InvalidatedBeforeRunningPersist", CancellationToken.None, false, command.Result.Artifacts).ConfigureAwait(false);
                connect.Command.Complete(superseded.Success ? CoordinatorResult.Failed("Clean", "Superseded") : superseded);
                connect.Cancellation.Dispose(); command.Complete(CoordinatorResult.Ok("Handled")); return;
            }
            // Saved with the caller's token; a cancelled or failed save falls into the cleanup
            // below.
            await stateStore.SaveAsync(running, connect.Command.RequestCancellation).ConfigureAwait(false);
            state = running; connect.Command.Complete(CoordinatorResult.Ok("Running"));
        }
        catch
        {
            var cleanup = await CleanupAsync("RunningStateWriteFailed", CancellationToken.None, false, command.Result.Artifacts).ConfigureAwait(false);
            connect.Command.Complete(cleanup.Success ? CoordinatorResult.Failed("Clean", "RunningStateWriteFailed") : cleanup);
        }
        activeConnect = null; connect.Cancellation.Dispose(); command.Complete(CoordinatorResult.Ok("Handled"));
    }

    /// <summary>
    /// Example: an install at generation 7 counts as invalidated once it is marked for
    /// reconciliation, its token is cancelled, or the counter reads anything but 7.
    /// </summary>
    private bool IsInvalidated(ActiveConnect connect, long expectedGeneration)
        => connect.RequiresReconciliation || connect.Cancellation.IsCancellationRequested || Interlocked.Read(ref generation) != expectedGeneration;

    private async Task HandleCleanupCommandAsync(CoordinatorCommand command, string successStatus)
    {
        // A repeated read-only observation must not touch an already-clean
        // state, yet must still reconcile ambiguous/late ownership.
        if (command is ReconcileCommand && state.Phase == RuntimePhase.Clean && activeConnect is null)
        {
            command.Complete(CoordinatorResult.Ok("Clean"));
            return;
        }
        // Any install in flight is answered Superseded right away and cancelled before cleanup.
        var connect = InvalidateConnect("Superseded");
        // On a join timeout, JoinInstallAsync has already recorded the failure and scheduled late
        // reconciliation.
        if (!await JoinInstallAsync(connect, command.RequestCancellation).ConfigureAwait(false)) { command.Complete(CoordinatorResult.Failed("CleanupFailed", "InstallJoinTimeout")); return; }
        if (connect is not null) { activeConnect = null; connect.Cancellation.Dispose(); }
        // Cleanup uses the caller's token as its budget, and the artifacts come from the
        // superseded install if it produced any.
        var result = await CleanupAsync(successStatus, command.RequestCancellation, false, connect?.Result?.Artifacts).ConfigureAwait(false);
        command.Complete(result.Success ? CoordinatorResult.Ok(successStatus) : result);
    }

    /// <summary>
    /// QueueOwnerExit has already filtered stale exits and marked a matching install; this handler
    /// does not check the generation against the persisted state again.
    /// </summary>
    private async Task HandleOwnerExitAsync(OwnerExitedCommand command)
    {
        var connect = activeConnect;
        if (connect?.Generation == command.Generation && connect.RequiresReconciliation)
        {
            // If the join times out, the late reconciliation scheduled by JoinInstallAsync takes
            // over; if TryBeginReconciliation loses, another path already owns the cleanup.
            if (await JoinInstallAsync(connect, CancellationToken.None).ConfigureAwait(false) && connect.TryBeginReconciliation())
            {
                activeConnect = null; var cleanup = await CleanupAsync("OwnerExited", CancellationToken.None, false, connect.Result?.Artifacts).ConfigureAwait(false);
                if (!cleanup.Success) await PersistCleanupFailureAsync(cleanup.ErrorCode ?? "OwnerExitCleanupFailed").ConfigureAwait(false);
                connect.Cancellation.Dispose();
            }
        }
        else
        {
            var cleanup = await CleanupAsync("OwnerExited", CancellationToken.None, false).ConfigureAwait(false);
            if (!cleanup.Success) await PersistCleanupFailureAsync(cleanup.ErrorCode ?? "OwnerExitCleanupFailed").ConfigureAwait(false);
        }
        command.Complete(CoordinatorResult.Ok("Handled"));
    }

    /// <summary>
    /// Joins any install within the host budget, capped by installJoinBudget, and then cleans up
    /// with a side effect that is not cancelled, waiting only as long as the host budget allows.
    /// </summary>
    private async Task HandleStopAsync(StopCommand command)
    {
        var connect = InvalidateConnect("ServiceStopping");
        if (!await JoinInstallAsync(connect, command.RequestCancellation).ConfigureAwait(false))
        {
            var durable = await PersistCleanupFailureAsync("InstallJoinTimeout").ConfigureAwait(false);
            command.Complete(CoordinatorResult.Failed("CleanupFailed", "StopBudgetExceeded", durable)); return;
        }
        activeConnect = null;
        if (connect is not null) connect.Cancellation.Dispose();
        var result = await CleanupAsync("Stopped", command.RequestCancellation, true, connect?.Result?.Artifacts).ConfigureAwait(false);
        command.Complete(result.Success ? CoordinatorResult.Ok("Stopped") : result);
    }

    /// <summary>
    /// Cancels the install first, then waits for whichever runs out first, the supplied token or
    /// installJoinBudget. For example, with a budget of 2 s and a host token of 10 s, it waits at
    /// most 2 s.
    /// </summary>
    private async Task<bool> JoinInstallAsync(ActiveConnect? connect, CancellationToken suppliedBudget)
    {
        if (connect is null) return true;
        TryCancel(connect.Cancellation);
        using var fixedBudget = CancellationTokenSource.CreateLinkedTokenSource(suppliedBudget);
        fixedBudget.CancelAfter(installJoinBudget);
        try { await connect.InstallTask.WaitAsync(fixedBudget.Token).ConfigureAwait(false); return true; }
        catch (OperationCanceledException)
        {
            // On timeout the install is marked so that its eventual completion is reconciled
            // rather than persisted as Running.
            connect.RequiresReconciliation = true; ListenerMayOpen = false;
            await PersistCleanupFailureAsync("InstallJoinTimeout").ConfigureAwait(false);
            EnsureLateReconciliation(connect);
            return false;
        }
    }

    /// <summary>
    /// Starts a late reconciliation only when no earlier late task is still running.
    /// </summary>
    private void EnsureLateReconciliation(ActiveConnect connect)
    {
        lock (connectLock)
        {
            if (lateCompletionTask is null or { IsCompleted: true })
                lateCompletionTask = ReconcileLateCompletionAsync(connect);
        }
    }

    /// <summary>
    /// Waits without a limit for the install to end, then races the actor's completion handler
    /// through TryBeginReconciliation, so only one of them cleans up.
    /// </summary>
    private async Task ReconcileLateCompletionAsync(ActiveConnect connect)
    {
        try
        {
            await connect.InstallTask.ConfigureAwait(false);
            if (!connect.TryBeginReconciliation()) return;
            // Clears activeConnect only if it still refers to this install.
            if (ReferenceEquals(activeConnect, connect)) activeConnect = null;
            var cleanup = await CleanupAsync("LateInstallReconciliation", CancellationToken.None, true, connect.Result?.Artifacts).ConfigureAwait(false);
            // A timed-out install can finish while service stop is in progress
            // or after the owner exited; new listeners must then remain closed.
            ListenerMayOpen = cleanup.Success && !stopping && !connect.OwnerExited;
            if (!cleanup.Success)
                await PersistCleanupFailureAsync(cleanup.ErrorCode ?? "LateCleanupFailed").ConfigureAwait(false);
        }
        catch
        {
            await PersistCleanupFailureAsync("LateCleanupFailed").ConfigureAwait(false);
        }
        finally
        {
            connect.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Persists Cleaning, asks the operations to reconcile, requires proof of a clean state,
    /// disposes the owner watch, and then persists Clean. Every failure path records CleanupFailed
    /// and reports whether that record was saved.
    /// </summary>
    private async Task<CoordinatorResult> CleanupAsync(
        string reason,
        CancellationToken budget,
        bool nonCancelableSideEffect,
        TunnelArtifacts? artifactOverride = null)
    {
        // The gate is taken without a token, so a budget never skips a cleanup merely because it
        // was waiting.
        await cleanupGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Each attempt takes a new generation, which makes any notification from before it
            // stale; RetryCount grows by one on each attempt.
            var cleanupGeneration = Interlocked.Increment(ref generation);
            var cleaning = state with { Phase = RuntimePhase.Cleaning, Generation = cleanupGeneration, RetryCount = state.RetryCount + 1, FailureCode = null, UpdatedAtUtc = clock.UtcNow };
            try { await stateStore.SaveAsync(cleaning, budget).ConfigureAwait(false); state = cleaning; }
            catch
            { state = cleaning with { Phase = RuntimePhase.CleanupFailed, FailureCode = "CleaningStateWriteFailed", UpdatedAtUtc = clock.UtcNow }; var durable = await PersistCleanupFailureAsync("CleaningStateWriteFailed").ConfigureAwait(false); return CoordinatorResult.Failed("CleanupFailed", "StateWriteFailed", durable); }

            TunnelOperationResult operationResult;
            try
            {
                // With nonCancelableSideEffect, the operation gets no token and only the wait is
                // bounded by the budget; if the budget expires, the operation keeps running while
                // StopBudgetExceeded is recorded.
                var reconciliation = operations.ReconcileToCleanAsync(artifactOverride ?? state.Artifacts, nonCancelableSideEffect ? CancellationToken.None : budget);
                operationResult = nonCancelableSideEffect ? await reconciliation.WaitAsync(budget).ConfigureAwait(false) : await reconciliation.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (budget.IsCancellationRequested)
            { var durable = await PersistCleanupFailureAsync("StopBudgetExceeded").ConfigureAwait(false); return CoordinatorResult.Failed("CleanupFailed", "StopBudgetExceeded", durable); }
            catch { operationResult = TunnelOperationResult.Failed("CleanupFailed"); }

            // Success requires both a successful result and an observation that reports clean; a
            // missing observation counts as not proven.
            if (!operationResult.Success || operationResult.Observation?.IsClean != true)
            { var durable = await PersistCleanupFailureAsync(operationResult.ErrorCode ?? "CleanupNotProven").ConfigureAwait(false); return CoordinatorResult.Failed("CleanupFailed", operationResult.ErrorCode ?? "CleanupNotProven", durable); }

            // The owner watch is dropped only after cleanliness is proven.
            if (!TryDisposeOwnerSubscription())
            { var durable = await PersistCleanupFailureAsync("OwnerMonitorDisposeFailed").ConfigureAwait(false); return CoordinatorResult.Failed("CleanupFailed", "OwnerMonitorDisposeFailed", durable); }
            var clean = RuntimeState.Clean(cleanupGeneration, clock.UtcNow);
            try { await stateStore.SaveAsync(clean, nonCancelableSideEffect ? CancellationToken.None : budget).ConfigureAwait(false); state = clean; return CoordinatorResult.Ok(reason); }
            catch { var durable = await PersistCleanupFailureAsync("CleanStateWriteFailed").ConfigureAwait(false); return CoordinatorResult.Failed("CleanupFailed", "CleanStateWriteFailed", durable); }
        }
        finally { cleanupGate.Release(); }
    }

    /// <summary>
    /// Updates the in-memory state before saving, so it reports CleanupFailed even if the save
    /// fails. The save ignores all budgets, and the return value says whether it was saved.
    /// </summary>
    private async Task<bool> PersistCleanupFailureAsync(string code)
    {
        var failed = state with { Phase = RuntimePhase.CleanupFailed, FailureCode = code, UpdatedAtUtc = clock.UtcNow };
        state = failed;
        try { await stateStore.SaveAsync(failed, CancellationToken.None).ConfigureAwait(false); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Bumps the generation even when no install is in flight, which turns any pending owner-exit
    /// or install report stale. The install's caller is answered at once with CleanupRequired.
    /// </summary>
    private ActiveConnect? InvalidateConnect(string error)
    {
        lock (connectLock)
        {
            Interlocked.Increment(ref generation);
            var connect = activeConnect; if (connect is null) return null;
            connect.RequiresReconciliation = true; TryCancel(connect.Cancellation);
            connect.Command.Complete(CoordinatorResult.Failed("CleanupRequired", error));
            return connect;
        }
    }

    /// <summary>
    /// Runs on the owner monitor's thread. It acts on the install in flight for that generation, or
    /// on a persisted Running state with that generation; for example, an install that became
    /// Running at generation 7 is handled when the callback carries 7, and any other value is
    /// ignored.
    /// </summary>
    private void QueueOwnerExit(long watchedGeneration)
    {
        ActiveConnect? ownerConnect;
        lock (connectLock)
        {
            ownerConnect = activeConnect;
            if (ownerConnect?.Generation == watchedGeneration)
            {
                ownerConnect.OwnerExited = true;
                ownerConnect.RequiresReconciliation = true;
                TryCancel(ownerConnect.Cancellation);
                ownerConnect.Command.Complete(CoordinatorResult.Failed("CleanupRequired", "OwnerExited"));
            }
            else if (state.Phase != RuntimePhase.Running || state.Generation != watchedGeneration)
            {
                return;
            }
            Interlocked.Increment(ref generation); ListenerMayOpen = false;
        }
        var command = new OwnerExitedCommand(watchedGeneration);
        // If the queue is full, the exit is reconciled in the background so it is not lost.
        if (!queue.Writer.TryWrite(command))
        {
            command.Complete(CoordinatorResult.Failed(state.Phase.ToString(), "QueueFull"));
            if (ownerConnect is not null)
                EnsureLateReconciliation(ownerConnect);
            else
                EnsureOwnerExitReconciliation();
        }
    }

    /// <summary>
    /// Shares the single late-task slot with install reconciliation, so it starts only when that
    /// slot is free.
    /// </summary>
    private void EnsureOwnerExitReconciliation()
    {
        lock (connectLock)
        {
            if (lateCompletionTask is null or { IsCompleted: true })
                lateCompletionTask = ReconcileOwnerExitWithoutActiveConnectAsync();
        }
    }

    private async Task ReconcileOwnerExitWithoutActiveConnectAsync()
    {
        // Runs with no budget and closes listeners whether or not cleanup succeeded.
        var cleanup = await CleanupAsync("OwnerExited", CancellationToken.None, true).ConfigureAwait(false);
        ListenerMayOpen = false;
        if (!cleanup.Success)
            await PersistCleanupFailureAsync(cleanup.ErrorCode ?? "OwnerExitCleanupFailed").ConfigureAwait(false);
    }

    private bool TryDisposeOwnerSubscription()
    {
        // The field is cleared before Dispose, so a subscription whose disposal threw is not
        // retried.
        var subscription = ownerSubscription; ownerSubscription = null;
        if (subscription is null) return true;
        try { subscription.Dispose(); return true; }
        catch { ListenerMayOpen = false; return false; }
    }

    /// <summary>
    /// Awaits a task it does not otherwise wait for and discards its exceptions, so none go
    /// unobserved.
    /// </summary>
    private static async Task ObserveBackgroundAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// Runs outside the actor while it may be busy; cleanupGate serializes its cleanup with the
    /// actor's. One budget covers both the join and the cleanup.
    /// </summary>
    private async Task EmergencyStopAsync()
    {
        var connect = InvalidateConnect("ServiceStopping");
        using var budget = new CancellationTokenSource(installJoinBudget);
        if (!await JoinInstallAsync(connect, budget.Token).ConfigureAwait(false)) return;
        activeConnect = null;
        if (connect is not null) connect.Cancellation.Dispose();
        var result = await CleanupAsync("Stopped", budget.Token, true, connect?.Result?.Artifacts).ConfigureAwait(false);
        if (!result.Success) await PersistCleanupFailureAsync(result.ErrorCode ?? "StopAmbiguous").ConfigureAwait(false);
    }

    /// <summary>
    /// Concurrent and repeated calls share one disposal task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (disposeLock)
        {
            disposalTask ??= DisposeCoreAsync();
            return new ValueTask(disposalTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        accepting = false; stopping = true; ListenerMayOpen = false;
        var connect = InvalidateConnect("Disposed");
        using var budget = new CancellationTokenSource(installJoinBudget);
        // Cleanup runs only after a successful join; its result is not inspected here because
        // CleanupAsync records failures itself.
        if (await JoinInstallAsync(connect, budget.Token).ConfigureAwait(false))
        { activeConnect = null; if (connect is not null) connect.Cancellation.Dispose(); await CleanupAsync("Disposed", budget.Token, true, connect?.Result?.Artifacts).ConfigureAwait(false); }
        // Completing the writer lets the actor drain the queue and exit; if it does not exit
        // within installJoinBudget, its lifetime token is cancelled.
        queue.Writer.TryComplete();
        try
        {
            await actor.WaitAsync(installJoinBudget).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            actorLifetime.Cancel();
            try { await actor.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        // Detaching a wedged proof must not dispose resources it may still use.
        Task? retained;
        lock (connectLock) retained = lateCompletionTask;
        if (retained is not null && !retained.IsCompleted)
        {
            // While a late reconciliation is still running, the owner watch, the actor token and
            // the gate are released only after it ends, so DisposeAsync can return first.
            _ = FinalizeResourcesAfterAsync(retained);
            return;
        }
        await FinalizeResourcesAsync().ConfigureAwait(false);
    }

    private async Task FinalizeResourcesAfterAsync(Task retained)
    {
        await ObserveBackgroundAsync(retained).ConfigureAwait(false);
        await FinalizeResourcesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The owner watch is disposed before the gate and the token source; after this point no
    /// cleanup can take the gate.
    /// </summary>
    private async Task FinalizeResourcesAsync()
    {
        if (!TryDisposeOwnerSubscription())
            await PersistCleanupFailureAsync("OwnerMonitorDisposeFailed").ConfigureAwait(false);
        actorLifetime.Dispose(); cleanupGate.Dispose();
    }

    /// <summary>
    /// The connect token source may already be disposed by whichever path finished that install,
    /// and the owner callback can still arrive afterwards.
    /// </summary>
    private static void TryCancel(CancellationTokenSource cancellation)
    { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } }

    /// <summary>
    /// Per-install record shared by the actor, the install task, the late reconciliation and the
    /// owner callback; the flags are volatile because those threads write them.
    /// </summary>
    private sealed class ActiveConnect(long generation, Guid operationId, ConnectCommand command, CancellationTokenSource cancellation)
    {
        private int reconciliationStarted;
        public long Generation { get; } = generation;
        public Guid OperationId { get; } = operationId;
        public ConnectCommand Command { get; } = command;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        /// <summary>
        /// Continuations run asynchronously, so awaiters of InstallTask do not run on the
        /// installer's thread.
        /// </summary>
        public TaskCompletionSource<TunnelOperationResult> InstallCompletion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<TunnelOperationResult> InstallTask => InstallCompletion.Task;
        public TunnelOperationResult? Result { get; set; }
        public volatile bool RequiresReconciliation;
        public volatile bool NotificationPending;
        public volatile bool OwnerExited;

        /// <summary>
        /// The first caller gets true and all later callers get false; for example, when the actor
        /// and the late task both reach it, only one cleans up.
        /// </summary>
        public bool TryBeginReconciliation() => Interlocked.Exchange(ref reconciliationStarted, 1) == 0;
    }

    private sealed class RequestEntry(
        byte[] commitment,
        Task<CoordinatorResult> task)
    {
        public byte[] Commitment { get; } = commitment;
        public Task<CoordinatorResult> Task { get; } = task;
        /// <summary>
        /// Null while the request is pending, and set once the request joins the completed list.
        /// </summary>
        public LinkedListNode<Guid>? CompletedNode { get; set; }
    }

    /// <summary>
    /// Complete keeps only the first result. An early answer from an invalidation is therefore not
    /// replaced by a later handler, and continuations run asynchronously, away from the actor and
    /// any lock.
    /// </summary>
    private abstract class CoordinatorCommand(CancellationToken cancellation)
    {
        private int completed;
        public CancellationToken RequestCancellation { get; } = cancellation;
        public TaskCompletionSource<CoordinatorResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Complete(CoordinatorResult result) { if (Interlocked.Exchange(ref completed, 1) == 0) Completion.TrySetResult(result); }
    }
    private sealed class StartupCommand(CancellationToken cancellation) : CoordinatorCommand(cancellation);
    /// <summary>
    /// Holds the payload only until TakePayload or ClearPayload; a second TakePayload throws.
    /// </summary>
    private sealed class ConnectCommand(Guid requestId, IPrivilegedPayload payload, OwnerProcessIdentity owner, CancellationToken cancellation) : CoordinatorCommand(cancellation)
    {
        private IPrivilegedPayload? payload = payload;
        public Guid RequestId { get; } = requestId;
        public OwnerProcessIdentity Owner { get; } = owner;
        public IPrivilegedPayload TakePayload() => Interlocked.Exchange(ref payload, null) ?? throw new InvalidOperationException("Payload already consumed.");
        public void ClearPayload() => Interlocked.Exchange(ref payload, null);
    }
    private sealed class DisconnectCommand(CancellationToken cancellation) : CoordinatorCommand(cancellation);
    private sealed class ReconcileCommand(CancellationToken cancellation) : CoordinatorCommand(cancellation);
    private sealed class StatusCommand(CancellationToken cancellation) : CoordinatorCommand(cancellation);
    private sealed class StopCommand(CancellationToken cancellation) : CoordinatorCommand(cancellation);
    /// <summary>
    /// Internal notifications carry the generation they were created for and cannot be cancelled.
    /// </summary>
    private sealed class OwnerExitedCommand(long generation) : CoordinatorCommand(CancellationToken.None) { public long Generation { get; } = generation; }
    private sealed class InstallCompletedCommand(long generation, TunnelOperationResult result) : CoordinatorCommand(CancellationToken.None) { public long Generation { get; } = generation; public TunnelOperationResult Result { get; } = result; }
}
