namespace RenleBex.TunnelService.Transport;

public interface IPipeConnectionAcceptor
{
    /// <summary>Waits for one client; null means no client this round.</summary>
    ValueTask<IClientPipeConnection?> AcceptAsync(CancellationToken cancellationToken);
}

/// <summary>One server instance of the service pipe.</summary>
public interface INamedPipeHandle : IDisposable
{
    ValueTask<bool> ConnectAsync(CancellationToken cancellationToken);
    int GetClientProcessId();

    /// <summary>A stream over the pipe that does not own it.</summary>
    Stream CreateStream();

    /// <summary>Drains written data, then disconnects the client.</summary>
    void Disconnect();
}

public interface IOperationDeadline : IDisposable
{
    CancellationToken Token { get; }
}

public interface IOperationDeadlineFactory
{
    IOperationDeadline Create(TimeSpan timeout, CancellationToken parent);
}

public interface IPipeSessionFaultSink
{
    void TryReport(PipeSessionFault fault);
}
