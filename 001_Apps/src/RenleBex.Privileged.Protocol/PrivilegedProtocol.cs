/*
 * Declares the operation, status and error-code enums of the privileged protocol, and the one JSON
 * options instance used to serialize signed envelopes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleBex.Privileged.Protocol;

public enum PrivilegedOperation
{
    Connect,
    Disconnect,
    Status,
    Reconcile,
    ConnectReality,
    DisconnectReality,
    RealityStatus,
    ConnectTransportProfile,
}
public enum PrivilegedStatus { NotReady, Clean, Disconnected, Installing, Connecting, Running, Connected, Cleaning, Disconnecting, CleanupFailed, Error }

public enum PrivilegedErrorCode
{
    None,
    NotReady,
    InvalidRequest,
    Unauthorized,
    Busy,
    InstallFailed,
    HandshakeFailed,
    CleanupFailed,
    InternalFailure,
    RealityUnavailable,
}

public static class EnvelopeJson
{
    /// <summary>
    /// Web defaults use camelCase names. Disallow makes deserialization throw on any JSON property
    /// that has no matching member, and MaxDepth stops reading past 16 nesting levels.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
}
