/*
 * A NavigationViewItem subclass with no added members or behaviour.
 */
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexNavigationItem : global::Microsoft.UI.Xaml.Controls.NavigationViewItem
{
}
