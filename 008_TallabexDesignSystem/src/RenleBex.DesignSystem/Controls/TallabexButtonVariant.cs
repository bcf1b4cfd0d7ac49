/*
 * Defines the fixed set of visual variants a design-system button can use. Primary is the default
 * value zero.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace RenleBex.DesignSystem.Controls;

public enum TallabexButtonVariant
{
    Primary,
    Secondary,
    Danger,
    Ghost
}
