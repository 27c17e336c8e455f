/*
 * Opens a button's menu after a 250 ms hover and closes it 150 ms after the pointer has left both
 * the button and the menu, unless keyboard use pinned it. Menus come from async factories, one per
 * button. Each request gets its own cancellation source, and a result is discarded if it was
 * superseded or the target changed. Only one button is targeted at a time, and Cancel resets
 * everything.
 */
namespace Galvato.App;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Controls = System.Windows.Controls;
using Threading = System.Windows.Threading;

/// <summary>Bounded hover, keyboard pinning and cancellation for one control menu.</summary>
internal sealed class PlayerMenuHover
{
    /// <summary>
    /// Register uses Dictionary.Add, so registering the same button twice throws.
    /// </summary>
    readonly Dictionary<Controls.Button, Func<CancellationToken, Task<Controls.ContextMenu>>> factories = new();
    readonly Threading.DispatcherTimer openTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly Threading.DispatcherTimer closeTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    CancellationTokenSource? pending;
    Controls.Button? target;
    Controls.ContextMenu? menu;
    bool overTarget, overMenu, keyboardPinned;

    public event Action<Controls.Button, Exception>? OpenFailed;

    public PlayerMenuHover()
    {
        openTimer.Tick += async delegate
        {
            openTimer.Stop();
            // Checks again that the pointer is still over the same target when the delay ends.
            if (target is { } button && overTarget && factories.TryGetValue(button, out var factory))
                await OpenAsync(button, factory);
        };
        closeTimer.Tick += delegate { closeTimer.Stop(); if (!overTarget && !overMenu && !keyboardPinned) Cancel(); };
    }
    public void Register(Controls.Button button, Func<CancellationToken, Task<Controls.ContextMenu>> factory)
    {
        factories.Add(button, factory);
        // Mouse events raised by a stylus are ignored, so pen or touch input does not trigger
        // hover opening.
        button.MouseEnter += delegate(object _, MouseEventArgs e) { if (e.StylusDevice is null) Enter(button); };
        button.MouseLeave += delegate(object _, MouseEventArgs e) { if (e.StylusDevice is null) Leave(button); };
        button.Unloaded += delegate { if (ReferenceEquals(button, target)) Cancel(); };
        button.IsEnabledChanged += delegate { if (!button.IsEnabled && ReferenceEquals(button, target)) Cancel(); };
        button.IsVisibleChanged += delegate { if (!button.IsVisible && ReferenceEquals(button, target)) Cancel(); };
    }
    internal void Enter(Controls.Button button)
    {
        RestoreTooltip(button);
        if (!button.IsEnabled || !button.IsVisible || !factories.ContainsKey(button)) return;
        // Moving to another button drops the previous target's menu and any pending request.
        if (!ReferenceEquals(target, button)) { Cancel(); target = button; }
        overTarget = true; closeTimer.Stop();
        // If the menu is a PlayerContextMenu that is fading out, setting IsOpen to true again
        // cancels its close through coercion.
        if (menu is { IsOpen: true }) { menu.IsOpen = true; return; }
        if (pending is not null) return;
        openTimer.Stop(); openTimer.Start();
    }
    internal void Leave(Controls.Button button)
    {
        if (!ReferenceEquals(target, button)) return;
        // While no menu exists, the pending factory call is abandoned; once a menu is open, only
        // the delayed close is scheduled.
        overTarget = false; openTimer.Stop(); if (menu is null) CancelPending(); ScheduleClose();
    }
    public Task OpenImmediatelyAsync(Controls.Button button, Func<CancellationToken, Task<Controls.ContextMenu>> factory)
    {
        RestoreTooltip(button);
        Cancel(); target = button; overTarget = button.IsMouseOver;
        // The menu is pinned when the pointer is not over the button or when
        // KeyboardFocusIndicator.GetVisible reports true, so a pointer leaving does not close it.
        keyboardPinned = !button.IsMouseOver || KeyboardFocusIndicator.GetVisible(button);
        return OpenAsync(button, factory);
    }
    public void CancelPendingExcept(Controls.Button button) { if (!ReferenceEquals(target, button)) Cancel(); }
    public void Cancel()
    {
        openTimer.Stop(); closeTimer.Stop(); CancelPending();
        var old = menu; Detach(); target = null; overTarget = overMenu = keyboardPinned = false;
        if (old is not null) old.IsOpen = false;
    }
    readonly Dictionary<Controls.Button, (object Previous, object Failed)> failedTooltips = new();
    void RestoreTooltip(Controls.Button button)
    {
        // The tooltip is restored only if it is still the one left after the failure, so a tooltip
        // changed since then is kept.
        if (failedTooltips.Remove(button, out var tooltip) && ReferenceEquals(button.ToolTip, tooltip.Failed))
            button.ToolTip = tooltip.Previous;
    }
    void CancelPending()
    {
        var request = pending; pending = null; request?.Cancel(); request?.Dispose();
    }
    async Task OpenAsync(Controls.Button button, Func<CancellationToken, Task<Controls.ContextMenu>> factory)
    {
        if (!button.IsEnabled || !button.IsVisible) return;
        CancelPending();
        var request = new CancellationTokenSource(); pending = request;
        var token = request.Token;
        try
        {
            var created = await factory(token);
            // Closes and drops the created menu if this request was cancelled or superseded, the
            // target changed, or the button became unusable while the factory ran.
            if (token.IsCancellationRequested || !ReferenceEquals(pending, request) || !ReferenceEquals(target, button) || !button.IsEnabled || !button.IsVisible)
            {
                if (created is not null) created.IsOpen = false;
                return;
            }
            if (created is null) return;
            Detach(); menu = created;
            menu.MouseEnter += MenuEnter; menu.MouseLeave += MenuLeave; menu.PreviewKeyDown += MenuKeyDown; menu.Closed += MenuClosed;
            menu.IsOpen = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested)
            {
                var previous = button.ToolTip;
                OpenFailed?.Invoke(button, exception);
                // Stores the tooltip from before and after the handler runs, so RestoreTooltip can
                // undo whatever tooltip the handler set.
                failedTooltips[button] = (previous, button.ToolTip);
            }
        }
        finally
        {
            // Disposes the source only if no later request replaced it, because CancelPending has
            // already disposed a replaced source.
            if (ReferenceEquals(pending, request)) { pending = null; request.Dispose(); }
        }
    }
    void MenuEnter(object sender, MouseEventArgs e) { overMenu = true; closeTimer.Stop(); if (menu is not null) menu.IsOpen = true; }
    void MenuLeave(object sender, MouseEventArgs e) { overMenu = false; ScheduleClose(); }
    /// <summary>
    /// Any key other than Escape pins the menu, so keyboard navigation keeps it open after the
    /// pointer leaves.
    /// </summary>
    void MenuKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Cancel(); else keyboardPinned = true; }
    void ScheduleClose() { if (overTarget || overMenu || keyboardPinned) return; closeTimer.Stop(); closeTimer.Start(); }
    void MenuClosed(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, menu)) return;
        openTimer.Stop(); closeTimer.Stop(); CancelPending(); Detach();
    }
    void Detach()
    {
        if (menu is null) return;
        menu.MouseEnter -= MenuEnter; menu.MouseLeave -= MenuLeave; menu.PreviewKeyDown -= MenuKeyDown; menu.Closed -= MenuClosed;
        menu = null; overMenu = false;
    }
}
