/*
 * Slider whose thumb jumps straight to the pointer on press and follows it while dragging. The
 * visible track ends at the smaller of TrackMaximum and Maximum. TrackValue mirrors Value clamped
 * into that span, so a larger Value pins the thumb at the track end while the tooltip still shows
 * the real percentage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Galvato.App;

/// <summary>Slider, dessen Thumb direkt an der Zeigerposition sitzt und übersteigerte Lautstärken anzeigt.</summary>
public class VolumeSlider : Slider
{
    /// <summary>
    /// Defaults to 100; every change re-clamps TrackValue and resizes the template's track.
    /// </summary>
    public static readonly DependencyProperty TrackMaximumProperty = DependencyProperty.Register(nameof(TrackMaximum), typeof(double),
        typeof(VolumeSlider), new PropertyMetadata((double)100, (d, _) => ((VolumeSlider)d).UpdateTrackRange()));
    /// <summary>
    /// The wrapper has no setter; inside this class only OnValueChanged and UpdateTrackRange write
    /// it.
    /// </summary>
    public static readonly DependencyProperty TrackValueProperty = DependencyProperty.Register(nameof(TrackValue), typeof(double),
        typeof(VolumeSlider), new PropertyMetadata((double)0));

    /// <summary>
    /// True only after a press obtained mouse capture; move and release events are handled here
    /// only then.
    /// </summary>
    private bool dragging;

    /// <summary>Punkt wird ganzzahlig ausgerichtet; nur absichtliche Auswahl bleibt fein.</summary>
    public bool RoundPointerValue { get; set; } = true;
    public double TrackMaximum { get => (double)GetValue(TrackMaximumProperty); set => SetValue(TrackMaximumProperty, value); }
    public double TrackValue => (double)GetValue(TrackValueProperty);

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        // Example: Minimum 0, Maximum 200, TrackMaximum 100 and Value 150 give TrackValue 100.
        SetValue(TrackValueProperty, Math.Clamp(newValue, Minimum, Math.Min(TrackMaximum, Maximum)));
        base.OnValueChanged(oldValue, newValue);
    }

    protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
    {
        base.OnMaximumChanged(oldMaximum, newMaximum);
        UpdateTrackRange();
    }

    private void UpdateTrackRange()
    {
        SetValue(TrackValueProperty, Math.Clamp(Value, Minimum, Math.Min(TrackMaximum, Maximum)));
        // Before a template is applied only TrackValue changes; OnApplyTemplate sizes the track
        // later.
        if (Template?.FindName("PART_Track", this) is Track track)
        {
            track.Maximum = Math.Min(TrackMaximum, Maximum);
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (Template.FindName("PART_Track", this) is Track track)
        {
            track.Maximum = Math.Min(TrackMaximum, Maximum);
            // The track's thumb follows the clamped TrackValue rather than Value.
            track.SetBinding(Track.ValueProperty, new System.Windows.Data.Binding(nameof(TrackValue))
            {
                Source = this,
                Mode = System.Windows.Data.BindingMode.OneWay
            });
        }
    }

    public VolumeSlider()
    {
        // Reuses the plain Slider style, which a subclass would not pick up by its own type key.
        SetResourceReference(StyleProperty, typeof(Slider));
        SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(Value))
        {
            Source = this,
            StringFormat = "Lautstärke: {0:0} %"
        });
    }

    protected virtual Point PointerPosition(MouseEventArgs e) => e.GetPosition(this);
    protected virtual bool CapturePointer() => CaptureMouse();
    protected virtual void ReleasePointer() => ReleaseMouseCapture();

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // If capture fails, the press still sets the value once, but later moves go to the base
        // slider.
        dragging = CapturePointer();
        UpdatePosition(PointerPosition(e));
        e.Handled = true;
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (!dragging)
        {
            base.OnPreviewMouseMove(e);
            return;
        }

        UpdatePosition(PointerPosition(e));
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!dragging)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            return;
        }

        UpdatePosition(PointerPosition(e));
        dragging = false;
        ReleasePointer();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture can end without a button release; clearing the flag stops later moves from
        // changing the value.
        dragging = false;
        base.OnLostMouseCapture(e);
    }

    private void UpdatePosition(Point point)
    {
        if (Template.FindName("PART_Track", this) is not Track track)
        {
            return;
        }

        // Distance the thumb centre can travel; it is zero or negative before layout, and then
        // nothing happens.
        double available = track.ActualWidth - track.Thumb.ActualWidth;
        if (available <= 0)
        {
            return;
        }

        // Example: track 210 wide, thumb 10, pointer at x 55 gives (55 − 5) / 200 = 0.25, which is
        // 25 on a 0–100 track.
        double fraction = (TranslatePoint(point, track).X - track.Thumb.ActualWidth / 2) / available;
        fraction = Math.Clamp(fraction, 0, 1);
        // Right-to-left is already mirrored in the track's coordinates, so the fraction is mirrored
        // only for reversal.
        if (IsDirectionReversed)
        {
            fraction = 1 - fraction;
        }

        double value = Minimum + fraction * (Math.Min(TrackMaximum, Maximum) - Minimum);
        // SetCurrentValue leaves any binding on Value in place; the value is rounded unless
        // RoundPointerValue is off.
        SetCurrentValue(RangeBase.ValueProperty, RoundPointerValue ? Math.Round(value) : value);
    }
}
