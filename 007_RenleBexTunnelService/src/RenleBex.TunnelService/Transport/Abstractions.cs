/*
 * Interfaces that split pipe framing from command handling: a reader pulls one request frame from
 * a stream as bytes, a writer sends a response buffer back, and coordinator commands act for an
 * authenticated client and return a coordinator result.
 */
using RenleBex.Privileged.Protocol;

namespace RenleBex.TunnelService.Transport;

public interface IRequestFrameReader
{
    ValueTask<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken);
}

public interface IResponseFrameWriter
{
    ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> response, CancellationToken cancellationToken);
}

public interface IRealityCoordinatorCommands
{
    /// <summary>
    /// Only connect takes a request id and payload; disconnect and status act on the client context
    /// alone.
    /// </summary>
    Task<Coordination.CoordinatorResult> ConnectAsync(
        Guid requestId,
        RealityConnectPayload payload,
        AuthenticatedClientContext client,
        CancellationToken token);

    Task<Coordination.CoordinatorResult> DisconnectAsync(AuthenticatedClientContext client, CancellationToken token);
    Task<Coordination.CoordinatorResult> StatusAsync(AuthenticatedClientContext client, CancellationToken token);
}
