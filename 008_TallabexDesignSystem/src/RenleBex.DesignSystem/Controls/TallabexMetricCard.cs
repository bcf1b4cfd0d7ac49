/*
 * A metric card that shows its Points sequence as content through a new performance chart in the
 * ready state. Setting Points to null removes the content.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexMetricCard : TallabexInfoControl
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IEnumerable<double>), typeof(TallabexMetricCard), new PropertyMetadata(null, OnPointsChanged));

    public IEnumerable<double>? Points { get => (IEnumerable<double>?)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }

    public TallabexMetricCard()
    {
        DefaultStyleKey = typeof(TallabexMetricCard);
    }

    private static void OnPointsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var card = (TallabexMetricCard)sender;
        // Each change builds a new chart and replaces whatever Content held before, including
        // content set in markup.
        card.Content = args.NewValue is IEnumerable<double> points
            ? new TallabexPerformanceChart { Points = points, State = TallabexChartState.Ready }
            : null;
    }
}
