/*
 * Provides thin design-system subclasses of platform controls and an error-state control with its
 * own style key. It also has a helper that turns a SemanticStatus into a brush taken from the
 * application resources.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RenleBex.Core;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexModal : ContentDialog;
public sealed class TallabexToast : InfoBar;
public sealed class TallabexLoadingState : ProgressRing;

public sealed class TallabexErrorState : TallabexInfoControl
{
    public TallabexErrorState()
    {
        // Using its own type as DefaultStyleKey makes the control look up a style keyed by
        // TallabexErrorState instead of the base style.
        DefaultStyleKey = typeof(TallabexErrorState);
    }
}

internal static class SemanticBrush
{
    /// <summary>
    /// Gives null when there is no current Application or the resource found is not a Brush. Any
    /// unlisted status falls back to the muted text brush.
    /// </summary>
    public static Brush? For(SemanticStatus status) =>
        Application.Current?.Resources[
            status switch
            {
                SemanticStatus.Success => "TallabexGreenBrush",
                SemanticStatus.Warning => "TallabexWarningBrush",
                SemanticStatus.Error => "TallabexDangerBrush",
                SemanticStatus.Info => "TallabexPrimary2Brush",
                _ => "TallabexTextMutedBrush"
            }] as Brush;
}
