/*
 * Shows Text in two stacked labels and crossfades on each change: over 180 ms the old text fades
 * out while rising 6 units, and the new text fades in while sliding up from 6 units below. Each
 * transition gets a version number from transition, so late Completed events from replaced
 * animations do nothing. Finish ends any transition at once and leaves only the current label
 * visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galvato.App;

public sealed class AnimatedStatusText : Grid
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(AnimatedStatusText),
        new PropertyMetadata("", (owner, _) => ((AnimatedStatusText)owner).Refresh()));

    /// <summary>
    /// Holds the outgoing text and stays at opacity 0 outside a transition.
    /// </summary>
    private readonly TextBlock previous = Label();
    private readonly TextBlock current = Label();
    /// <summary>
    /// Bumped when a transition starts and in every Finish, so a Completed handler only acts if
    /// nothing has happened since its animation began.
    /// </summary>
    private int transition;

    public AnimatedStatusText()
    {
        Children.Add(previous);
        Children.Add(current);
        previous.Opacity = 0;
        IsHitTestVisible = false;
        Unloaded += (_, _) => Finish();
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    private static TextBlock Label() => new()
    {
        FontSize = 16,
        Foreground = new SolidColorBrush(Color.FromRgb(167, 182, 189)),
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        RenderTransform = new TranslateTransform()
    };

    private void Refresh()
    {
        var oldText = current.Text;
        // Cutting the running crossfade first means previous only ever shows the most recent
        // outgoing text.
        Finish();
        current.Text = Text;
        // When not shown, animation is off, or there was no earlier text, the new text is simply
        // shown without animation.
        if (!IsLoaded || !IsVisible || !SystemParameters.ClientAreaAnimation || string.IsNullOrEmpty(oldText)) return;
        previous.Text = oldText;
        var version = ++transition;
        previous.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180)));
        current.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        previous.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -6, TimeSpan.FromMilliseconds(180)));
        var animation = new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(180))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        animation.Completed += (_, _) => { if (version == transition) Finish(); };
        current.RenderTransform.BeginAnimation(TranslateTransform.YProperty, animation);
    }

    private void Finish()
    {
        transition++;
        previous.BeginAnimation(OpacityProperty, null);
        // With animations removed, local values set the resting state: previous hidden and empty,
        // current fully opaque.
        previous.Opacity = 0;
        previous.Text = "";
        current.BeginAnimation(OpacityProperty, null);
        current.Opacity = 1;
        foreach (var label in new[] { previous, current })
            label.RenderTransform.BeginAnimation(TranslateTransform.YProperty, null);
    }
}
