/*
 * A badge that maps its semantic Status to a brush through SemanticBrush.For and stores it in
 * StatusBrush for the template. The mapping runs on each Status change and again on load. The load
 * pass covers a badge whose Status stays at its Neutral default, since no change callback fires
 * then.
 */
using RenleBex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexStatusBadge : TallabexInfoControl
{
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
        nameof(Status), typeof(SemanticStatus), typeof(TallabexStatusBadge),
        new PropertyMetadata(SemanticStatus.Neutral, OnStatusChanged));

    public static readonly DependencyProperty StatusBrushProperty = DependencyProperty.Register(
        nameof(StatusBrush), typeof(Microsoft.UI.Xaml.Media.Brush), typeof(TallabexStatusBadge), new PropertyMetadata(null));

    public SemanticStatus Status { get => (SemanticStatus)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
    public Microsoft.UI.Xaml.Media.Brush StatusBrush { get => (Microsoft.UI.Xaml.Media.Brush)GetValue(StatusBrushProperty); set => SetValue(StatusBrushProperty, value); }

    public TallabexStatusBadge()
    {
        DefaultStyleKey = typeof(TallabexStatusBadge);
        Loaded += (_, _) => ApplyStatus();
    }

    private static void OnStatusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((TallabexStatusBadge)sender).ApplyStatus();
    }

    private void ApplyStatus()
    {
        // StatusBrush has a public setter, but this overwrites any value set on it whenever Status
        // changes or the badge loads.
        StatusBrush = SemanticBrush.For(Status);
    }
}
