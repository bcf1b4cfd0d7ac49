/*
 * Base for info controls that hold their own actions; it takes the control itself out of keyboard
 * tab order.
 */
using Microsoft.UI.Xaml.Input;

namespace RenleBex.DesignSystem.Controls;

public abstract class TallabexActionInfoControl : TallabexInfoControl
{
    protected TallabexActionInfoControl()
    {
        IsTabStop = false;
    }
}
