/*
 * Declares six connection states, with Disconnected as the zero default.
 */
namespace RenleBex.Core;

public enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3,
    Reconnecting = 4,
    Error = 5,
}
