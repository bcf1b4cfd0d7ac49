/*
 * Base class for the info-style controls. It gives them three string dependency properties, Title,
 * Subtitle and Value, each defaulting to an empty string, so templates that bind them show nothing
 * rather than null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public abstract class TallabexInfoControl : ContentControl
{
    /// <summary>
    /// Registered against the base type, so every derived control shares one property identifier.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TallabexInfoControl), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(TallabexInfoControl), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(TallabexInfoControl), new PropertyMetadata(string.Empty));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
}
