/*
 * Attached properties that expose a read-only Visible flag on enabled elements while keyboard
 * focus is within them and the latest relevant input was a navigation key. A global input hook
 * updates one shared static flag for all input in the application. Per-element handlers,
 * registered with handledEventsToo, recompute Visible on focus changes, key presses and mouse
 * presses. Turning Enabled off removes those handlers and clears Visible.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvato.App;

// Pointer focus does not show an indicator, but any navigation key since the
// last pointer input enables one while focus is inside the element.
public static class KeyboardFocusIndicator
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(KeyboardFocusIndicator),
            new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Shared by all elements; set to true after a navigation key and to false after any other key
    /// or a mouse press.
    /// </summary>
    private static bool navigationInput;

    /// <summary>
    /// The key is private, so outside code can read Visible but cannot set it.
    /// </summary>
    private static readonly DependencyPropertyKey VisiblePropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "Visible", typeof(bool), typeof(KeyboardFocusIndicator),
            new PropertyMetadata(false));

    public static readonly DependencyProperty VisibleProperty =
        VisiblePropertyKey.DependencyProperty;

    static KeyboardFocusIndicator()
    {
        // Runs before routing for all input in the application, so a click or key press outside
        // enabled elements still updates the flag.
        InputManager.Current.PreProcessInput += (_, args) =>
        {
            if (args.StagingItem.Input is KeyEventArgs key &&
                key.RoutedEvent == Keyboard.PreviewKeyDownEvent)
            {
                // Keys pressed with Alt report Key.System, so the actual key is read from
                // SystemKey.
                navigationInput = IsNavigation(key.Key == Key.System
                    ? key.SystemKey : key.Key);
            }
            else if (args.StagingItem.Input is MouseButtonEventArgs press &&
                press.ButtonState == MouseButtonState.Pressed)
            {
                navigationInput = false;
            }
        };
    }

    /// <summary>
    /// Only Tab, the arrow keys and the paging keys count; Enter, Space and letters clear the flag.
    /// </summary>
    private static bool IsNavigation(Key key) => key == Key.Tab ||
        key is Key.Left or Key.Up or Key.Right or Key.Down or Key.PageUp or
        Key.PageDown or Key.Home or Key.End;

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) =>
        element.SetValue(EnabledProperty, value);

    public static bool GetVisible(DependencyObject element) => (bool)element.GetValue(VisibleProperty);

    private static void EnabledChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        if (sender is not UIElement element) return;
        if ((bool)args.NewValue)
        {
            // The final true argument makes these handlers run even when a control has already
            // marked the event handled.
            element.AddHandler(Keyboard.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(FocusChanged), true);
            element.AddHandler(Keyboard.LostKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(FocusChanged), true);
            element.AddHandler(Keyboard.PreviewKeyDownEvent,
                new KeyEventHandler(KeyDown), true);
            element.AddHandler(Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler(MouseDown), true);
        }
        else
        {
            // RemoveHandler matches delegates by method, so these new delegate instances remove
            // the ones added above.
            element.RemoveHandler(Keyboard.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(FocusChanged));
            element.RemoveHandler(Keyboard.LostKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(FocusChanged));
            element.RemoveHandler(Keyboard.PreviewKeyDownEvent,
                new KeyEventHandler(KeyDown));
            element.RemoveHandler(Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler(MouseDown));
            element.SetValue(VisiblePropertyKey, false);
        }
    }

    private static void FocusChanged(object sender, RoutedEventArgs args)
    {
        var element = (UIElement)sender;
        // Lost-focus events also carry NewFocus, so moving focus between descendants keeps the
        // indicator, while leaving the element clears it.
        bool focused = args is KeyboardFocusChangedEventArgs keyboard &&
            (ReferenceEquals(keyboard.NewFocus, element) ||
            keyboard.NewFocus is Visual visual && element.IsAncestorOf(visual));
        element.SetValue(VisiblePropertyKey, focused && navigationInput);
    }

    private static void KeyDown(object sender, KeyEventArgs args)
    {
        // Sets Visible right away on navigation keys, so the indicator appears even when the key
        // does not move focus and no focus event follows.
        navigationInput = IsNavigation(args.Key == Key.System ?
            args.SystemKey : args.Key);
        if (navigationInput)
        {
            ((UIElement)sender).SetValue(VisiblePropertyKey, true);
        }
    }

    private static void MouseDown(object sender, MouseButtonEventArgs _)
    {
        // Hides the indicator immediately, even though focus stays inside the element.
        navigationInput = false;
        ((UIElement)sender).SetValue(VisiblePropertyKey, false);
    }
}
