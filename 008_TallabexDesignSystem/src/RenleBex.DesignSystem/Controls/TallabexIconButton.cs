/*
 * A plain Button whose only difference is looking up the default style registered for its own
 * type.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexIconButton : global::Microsoft.UI.Xaml.Controls.Button
{
    public TallabexIconButton()
    {
        DefaultStyleKey = typeof(TallabexIconButton);
    }
}
