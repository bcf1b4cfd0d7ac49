/*
 * Gives the section header its own default style key on top of TallabexActionInfoControl.
 */
namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexSectionHeader : TallabexActionInfoControl
{
    public TallabexSectionHeader()
    {
        DefaultStyleKey = typeof(TallabexSectionHeader);
    }
}
