/*
 * Names the three kinds of failure that can end a pipe session.
 */
namespace RenleBex.TunnelService.Transport;

public enum PipeSessionFault
{
    MalformedClient,
    ClientDisconnected,
    ProcessingFailure
}
