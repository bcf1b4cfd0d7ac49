/*
 * A button that picks its background and foreground brushes from application resources by Variant,
 * and shows or hides a template loading ring by IsLoading. ApplyVisuals runs on load, after each
 * template application and whenever either property changes, so the look follows whichever of
 * these happens last. Brushes are looked up each time it runs, not cached.
 */
using Colors = Microsoft.UI.Colors;
using Thickness = Microsoft.UI.Xaml.Thickness;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexButton : global::Microsoft.UI.Xaml.Controls.Button
{
    public static readonly DependencyProperty VariantProperty = DependencyProperty.Register(
        nameof(Variant), typeof(TallabexButtonVariant), typeof(TallabexButton),
        new PropertyMetadata(TallabexButtonVariant.Primary, OnVisualPropertyChanged));

    public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
        nameof(IsLoading), typeof(bool), typeof(TallabexButton),
        new PropertyMetadata(false, OnVisualPropertyChanged));

    public TallabexButtonVariant Variant { get => (TallabexButtonVariant)GetValue(VariantProperty); set => SetValue(VariantProperty, value); }
    public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }

    public TallabexButton()
    {
        DefaultStyleKey = typeof(TallabexButton);
        Loaded += (_, _) => ApplyVisuals();
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ApplyVisuals();
    }

    private static void OnVisualPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((TallabexButton)sender).ApplyVisuals();
    }

    private void ApplyVisuals()
    {
        // Any variant outside the three listed maps to a null key, which ResourceBrush turns into
        // a transparent brush.
        Background = ResourceBrush(Variant switch
        {
            TallabexButtonVariant.Primary => "TallabexPrimaryBrush",
            TallabexButtonVariant.Secondary => "TallabexSurface750Brush",
            TallabexButtonVariant.Danger => "TallabexDangerBrush",
            _ => null
        });
        // Primary and Danger get the dark text brush and Secondary gets the text brush. Any other
        // variant gets the primary brush, so such a variant has a transparent background with
        // primary-colored text.
        Foreground = ResourceBrush(Variant is TallabexButtonVariant.Primary or TallabexButtonVariant.Danger
            ? "TallabexBg900Brush"
            : Variant == TallabexButtonVariant.Secondary ? "TallabexTextBrush" : "TallabexPrimaryBrush");
        // The ring exists only after the template is applied. Calls made before that skip this
        // block, and the later OnApplyTemplate call sets the loading state.
        if (GetTemplateChild("LoadingIndicator") is ProgressRing indicator)
        {
            indicator.IsActive = IsLoading;
            indicator.Visibility = IsLoading ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static Brush? ResourceBrush(string? key)
    {
        // A null key yields a transparent brush. A resource that is not a Brush, or a missing
        // current Application, yields null.
        return key is not null
            ? Application.Current?.Resources[key] as Brush
            : new SolidColorBrush(Colors.Transparent);
    }
}
