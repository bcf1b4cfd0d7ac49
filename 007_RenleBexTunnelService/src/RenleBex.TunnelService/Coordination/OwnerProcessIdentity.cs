namespace RenleBex.TunnelService.Coordination;

/// <summary>
/// Identity of the client process that owns a request: user SID, session, PID and creation time.
/// </summary>
public sealed record OwnerProcessIdentity(string UserSid, int SessionId, int ProcessId, DateTimeOffset CreationTimeUtc);
