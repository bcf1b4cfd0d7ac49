/*
 * Tests PrivilegedServiceClient end to end against a real pipe server that uses the protocol's
 * framing and codec. PrivilegedTestPipeTransport opens the pipe with a recorded access mask and
 * reports a configurable server process id. PrivilegedTestTrust accepts or rejects that id and
 * counts the leases it hands out, and PrivilegedTestAudit collects audit events. Each client call
 * uses its own connection and sends one framed request. The tests check the audit sequence per
 * request id, how failures are classified, that every lease is released, and that a failure before
 * the trust step reaches neither the transport nor the server.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;
using RenleBex.Privileged.Client;
using RenleBex.Privileged.Protocol;

namespace RenleBex.Tests.Privileged;

// A real .NET named pipe (a Unix socket off Windows) served with the protocol's own framing and codec.
internal sealed class PrivilegedTestPipeServer : IAsyncDisposable
{
    /// <summary>
    /// Canceled by DisposeAsync, which ends the accept loop along with any pending read or write.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;
    /// <summary>
    /// A random suffix keeps test runs from colliding on the pipe name.
    /// </summary>
    public string Name { get; } = "rbx-" + Guid.NewGuid().ToString("N")[..12];
    public ConcurrentQueue<PrivilegedRequest> Received { get; } = new();
    /// <summary>
    /// Incremented with Interlocked on the server loop and read by the test after its calls.
    /// </summary>
    public int Connections;

    // respond returns the response to write, or null to hold the connection open until the client leaves.
    public PrivilegedTestPipeServer(Func<PrivilegedRequest, PrivilegedResponse?> respond) => loop = Task.Run(() => RunAsync(respond));

    private async Task RunAsync(Func<PrivilegedRequest, PrivilegedResponse?> respond)
    {
        // A limit of two instances lets the served instance and the next listening one exist at
        // the same time.
        var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        while (true)
        {
            // Cancellation during the wait is the only way out of the loop, and it disposes the
            // idle instance.
            try { await pipe.WaitForConnectionAsync(stop.Token); } catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            Interlocked.Increment(ref Connections);
            // The next instance is listening before this one closes, so a client that connects meanwhile is not reset.
            var next = new NamedPipeServerStream(Name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await using (pipe)
            {
                // IO and cancellation errors from a client that leaves early are swallowed, so the
                // loop keeps serving later connections.
                try
                {
                    var request = ProtocolCodec.DeserializeRequest(await ProtocolFraming.ReadRequestFrameAsync(pipe, stop.Token));
                    Received.Enqueue(request);
                    if (respond(request) is { } response) await ProtocolFraming.WriteResponseFrameAsync(pipe, ProtocolCodec.SerializeResponse(response), stop.Token);
                    else _ = await pipe.ReadAsync(new byte[1], stop.Token);
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
            }
            pipe = next;
        }
    }

    /// <summary>
    /// Awaiting the loop makes disposal wait until the listening instance is closed.
    /// </summary>
    public async ValueTask DisposeAsync() { stop.Cancel(); await loop; }
}

// Windows-only seams as fakes: the open by access mask and the pipe server's process id.
internal sealed class PrivilegedTestPipeTransport(uint serverProcessId = 4242) : IPipeTransport
{
    /// <summary>
    /// One entry per Open, so tests can check the access mask and can confirm that no open happened
    /// at all.
    /// </summary>
    public ConcurrentQueue<uint> OpenedWithAccess { get; } = new();
    /// <summary>
    /// Returns at once because the server instance is already listening.
    /// </summary>
    public ValueTask WaitAsync(string pipeName, TimeSpan timeout, CancellationToken cancellationToken) => ValueTask.CompletedTask;
    public IPipeConnection Open(string pipeName, uint desiredAccess)
    {
        OpenedWithAccess.Enqueue(desiredAccess);
        var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        stream.Connect(5000);
        return new Connection(stream, serverProcessId);
    }
    private sealed class Connection(Stream stream, uint pid) : IPipeConnection
    {
        public Stream Stream => stream;
        /// <summary>
        /// A process id of 0 makes the lookup throw a Win32Exception whose message is
        /// PipeServerIdentityUnavailable.
        /// </summary>
        public uint GetServerProcessId() => pid != 0 ? pid : throw new Win32Exception(2, "PipeServerIdentityUnavailable");
        public void Dispose() => stream.Dispose();
    }
}

/// <summary>
/// Trust verifier double. When given an exception it throws it for every call. Otherwise it records
/// the process id and hands out a lease counted in OpenLeases, so a count of zero afterwards shows
/// every lease was disposed.
/// </summary>
internal sealed class PrivilegedTestTrust(Exception? reject = null) : IServerTrustVerifier
{
    public ConcurrentQueue<uint> Verified { get; } = new();
    public int OpenLeases;
    public ValueTask<IVerifiedServerLease> VerifyAsync(uint serverProcessId, CancellationToken cancellationToken)
    {
        if (reject is not null) throw reject;
        Verified.Enqueue(serverProcessId);
        Interlocked.Increment(ref OpenLeases);
        return ValueTask.FromResult<IVerifiedServerLease>(new Lease(this));
    }
    /// <summary>
    /// Disposing a lease decrements its owner's count.
    /// </summary>
    private sealed class Lease(PrivilegedTestTrust owner) : IVerifiedServerLease { public void Dispose() => Interlocked.Decrement(ref owner.OpenLeases); }
}

internal sealed class PrivilegedTestAudit : IClientAuditSink
{
    public ConcurrentQueue<ClientAuditEvent> Events { get; } = new();
    public void Record(ClientAuditEvent auditEvent) => Events.Enqueue(auditEvent);
}

public sealed class PrivilegedServiceClientTests
{
    /// <summary>
    /// Echoes the request id and operation with the status SuccessStatus gives for that operation,
    /// so the codec's consistency rules accept the response.
    /// </summary>
    private static PrivilegedResponse Success(PrivilegedRequest request)
        => new(1, request.RequestId, request.Operation, true, ProtocolTests.SuccessStatus(request.Operation), PrivilegedErrorCode.None);

    private static PrivilegedServiceClient Client(PrivilegedTestPipeServer server, IPipeTransport transport, IServerTrustVerifier trust, IClientAuditSink audit, TimeSpan? read = null)
        => new(transport, trust, new PrivilegedClientOptions { PipeName = server.Name, ReadTimeout = read ?? TimeSpan.FromSeconds(10) }, audit);

    [Fact]
    public async Task EveryOperation_ReachesTheServiceOverAPipe_AndReturnsItsCorrelatedResponse()
    {
        await using var server = new PrivilegedTestPipeServer(Success);
        var transport = new PrivilegedTestPipeTransport(4242);
        var trust = new PrivilegedTestTrust();
        var audit = new PrivilegedTestAudit();
        await using var client = Client(server, transport, trust, audit);
        // One entry for each operation, each paired with the client method that sends it.
        var calls = new (PrivilegedOperation Operation, Func<Guid, ValueTask<PrivilegedResponse>> Send)[]
        {
            (PrivilegedOperation.Connect, id => client.ConnectAsync(id, ProtocolTests.Connect())),
            (PrivilegedOperation.Disconnect, id => client.DisconnectAsync(id)),
            (PrivilegedOperation.Status, id => client.StatusAsync(id)),
            (PrivilegedOperation.Reconcile, id => client.ReconcileAsync(id)),
            (PrivilegedOperation.ConnectReality, id => client.ConnectRealityAsync(id, new RealityConnectPayload(ProtocolTests.Envelope))),
            (PrivilegedOperation.DisconnectReality, id => client.DisconnectRealityAsync(id)),
            (PrivilegedOperation.RealityStatus, id => client.RealityStatusAsync(id)),
            (PrivilegedOperation.ConnectTransportProfile, id => client.ConnectTransportProfileAsync(id, new ConnectTransportProfilePayload(ProtocolTests.KeyA, ProtocolTests.Envelope))),
        };
        foreach (var (operation, send) in calls)
        {
            var id = Guid.NewGuid();
            var response = await send(id);
            // The client must return exactly the response the server built for this id and
            // operation.
            Assert.Equal(Success(ProtocolTests.Request(operation, id)), response);
            Assert.True(server.Received.TryDequeue(out var received));
            ProtocolTests.AssertSameRequest(ProtocolTests.Request(operation, id), received);
            // A successful call produces exactly these three events for its request id, in this
            // order.
            Assert.Equal(
                [new(ClientAuditEventKind.RequestStarted, id, operation, ClientFailure.None), new(ClientAuditEventKind.TrustVerified, id, operation, ClientFailure.None),
                 new ClientAuditEvent(ClientAuditEventKind.RequestCompleted, id, operation, ClientFailure.None)],
                audit.Events.Where(e => e.RequestId == id));
        }
        // Eight calls opened eight connections, so every request used a connection of its own.
        Assert.Equal(8, server.Connections);
        Assert.All(transport.OpenedWithAccess, access => Assert.Equal(WindowsNamedPipeConnector.ClientDesiredAccess, access));
        Assert.Equal(Enumerable.Repeat(4242u, 8), trust.Verified);
        Assert.Equal(0, trust.OpenLeases);
    }

    // The caller cancels once its request has reached the service.
    private static PrivilegedResponse? CancelCaller(CancellationTokenSource caller) { caller.Cancel(); return null; }

    [Fact]
    public async Task FailuresAfterTrust_AreAuditedAndClassified_AndTheClientStaysUsable()
    {
        using var caller = new CancellationTokenSource();
        // RealityStatus cancels the caller and holds the connection open. Status answers with a
        // different request id, and Disconnect with a different operation. Connect succeeds, and
        // anything else, such as Reconcile, is held open until the read times out.
        await using var server = new PrivilegedTestPipeServer(request => request.Operation switch
        {
            PrivilegedOperation.RealityStatus => CancelCaller(caller),
            PrivilegedOperation.Status => Success(request) with { RequestId = Guid.NewGuid() },
            PrivilegedOperation.Disconnect => Success(request) with { Operation = PrivilegedOperation.DisconnectReality },
            PrivilegedOperation.Connect => Success(request),
            _ => null,
        });
        var audit = new PrivilegedTestAudit();
        var trust = new PrivilegedTestTrust();
        // The 300 ms read timeout bounds the held Reconcile call.
        await using var client = Client(server, new PrivilegedTestPipeTransport(), trust, audit, TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAsync<ProtocolException>(async () => await client.StatusAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<ProtocolException>(async () => await client.DisconnectAsync(Guid.NewGuid()));
        // The timeout message names the phase that ran out, here Read.
        Assert.Equal("Read", (await Assert.ThrowsAsync<TimeoutException>(async () => await client.ReconcileAsync(Guid.NewGuid()))).Message);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await client.RealityStatusAsync(Guid.NewGuid(), caller.Token));

        // The mismatched id and operation are both classified as Protocol, the held read as Read,
        // and the caller's cancellation as Canceled.
        Assert.Equal([ClientFailure.Protocol, ClientFailure.Protocol, ClientFailure.Read, ClientFailure.Canceled],
            audit.Events.Where(e => e.Kind == ClientAuditEventKind.RequestFailed).Select(e => e.Failure));
        // All four failing calls passed the trust step, and their leases were still released.
        Assert.Equal(4, audit.Events.Count(e => e.Kind == ClientAuditEventKind.TrustVerified));
        Assert.Equal(0, trust.OpenLeases);
        // The same client still completes a normal call after these failures.
        Assert.True((await client.ConnectAsync(Guid.NewGuid(), ProtocolTests.Connect())).Success);
    }

    [Fact]
    public async Task FailuresBeforeTrust_SendNothingAndAreClassified()
    {
        await using var server = new PrivilegedTestPipeServer(Success);
        var audit = new PrivilegedTestAudit();

        // The trust rejection propagates with a message built from the failure kind and its
        // detail.
        await using (var rejected = Client(server, new PrivilegedTestPipeTransport(), new PrivilegedTestTrust(new ServiceTrustException(ClientFailure.TrustUnresolved, "ArtifactHash")), audit))
            Assert.Equal("TrustUnresolved:ArtifactHash", (await Assert.ThrowsAsync<ServiceTrustException>(async () => await rejected.StatusAsync(Guid.NewGuid()))).Message);
        // When no server process id is available, the Win32Exception propagates and is audited as
        // TrustUnresolved.
        await using (var anonymous = Client(server, new PrivilegedTestPipeTransport(0), new PrivilegedTestTrust(), audit))
            Assert.Equal("PipeServerIdentityUnavailable", (await Assert.ThrowsAsync<Win32Exception>(async () => await anonymous.StatusAsync(Guid.NewGuid()))).Message);
        var transport = new PrivilegedTestPipeTransport();
        await using (var invalid = Client(server, transport, new PrivilegedTestTrust(), audit))
            await Assert.ThrowsAsync<ProtocolException>(async () => await invalid.ConnectAsync(Guid.NewGuid(), ProtocolTests.Connect() with { EndpointPort = 0 }));

        Assert.Equal([ClientFailure.TrustUnresolved, ClientFailure.TrustUnresolved, ClientFailure.Protocol],
            audit.Events.Where(e => e.Kind == ClientAuditEventKind.RequestFailed).Select(e => e.Failure));
        Assert.DoesNotContain(audit.Events, e => e.Kind == ClientAuditEventKind.TrustVerified);
        Assert.Empty(transport.OpenedWithAccess);
        // The pause gives a stray request time to arrive before checking that the server received
        // none.
        await Task.Delay(100);
        Assert.Empty(server.Received);
    }
}
