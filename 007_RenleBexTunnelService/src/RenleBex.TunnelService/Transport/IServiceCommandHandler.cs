/*
 * Turns request bytes into response bytes. By default, the client-aware overload ignores the
 * client context and calls the plain overload.
 */
namespace RenleBex.TunnelService.Transport;

public interface IServiceCommandHandler
{
    ValueTask<byte[]> HandleAsync(ReadOnlyMemory<byte> request, CancellationToken cancellationToken);

    ValueTask<byte[]> HandleAsync(
        ReadOnlyMemory<byte> request,
        AuthenticatedClientContext client,
        CancellationToken cancellationToken)
        => HandleAsync(request, cancellationToken);
}
