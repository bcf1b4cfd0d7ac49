/*
 * A content container whose whole look comes from the default style registered under its own type.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexCard : global::Microsoft.UI.Xaml.Controls.ContentControl
{
    public TallabexCard()
    {
        DefaultStyleKey = typeof(TallabexCard);
    }
}
