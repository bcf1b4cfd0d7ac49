/*
 * Draws a small line chart of numeric samples directly onto a Canvas and rebuilds all children
 * whenever Points, State, ErrorMessage or the size changes. Draw is the single rendering path.
 * Loading shows a centred spinner, Empty and Error show a message, and Ready plots a polyline
 * inside an 8-pixel margin. Assigning at least two points while the chart is Empty moves it to
 * Ready, and that State change triggers the redraw.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexPerformanceChart : Canvas
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(nameof(Points), typeof(IEnumerable<double>), typeof(TallabexPerformanceChart), new PropertyMetadata(null, OnPointsChanged));
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(TallabexChartState), typeof(TallabexPerformanceChart), new PropertyMetadata(TallabexChartState.Empty, OnVisualChanged));
    public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(TallabexPerformanceChart), new PropertyMetadata("Metric data unavailable", OnVisualChanged));

    public TallabexPerformanceChart()
    {
        SizeChanged += (_, _) => Draw();
    }

    public IEnumerable<double>? Points
    {
        get => (IEnumerable<double>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public TallabexChartState State
    {
        get => (TallabexChartState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string ErrorMessage
    {
        get => (string)GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    private static void OnPointsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var chart = (TallabexPerformanceChart)sender;
        // Take(2) checks only the first two items, so a long sequence is not counted in full. The
        // early return avoids a second draw, because setting State already calls Draw through its
        // callback.
        if (args.NewValue is IEnumerable<double> values && values.Take(2).Count() == 2 && chart.State == TallabexChartState.Empty)
        {
            chart.State = TallabexChartState.Ready;
            return;
        }
        chart.Draw();
    }

    private static void OnVisualChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((TallabexPerformanceChart)sender).Draw();

    private void Draw()
    {
        // Every redraw starts from an empty canvas, so no element from an earlier state survives.
        Children.Clear();
        if (State == TallabexChartState.Loading)
        {
            var ring = new ProgressRing { Width = 32, Height = 32, IsActive = true };
            // Centres the 32-pixel ring. The Math.Max clamp pins the ring to the top-left when the
            // canvas is smaller than the ring.
            SetLeft(ring, Math.Max(0, (ActualWidth - 32) / 2));
            SetTop(ring, Math.Max(0, (ActualHeight - 32) / 2));
            Children.Add(ring);
            return;
        }
        if (State is TallabexChartState.Empty or TallabexChartState.Error)
        {
            var key = State == TallabexChartState.Error ? "TallabexDangerBrush" : "TallabexTextMutedBrush";
            var text = new TextBlock { Text = State == TallabexChartState.Error ? ErrorMessage : "No metric samples", Foreground = Application.Current?.Resources[key] as Brush, TextWrapping = TextWrapping.Wrap, Width = Math.Max(0, ActualWidth - 16) };
            SetLeft(text, 8);
            SetTop(text, Math.Max(8, (ActualHeight - 24) / 2));
            Children.Add(text);
            return;
        }
        var points = (Points ?? []).ToList();
        // If there are fewer than two points or no room inside the margins, the canvas stays
        // blank, even in Ready state.
        if (points.Count < 2 || ActualWidth <= 16 || ActualHeight <= 16)
        {
            return;
        }

        var min = points.Min();
        var max = points.Max();
        // A flat series gets a range of 1 to avoid dividing by zero. Every point then lands on the
        // bottom edge.
        var range = max > min ? max - min : 1;
        var line = new Polyline { Stroke = Application.Current?.Resources["TallabexPrimary2Brush"] as Brush, StrokeThickness = 2 };
        for (var index = 0; index < points.Count; index++)
        {
            var x = 8 + index * (ActualWidth - 16) / (points.Count - 1);
            // For example, with 3 points and ActualWidth 216, x is 8, 108 and 208. The y value
            // maps max to 8 and min to ActualHeight - 8, because screen y grows downward.
            var y = 8 + (1 - (points[index] - min) / range) * (ActualHeight - 16);
            line.Points.Add(new Windows.Foundation.Point(x, y));
        }
        Children.Add(line);
    }
}
