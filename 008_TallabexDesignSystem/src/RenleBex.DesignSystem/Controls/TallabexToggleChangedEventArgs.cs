/*
 * Event data carrying the value a toggle's IsOn changed to.
 */
using System;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexToggleChangedEventArgs : EventArgs
{
    public TallabexToggleChangedEventArgs(bool isOn)
    {
        IsOn = isOn;
    }

    public bool IsOn { get; }
}
