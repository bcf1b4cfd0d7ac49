/*
 * Maps each connection state to what the UI shows: a label, the one action the main button
 * performs, its caption, a status tone and a busy flag.
 */
namespace RenleBex.Core;

public sealed record ConnectionPresentation(
    string Label,
    ConnectionAction Action,
    string ActionLabel,
    SemanticStatus Status,
    bool IsBusy);

public static class ConnectionStatePresentation
{
    /// <summary>
    /// Busy states offer Cancel, except Disconnecting, which offers no action, and Error offers
    /// Retry. For example, Reconnecting gives a Warning tone, a Cancel button and IsBusy true.
    /// Unknown enum values throw.
    /// </summary>
    public static ConnectionPresentation Present(this ConnectionState state) => state switch
    {
        ConnectionState.Disconnected => new("Disconnected", ConnectionAction.Connect, "Connect", SemanticStatus.Neutral, false),
        ConnectionState.Connecting => new("Connecting", ConnectionAction.Cancel, "Cancel", SemanticStatus.Info, true),
        ConnectionState.Connected => new("Connected", ConnectionAction.Disconnect, "Disconnect", SemanticStatus.Success, false),
        ConnectionState.Disconnecting => new("Disconnecting", ConnectionAction.None, "Disconnecting…", SemanticStatus.Info, true),
        ConnectionState.Reconnecting => new("Reconnecting", ConnectionAction.Cancel, "Cancel", SemanticStatus.Warning, true),
        ConnectionState.Error => new("Connection error", ConnectionAction.Retry, "Retry", SemanticStatus.Error, false),
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
    };
}
