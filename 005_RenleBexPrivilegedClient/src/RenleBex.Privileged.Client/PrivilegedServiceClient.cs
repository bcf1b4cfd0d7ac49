/*
 * Sends privileged requests to a service over a named pipe and returns each decoded response.
 * Every public operation builds a request with the protocol version and the caller's ID, then
 * hands it to SendAsync. SendAsync rejects IDs already in flight and takes a one-slot semaphore,
 * so exchanges run one at a time. It then waits for the pipe, connects, verifies the server,
 * writes one frame and reads one frame. Each phase has its own timeout inside an overall deadline,
 * and failures are classified, audited and followed by synchronous pipe cancellation. DisposeAsync
 * cancels pending work and waits for the running exchange to finish.
 */
using System.Runtime.InteropServices;
using RenleBex.Privileged.Protocol;
using Microsoft.Win32.SafeHandles;

namespace RenleBex.Privileged.Client;

public sealed record PrivilegedClientOptions
{
    public const string DefaultPipeName = @"\\.\pipe\RenleBex\TunnelService\v1";
    public string PipeName { get; init; } = DefaultPipeName;
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The 115 s default stays under the two-minute cap that ValidateTimeout enforces, and that cap
    /// is also the default OperationTimeout.
    /// </summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(115);
    public TimeSpan WriteTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan OperationTimeout { get; init; } = TimeSpan.FromMinutes(2);
}

public class PrivilegedClientException(ClientFailure failure) : Exception(failure.ToString()) { public ClientFailure Failure { get; } = failure; }
/// <summary>
/// The message appends the reason after a colon, so a default instance reads
/// "TrustUnresolved:Unspecified".
/// </summary>
public sealed class ServiceTrustException(ClientFailure failure = ClientFailure.TrustUnresolved, string reason = "Unspecified") : PrivilegedClientException(failure) { public string Reason { get; } = reason; public override string Message => $"{base.Message}:{Reason}"; }

public readonly record struct ClientAuditEvent(ClientAuditEventKind Kind, Guid RequestId, PrivilegedOperation Operation, ClientFailure Failure);

public sealed partial class PrivilegedServiceClient : IAsyncDisposable
{
    private readonly IPipeTransport transport;
    private readonly IServerTrustVerifier trust;
    private readonly PrivilegedClientOptions options;
    private readonly IClientAuditSink? audit;
    /// <summary>
    /// Serializes exchanges so at most one pipe conversation is open. DisposeAsync also takes it to
    /// wait out the current exchange.
    /// </summary>
    private readonly SemaphoreSlim singleFlight = new(1, 1);
    /// <summary>
    /// Linked into every operation token, so cancelling it in DisposeAsync ends in-flight and
    /// queued calls.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the IDs of in-flight calls, guarded by sync. An ID can be reused only after its call
    /// has fully finished.
    /// </summary>
    private readonly HashSet<Guid> requestIds = [];
    private readonly object sync = new();
    private static readonly TimeSpan MaximumTimeout = TimeSpan.FromMinutes(2);
    private bool disposed;

