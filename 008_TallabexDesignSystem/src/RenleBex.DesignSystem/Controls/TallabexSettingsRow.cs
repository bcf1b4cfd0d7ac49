/*
 * Gives the settings row its own default style key on top of TallabexActionInfoControl.
 */
namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexSettingsRow : TallabexActionInfoControl
{
    public TallabexSettingsRow()
    {
        DefaultStyleKey = typeof(TallabexSettingsRow);
    }
}
