/*
 * A server row that exposes an IsFavorite flag for its template and raises FavoriteRequested when
 * the template's PART_FavoriteButton is clicked. The row never changes IsFavorite itself; handlers
 * of the event decide what happens.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexServerRow : TallabexActionInfoControl
{
    private global::Microsoft.UI.Xaml.Controls.Button? favoriteButton;

    public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register(
        nameof(IsFavorite), typeof(bool), typeof(TallabexServerRow), new PropertyMetadata(false));
    public bool IsFavorite { get => (bool)GetValue(IsFavoriteProperty); set => SetValue(IsFavoriteProperty, value); }
    public event EventHandler? FavoriteRequested;

    public TallabexServerRow()
    {
        DefaultStyleKey = typeof(TallabexServerRow);
    }

    protected override void OnApplyTemplate()
    {
        // Unhook the old template's button before looking up the new one, or a replaced button
        // would still raise FavoriteRequested.
        if (favoriteButton is not null) favoriteButton.Click -= OnFavoriteClick;
        base.OnApplyTemplate();
        favoriteButton = GetTemplateChild("PART_FavoriteButton") as global::Microsoft.UI.Xaml.Controls.Button;
        if (favoriteButton is not null) favoriteButton.Click += OnFavoriteClick;
    }

    private void OnFavoriteClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        FavoriteRequested?.Invoke(this, EventArgs.Empty);
    }
}
