/*
 * Adds a bindable on/off flag to an info card that uses its own default style. Each change of the
 * flag is raised again as an IsOnChanged event that carries the new value.
 */
using Microsoft.UI.Xaml;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexSmartRouteCard : TallabexInfoControl
{
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(TallabexSmartRouteCard), new PropertyMetadata(false, OnIsOnChanged));

    public TallabexSmartRouteCard()
    {
        DefaultStyleKey = typeof(TallabexSmartRouteCard);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public event EventHandler<TallabexToggleChangedEventArgs>? IsOnChanged;

    /// <summary>
    /// The dependency-property callback runs only when the stored value actually changes, so
    /// setting the same value again raises no event.
    /// </summary>
    private static void OnIsOnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((TallabexSmartRouteCard)sender).IsOnChanged?.Invoke(sender, new TallabexToggleChangedEventArgs((bool)args.NewValue));
    }
}
