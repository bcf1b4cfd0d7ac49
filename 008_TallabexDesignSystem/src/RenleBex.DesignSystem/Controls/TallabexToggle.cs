/*
 * A templated on/off control with a Header. Any change of IsOn raises IsOnChanged carrying the new
 * value.
 */
using System;
using Microsoft.UI.Xaml;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexToggle : global::Microsoft.UI.Xaml.Controls.Control
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(string), typeof(TallabexToggle), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn), typeof(bool), typeof(TallabexToggle), new PropertyMetadata(false, OnIsOnChanged));

    public string Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public event EventHandler<TallabexToggleChangedEventArgs>? IsOnChanged;

    public TallabexToggle()
    {
        DefaultStyleKey = typeof(TallabexToggle);
    }

    private static void OnIsOnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((TallabexToggle)sender).IsOnChanged?.Invoke(sender, new TallabexToggleChangedEventArgs((bool)args.NewValue));
    }
}
