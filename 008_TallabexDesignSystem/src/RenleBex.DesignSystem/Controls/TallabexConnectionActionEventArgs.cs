/*
 * Event data carrying the ConnectionAction that a connection status control's action button asks
 * for.
 */
using System;
using RenleBex.Core;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexConnectionActionEventArgs : EventArgs
{
    public TallabexConnectionActionEventArgs(ConnectionAction action)
    {
        Action = action;
    }

    public ConnectionAction Action { get; }
}
