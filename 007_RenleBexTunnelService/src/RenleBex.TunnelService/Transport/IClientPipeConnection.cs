/*
 * A connected pipe client's process ID and stream; the retained process handle defaults to null.
 */
using RenleBex.TunnelService.Security;

namespace RenleBex.TunnelService.Transport;

public interface IClientPipeConnection : IAsyncDisposable
{
    int ClientProcessId { get; }

    Stream Stream { get; }

    IRetainedProcessHandle? RetainedProcessHandle => null;
}
