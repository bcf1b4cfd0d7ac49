/*
 * Contracts of the privileged client's named-pipe layer. A transport waits for and opens a named
 * pipe, and the connection exposes a stream plus the server's process id, so the caller can check
 * which process it reached. Failures are named by ClientFailure, and audit events record each
 * request's progress.
 */
using Microsoft.Win32.SafeHandles;

namespace RenleBex.Privileged.Client;

public enum ClientFailure { None, Connect, ConnectTimeout, TrustUnresolved, TrustMismatch, Write, Read, Protocol, Canceled, OperationTimeout }

public enum ClientAuditEventKind { RequestStarted, TrustVerified, RequestCompleted, RequestFailed }

public interface IClientAuditSink
{
    void Record(ClientAuditEvent auditEvent);
}

public interface IPipeTransport
{
    ValueTask WaitAsync(string pipeName, TimeSpan timeout, CancellationToken cancellationToken);
    IPipeConnection Open(string pipeName, uint desiredAccess);
    /// <summary>
    /// The default ignores the timeout. It only checks cancellation, then opens the pipe
    /// synchronously with the connector's client access mask.
    /// </summary>
    ValueTask<IPipeConnection> ConnectAsync(string pipeName, TimeSpan timeout, CancellationToken cancellationToken)
    { cancellationToken.ThrowIfCancellationRequested(); return ValueTask.FromResult(Open(pipeName, WindowsNamedPipeConnector.ClientDesiredAccess)); }
}

public interface IPipeConnection : IDisposable, IAsyncDisposable
{
    Stream Stream { get; }
    uint GetServerProcessId();
    ValueTask IAsyncDisposable.DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}

public interface INativeNamedPipeApi
{
    bool WaitNamedPipe(string name, uint timeoutMilliseconds, out int error);
    SafeFileHandle CreateFile(string name, uint desiredAccess, uint flags, out int error);
    bool GetServerProcessId(SafeFileHandle pipe, out uint serverProcessId, out int error);
}
