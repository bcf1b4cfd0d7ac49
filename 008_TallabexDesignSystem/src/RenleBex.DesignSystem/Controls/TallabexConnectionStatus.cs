/*
 * Shows a connection state by running State through ConnectionStatePresentation.Present and
 * copying the label, action label, busy flag, semantic status and brush into properties the
 * template binds to. The template's PART_ActionButton is enabled only when the presentation offers
 * an action. Clicking it raises ActionRequested with that action. ApplyState runs on load, on
 * template application and on each State change. SemanticState, ActionLabel and IsBusy have
 * private setters, so State is their only source.
 */
using System;
using RenleBex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenleBex.DesignSystem.Controls;

public sealed class TallabexConnectionStatus : TallabexInfoControl
{
    /// <summary>
    /// The template button currently wired to OnActionClick. It is kept so the handler can be
    /// detached when the template is replaced.
    /// </summary>
    private global::Microsoft.UI.Xaml.Controls.Button? actionButton;

    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(ConnectionState), typeof(TallabexConnectionStatus),
        new PropertyMetadata(ConnectionState.Disconnected, OnStateChanged));

    public static readonly DependencyProperty StatusBrushProperty = DependencyProperty.Register(
        nameof(StatusBrush), typeof(Microsoft.UI.Xaml.Media.Brush), typeof(TallabexConnectionStatus), new PropertyMetadata(null));

    public static readonly DependencyProperty SemanticStateProperty = DependencyProperty.Register(
        nameof(SemanticState), typeof(SemanticStatus), typeof(TallabexConnectionStatus), new PropertyMetadata(SemanticStatus.Neutral));

    public static readonly DependencyProperty ActionLabelProperty = DependencyProperty.Register(
        nameof(ActionLabel), typeof(string), typeof(TallabexConnectionStatus), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
        nameof(IsBusy), typeof(bool), typeof(TallabexConnectionStatus), new PropertyMetadata(false));

    public ConnectionState State { get => (ConnectionState)GetValue(StateProperty); set => SetValue(StateProperty, value); }
    public Microsoft.UI.Xaml.Media.Brush StatusBrush { get => (Microsoft.UI.Xaml.Media.Brush)GetValue(StatusBrushProperty); set => SetValue(StatusBrushProperty, value); }
    public SemanticStatus SemanticState { get => (SemanticStatus)GetValue(SemanticStateProperty); private set => SetValue(SemanticStateProperty, value); }
    public string ActionLabel { get => (string)GetValue(ActionLabelProperty); private set => SetValue(ActionLabelProperty, value); }
    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); private set => SetValue(IsBusyProperty, value); }
    public event EventHandler<TallabexConnectionActionEventArgs>? ActionRequested;

    public TallabexConnectionStatus()
    {
        DefaultStyleKey = typeof(TallabexConnectionStatus);
        Loaded += (_, _) => ApplyState();
    }

    protected override void OnApplyTemplate()
    {
        // Detach from the previous template's button first, or a replaced button would go on
        // raising ActionRequested.
        if (actionButton is not null) actionButton.Click -= OnActionClick;
        base.OnApplyTemplate();
        actionButton = GetTemplateChild("PART_ActionButton") as global::Microsoft.UI.Xaml.Controls.Button;
        if (actionButton is not null) actionButton.Click += OnActionClick;
        // Reapply so the new button's enabled flag matches the current State.
        ApplyState();
    }

    private static void OnStateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((TallabexConnectionStatus)sender).ApplyState();
    }

    private void OnActionClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // The action is recomputed from State at click time rather than stored from the last
        // ApplyState.
        ActionRequested?.Invoke(this, new TallabexConnectionActionEventArgs(ConnectionStatePresentation.Present(State).Action));
    }

    private void ApplyState()
    {
        var presentation = ConnectionStatePresentation.Present(State);
        Title = presentation.Label;
        ActionLabel = presentation.ActionLabel;
        IsBusy = presentation.IsBusy;
        // If the template has not supplied a button yet, this is skipped. The flag is set when
        // OnApplyTemplate calls ApplyState after finding the button.
        if (actionButton is not null) actionButton.IsEnabled = presentation.Action != ConnectionAction.None;
        SemanticState = presentation.Status;
        // The brush comes from the same status as SemanticState, so both describe one state after
        // each pass.
        StatusBrush = SemanticBrush.For(presentation.Status);
    }
}
