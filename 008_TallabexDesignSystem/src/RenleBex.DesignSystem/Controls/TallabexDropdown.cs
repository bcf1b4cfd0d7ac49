/*
 * A ComboBox subclass that adds no members or behaviour of its own.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexDropdown : global::Microsoft.UI.Xaml.Controls.ComboBox
{
}
