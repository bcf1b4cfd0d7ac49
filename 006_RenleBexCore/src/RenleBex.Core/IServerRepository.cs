/*
 * Declares one cancellable asynchronous operation that selects a server by ID.
 */
namespace RenleBex.Core;

public interface IServerRepository
{
    Task SelectServerAsync(string serverId, CancellationToken cancellationToken = default);
}
