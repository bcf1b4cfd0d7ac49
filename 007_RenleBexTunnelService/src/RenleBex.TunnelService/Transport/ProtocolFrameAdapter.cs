/*
 * Exposes the shared protocol framing helpers through the service's reader and writer interfaces,
 * adding no logic of its own; reads use request framing and writes use response framing.
 */
using RenleBex.Privileged.Protocol;

namespace RenleBex.TunnelService.Transport;

public sealed class ProtocolFrameAdapter : IRequestFrameReader, IResponseFrameWriter
{
    public ValueTask<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
        => ProtocolFraming.ReadRequestFrameAsync(stream, cancellationToken);

    public ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> response, CancellationToken cancellationToken)
        => ProtocolFraming.WriteResponseFrameAsync(stream, response, cancellationToken);
}
