/*
 * Identity of a pipe client: user SID, session, process ID, process creation time.
 */
namespace RenleBex.TunnelService.Transport;

public sealed record AuthenticatedClientContext(
    string UserSid,
    int SessionId,
    int ProcessId,
    DateTimeOffset CreationTimeUtc);
