/*
 * A device card: an action info control styled by the default style of its own type.
 */
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexDeviceCard : TallabexActionInfoControl
{
    public TallabexDeviceCard()
    {
        DefaultStyleKey = typeof(TallabexDeviceCard);
    }
}
