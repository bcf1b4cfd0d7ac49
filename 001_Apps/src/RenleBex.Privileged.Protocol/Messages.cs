using System;
namespace RenleBex.Privileged.Protocol;

// Marks the eight operation payload records that a PrivilegedRequest carries.
public interface IPrivilegedPayload { }

public sealed record PrivilegedResponse(int Version, Guid RequestId, PrivilegedOperation Operation, bool Success, PrivilegedStatus Status, PrivilegedErrorCode ErrorCode);

// A malformed or invalid privileged message or frame; a JsonException, so the pipe server reports it as a malformed client.
public sealed class ProtocolException : System.Text.Json.JsonException
{
    public ProtocolException(string message) : base(message) { }
    public ProtocolException(string message, Exception innerException) : base(message, innerException) { }
}