    /// <summary>
    /// Rejects null transport or trust, any timeout outside (0, 2 min], and a blank pipe name.
    /// </summary>
    public PrivilegedServiceClient(IPipeTransport transport, IServerTrustVerifier trust, PrivilegedClientOptions? options = null, IClientAuditSink? audit = null)
    { this.transport = transport ?? throw new ArgumentNullException(nameof(transport)); this.trust = trust ?? throw new ArgumentNullException(nameof(trust)); this.options = options ?? new(); this.audit = audit; ValidateTimeout(this.options.ConnectTimeout); ValidateTimeout(this.options.ReadTimeout); ValidateTimeout(this.options.WriteTimeout); ValidateTimeout(this.options.OperationTimeout); if (string.IsNullOrWhiteSpace(this.options.PipeName)) throw new ArgumentException(nameof(PrivilegedClientOptions.PipeName)); }
    public ValueTask<PrivilegedResponse> ConnectAsync(Guid requestId, ConnectPayload payload, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.Connect, payload), cancellationToken);
    public ValueTask<PrivilegedResponse> DisconnectAsync(Guid requestId, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.Disconnect, new DisconnectPayload()), cancellationToken);
    public ValueTask<PrivilegedResponse> StatusAsync(Guid requestId, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.Status, new StatusPayload()), cancellationToken);
    public ValueTask<PrivilegedResponse> ReconcileAsync(Guid requestId, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.Reconcile, new ReconcilePayload()), cancellationToken);
    public ValueTask<PrivilegedResponse> ConnectRealityAsync(Guid requestId, RealityConnectPayload payload, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.ConnectReality, payload), cancellationToken);
    public ValueTask<PrivilegedResponse> DisconnectRealityAsync(Guid requestId, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.DisconnectReality, new RealityDisconnectPayload()), cancellationToken);
    public ValueTask<PrivilegedResponse> RealityStatusAsync(Guid requestId, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.RealityStatus, new RealityStatusPayload()), cancellationToken);
    public ValueTask<PrivilegedResponse> ConnectTransportProfileAsync(Guid requestId, ConnectTransportProfilePayload payload, CancellationToken cancellationToken = default) => SendAsync(new(ProtocolCodec.Version, requestId, PrivilegedOperation.ConnectTransportProfile, payload), cancellationToken);

    private async ValueTask<PrivilegedResponse> SendAsync(PrivilegedRequest request, CancellationToken callerToken)
    {
        ThrowIfDisposed();
        // A duplicate in-flight ID throws before any audit event is recorded.
        lock (sync) if (!requestIds.Add(request.RequestId)) throw new ArgumentException(nameof(request));
        Audit(ClientAuditEventKind.RequestStarted, request, ClientFailure.None);
        // Ends on caller cancellation, on disposal, or after OperationTimeout. That deadline
        // covers the semaphore wait and every phase.
        CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(callerToken, lifetime.Token);
        operation.CancelAfter(options.OperationTimeout);
        ClientFailure failure = ClientFailure.None;
        IVerifiedServerLease? verified = null;
        try
        {
            // If this wait is cancelled, the exception leaves through the outer finally only. The
            // semaphore is then not released, and no RequestFailed event is recorded.
            await singleFlight.WaitAsync(operation.Token).ConfigureAwait(false);
            IPipeConnection? connection = null;
            try
            {
                // Encoding runs before any pipe work, so an encoding error is classified with no
                // connection and no lease.
                byte[] payload = EncodeRequest(request);
                await RunPhaseAsync(ct => transport.WaitAsync(options.PipeName, options.ConnectTimeout, ct), options.ConnectTimeout, ClientFailure.Connect, operation.Token, callerToken).ConfigureAwait(false);
                connection = await RunPhaseAsync(ct => transport.ConnectAsync(options.PipeName, options.ConnectTimeout, ct), options.ConnectTimeout, ClientFailure.Connect, operation.Token, callerToken).ConfigureAwait(false);
                // The lease returned here is kept until the outer finally. Whether it exists also
                // tells the classifier that trust had already been verified.
                verified = await RunPhaseAsync(ct => trust.VerifyAsync(connection, ct), options.ConnectTimeout, ClientFailure.TrustMismatch, operation.Token, callerToken).ConfigureAwait(false);
                Audit(ClientAuditEventKind.TrustVerified, request, ClientFailure.None);
                await RunPhaseAsync(ct => ProtocolFraming.WriteRequestFrameAsync(connection.Stream, payload, ct), options.WriteTimeout, ClientFailure.Write, operation.Token, callerToken).ConfigureAwait(false);
                byte[] responseBytes = await RunPhaseAsync(ct => ProtocolFraming.ReadResponseFrameAsync(connection.Stream, ct), options.ReadTimeout, ClientFailure.Read, operation.Token, callerToken).ConfigureAwait(false);
                // The response is decoded against the original request, not on its own.
                PrivilegedResponse response = PrivilegedResponseCodec.Decode(responseBytes, request);
                Audit(ClientAuditEventKind.RequestCompleted, request, ClientFailure.None);
                return response;
            }
            catch (Exception exception) when (failure == ClientFailure.None)
            {
                // Classifies only once, using whether the caller cancelled and whether
                // verification succeeded. It then rethrows the original exception unchanged.
                failure = ClientCleanupClassifier.Classify(callerToken.IsCancellationRequested, verified is not null, exception);
                throw;
            }
            finally
            {
                if (failure != ClientFailure.None) Audit(ClientAuditEventKind.RequestFailed, request, failure);
                // On failure the pipe is cancelled synchronously before the connection is
                // disposed.
                if (failure != ClientFailure.None) CancelPipeSynchronously(connection);
                if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
                // The semaphore is released only after the connection is disposed, so the next
                // exchange never overlaps this one's cleanup.
                singleFlight.Release();
            }
        }
        finally
        {
            // The lease is disposed after the semaphore is released. The request ID is removed
            // last, so it stays reserved until all cleanup is done.
            verified?.Dispose();
            operation.Dispose();
            lock (sync) requestIds.Remove(request.RequestId);
        }
    }

    /// <summary>
    /// Gives one phase its own timer, linked to the operation token. Only a cancellation caused by
    /// the phase timer becomes a TimeoutException named after the failure; caller or operation
    /// cancellations pass through. For example, with a 120 s operation deadline, a read starting at
    /// 10 s with ReadTimeout 115 s is cut at 120 s. That raises OperationCanceledException, not
    /// TimeoutException.
    /// </summary>
    private static async ValueTask RunPhaseAsync(Func<CancellationToken, ValueTask> action, TimeSpan timeout, ClientFailure failure, CancellationToken operationToken, CancellationToken callerToken)
    {
        using CancellationTokenSource phase = CancellationTokenSource.CreateLinkedTokenSource(operationToken);
        phase.CancelAfter(timeout);
        try { await action(phase.Token).ConfigureAwait(false); }
        catch (OperationCanceledException exception) when (!operationToken.IsCancellationRequested && !callerToken.IsCancellationRequested) { throw new TimeoutException(failure.ToString(), exception); }
    }
    /// <summary>
    /// Same as the non-generic overload, but returns the phase's result.
    /// </summary>
    private static async ValueTask<T> RunPhaseAsync<T>(Func<CancellationToken, ValueTask<T>> action, TimeSpan timeout, ClientFailure failure, CancellationToken operationToken, CancellationToken callerToken)
    {
        using CancellationTokenSource phase = CancellationTokenSource.CreateLinkedTokenSource(operationToken);
        phase.CancelAfter(timeout);
        try { return await action(phase.Token).ConfigureAwait(false); }
        catch (OperationCanceledException exception) when (!operationToken.IsCancellationRequested && !callerToken.IsCancellationRequested) { throw new TimeoutException(failure.ToString(), exception); }
    }
    /// <summary>
    /// Does nothing when no audit sink was supplied.
    /// </summary>
    private void Audit(ClientAuditEventKind kind, PrivilegedRequest request, ClientFailure failure) => audit?.Record(new(kind, request.RequestId, request.Operation, failure));
    private void ThrowIfDisposed() { lock (sync) if (disposed) throw new ObjectDisposedException(nameof(PrivilegedServiceClient)); }

    /// <summary>
    /// Accepts (0, 2 min]: exactly two minutes passes, while zero or negative values throw.
    /// </summary>
    private static void ValidateTimeout(TimeSpan value)
    { if (value <= TimeSpan.Zero || value > MaximumTimeout) throw new ArgumentOutOfRangeException(nameof(value)); }

    public async ValueTask DisposeAsync()
    {
        // Setting the flag under the lock makes a second call return at once, and later SendAsync
        // calls throw ObjectDisposedException.
        lock (sync) { if (disposed) return; disposed = true; }
        // Cancels queued and running calls through their linked tokens.
        lifetime.Cancel();
        // Acquiring and releasing the semaphore waits until any exchange has finished its cleanup.
        // Only then are the token source and semaphore disposed.
        await singleFlight.WaitAsync().ConfigureAwait(false);
        singleFlight.Release();
        lifetime.Dispose();
        singleFlight.Dispose();
    }
}
