/*
 * Turns the WPF Slider into a seek bar that shows a floating preview while the pointer hovers or
 * drags. The preview holds a time label and, once a channel is set, a thumbnail from
 * TimelinePreviewSource. Mouse and capture handlers feed UpdatePointer, which maps the pointer to
 * a value, updates the label and marker, opens the preview and queues an image request. Each image
 * worker serves requests in turn, using a revision counter so that only the newest position is
 * shown. SeekRequested reports the committed value after a click, a drag release or a key step.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

public class SeekSlider : Slider {
    /// <summary>
    /// Wraps the preview so it can be moved between template hosts as one element and positioned
    /// through Canvas.Left and Canvas.Top.
    /// </summary>
    private readonly Decorator previewContainer;
    private readonly StackPanel preview;
    private readonly TextBlock previewLabel;
    private readonly Image previewImage;
    private readonly Border imageSurface;
    /// <summary>
    /// Panel from the current template's PART_PreviewHost; the preview is shown only while one is
    /// found.
    /// </summary>
    private Panel? previewHost;
    private Channel? previewChannel;
    private TimelinePreviewSource? imageSource;
    /// <summary>
    /// Non-null while an image worker is running; RequestPreviewImage starts a new worker only when
    /// this is null.
    /// </summary>
    private CancellationTokenSource? imageRequest;
    /// <summary>
    /// Latest slider value the preview image should show; the running worker reads it at the start
    /// of each fetch.
    /// </summary>
    private double requestedImagePosition;
    /// <summary>
    /// Incremented on every image request so the worker can tell whether a newer position arrived
    /// during a fetch.
    /// </summary>
    private long imageRevision;
    /// <summary>
    /// Pointer x in control coordinates, rounded and clamped to the control width; the preview and
    /// marker are centred on it.
    /// </summary>
    private double previewX;
    /// <summary>
    /// Length of the default-format text last measured for the label width; zero forces the next
    /// default text to be measured.
    /// </summary>
    private int previewTextLength;
    /// <summary>
    /// Read-only dependency property: only this class holds the key, so outside code can bind to
    /// IsPreviewActive but cannot set it.
    /// </summary>
    private static readonly DependencyPropertyKey IsPreviewActivePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsPreviewActive), typeof(bool), typeof(SeekSlider), new PropertyMetadata(false));

    public static readonly DependencyProperty IsPreviewActiveProperty = IsPreviewActivePropertyKey.DependencyProperty;
    public bool IsPreviewActive => (bool)GetValue(IsPreviewActiveProperty);
    public Func<double, string>? PreviewFormatter { get; set; }
    public bool IsInteracting { get; private set; }
    public event Action<double>? SeekRequested;
    internal string PreviewText => previewLabel.Text;

    public SeekSlider() {
        SetResourceReference(StyleProperty, "PlayerTimeline");
        // The slider's own tooltip is removed and disabled, so the preview bubble is the only
        // hover feedback.
        ToolTip = null;
        ToolTipService.SetIsEnabled(this, false);
        previewLabel = new TextBlock {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            LineHeight = 21,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        // Tabular numerals give every digit the same width, so the label does not jitter as the
        // time changes.
        Typography.SetNumeralAlignment(previewLabel, FontNumeralAlignment.Tabular);
        var previewBackground = new Border {
            Background = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 4, 14, 4),
            Child = previewLabel,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        previewImage = new Image { Stretch = Stretch.Uniform, MaxHeight = 180 };
        imageSurface = new Border {
            Width = 245,
            Background = new SolidColorBrush(Color.FromRgb(38, 38, 38)),
            Child = previewImage,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = .8, Color = Colors.Black },
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(10)
        };
        // The preview starts collapsed and ignores hit testing, so it never takes mouse input from
        // the track below it.
        preview = new StackPanel { IsHitTestVisible = false, Focusable = false, Margin = new Thickness(0, 0, 0, 7.5), Visibility = Visibility.Collapsed };
        preview.Children.Add(imageSurface);
        preview.Children.Add(previewBackground);
        previewContainer = new Decorator { Child = preview, IsHitTestVisible = false, Focusable = false };
        preview.SizeChanged += (_, _) => { if (IsPreviewActive) PositionPreview(); };
        // Unloading, disabling or hiding the control ends any drag and closes the preview, so
        // capture and the image worker are not left running.
        Unloaded += (_, _) => CancelInteraction();
        IsEnabledChanged += (_, _) => { if (!IsEnabled) CancelInteraction(); };
        IsVisibleChanged += (_, _) => { if (!IsVisible) CancelInteraction(); };
        SizeChanged += (_, _) => { if (IsPreviewActive) PositionPreview(); };
    }
    public override void OnApplyTemplate() {
        base.OnApplyTemplate();
        // The template can be applied more than once, so the container is taken from the old host
        // before it is added to the new one.
        previewHost?.Children.Remove(previewContainer);
        previewHost = Template.FindName("PART_PreviewHost", this) as Panel;
        previewHost?.Children.Add(previewContainer);
        if (IsPreviewActive) PositionPreview();
    }
    internal void SetPreviewSource(Channel? channel) {
        // Setting the same channel again returns at once and keeps the current source and image.
        if (previewChannel == channel) return;
        CancelImageRequest();
        // The old source is disposed only after its worker is cancelled, then the image is cleared
        // so a thumbnail from the previous channel is never shown.
        imageSource?.Dispose();
        previewChannel = channel;
        imageSource = channel is null ? null : new TimelinePreviewSource(channel, null);
        previewImage.Source = null;
        imageSurface.Visibility = Visibility.Collapsed;
        SetPreviewOpen(false);
    }
    private void SetPreviewOpen(bool open) {
        if (open) {
            // Both visibility and the active flag are written only when they change; closing also
            // cancels the image worker.
            if (preview.Visibility != Visibility.Visible) preview.Visibility = Visibility.Visible;
            if (!IsPreviewActive) SetValue(IsPreviewActivePropertyKey, true);
            PositionPreview();
            return;
        }
        CancelImageRequest();
        if (preview.Visibility != Visibility.Collapsed) preview.Visibility = Visibility.Collapsed;
        if (IsPreviewActive) SetValue(IsPreviewActivePropertyKey, false);
    }
    private void PositionPreview() {
        if (!IsPreviewActive) return;
        // Measured with unbounded space to get the preview's natural size before it is placed.
        preview.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size size = preview.DesiredSize;
        // Uses the first placement, above the track. Passing previewX as the offset and adding it
        // back yields plain control coordinates: previewX 390, width 400, preview 100 wide clamps
        // to 300, x becomes -90, and Left is 300.
        Point point = PreviewPlacements(size, new Size(ActualWidth, ActualHeight), new Point(previewX, 0))[0].Point;
        Canvas.SetLeft(previewContainer, point.X + previewX);
        Canvas.SetTop(previewContainer, point.Y);
    }
    private void CancelImageRequest() {
        imageRequest?.Cancel();
        imageRequest?.Dispose();
        imageRequest = null;
    }
    private void RequestPreviewImage(double position) {
        requestedImagePosition = position;
        imageRevision++;
        // When a worker is already running, only the position and revision are updated; that
        // worker picks them up on its next pass.
        if (imageRequest is not null || imageSource is null) return;
        var request = imageRequest = new CancellationTokenSource();
        _ = UpdatePreviewImageAsync(imageSource, request);
    }
    private async Task UpdatePreviewImageAsync(TimelinePreviewSource source, CancellationTokenSource request) {
        var token = request.Token;
        try {
            long processed;
            do {
                // The short delay lets several pointer moves pile up, so one fetch serves them
                // all.
                await Task.Delay(30, token);
                processed = imageRevision;
                var image = await source.GetAsync(requestedImagePosition, token);
                // Stops if the request was cancelled or replaced, or if the preview closed, while
                // the fetch was awaited.
                if (token.IsCancellationRequested || !ReferenceEquals(imageRequest, request) || !IsPreviewActive) return;
                // The image is shown only when no newer request arrived during the fetch. For
                // example, a snapshot of 5 and two moves during the fetch leave 7, so the image is
                // dropped and the loop fetches again.
                if (processed == imageRevision) {
                    previewImage.Source = image;
                    // Width follows the control less the 10-unit margin on each side: a 200-wide
                    // slider gives 180, capped at 245 and never below 1.
                    imageSurface.Width = Math.Max(1, Math.Min(245, ActualWidth - 20));
                    imageSurface.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
                    PositionPreview();
                }
            } while (processed != imageRevision);
        } catch (OperationCanceledException) {
        } finally {
            // Only the worker that still owns imageRequest clears and disposes it; a replaced
            // worker leaves its successor's state alone.
            if (ReferenceEquals(imageRequest, request)) {
                imageRequest = null;
                request.Dispose();
            }
        }
    }
    public static string FormatTime(double seconds) {
        var value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Hours appear only from an hour on: 65 gives "01:05", 3725 gives "1:02:05", and negative
        // input shows "00:00".
        return value.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
    }
    /// <summary>
    /// Pointer position and capture are virtual, so they can be replaced without real mouse input.
    /// </summary>
    protected virtual Point PointerPosition(MouseEventArgs e) => e.GetPosition(this);
    protected virtual bool CapturePointer() => CaptureMouse();
    protected virtual void ReleasePointer() => ReleaseMouseCapture();
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
        if (!IsEnabled) return;
        Focus();
        // Dragging counts as started only if capture succeeds. Without capture no release is
        // tracked, so the click seeks at once.
        IsInteracting = CapturePointer();
        UpdatePointer(PointerPosition(e), true);
        if (!IsInteracting) SeekRequested?.Invoke(Value);
        e.Handled = true;
    }
    protected override void OnPreviewMouseMove(MouseEventArgs e) {
        if (IsEnabled) UpdatePointer(PointerPosition(e), IsInteracting);
        // During a drag the move is handled here; otherwise the slider's own handling still runs
        // after the hover preview is updated.
        if (IsInteracting) e.Handled = true; else base.OnPreviewMouseMove(e);
    }
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (!IsInteracting) { base.OnPreviewMouseLeftButtonUp(e); return; }
        // The release position is applied before the drag ends, so SeekRequested carries the final
        // value once.
        UpdatePointer(PointerPosition(e), true);
        IsInteracting = false;
        ReleasePointer();
        SeekRequested?.Invoke(Value);
        if (!IsMouseOver) SetPreviewOpen(false);
        e.Handled = true;
    }
    protected override void OnLostMouseCapture(MouseEventArgs e) {
        // Losing capture ends the drag and closes the preview without raising SeekRequested.
        IsInteracting = false;
        SetPreviewOpen(false);
        base.OnLostMouseCapture(e);
    }
    protected override void OnMouseLeave(MouseEventArgs e) {
        if (!IsInteracting) SetPreviewOpen(false);
        base.OnMouseLeave(e);
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e) {
        // Escape ends a drag without raising SeekRequested.
        if (e.Key == Key.Escape && IsInteracting) {
            CancelInteraction();
            e.Handled = true;
            return;
        }
        var value = e.Key switch {
            Key.Left or Key.Down => Value - 5,
            Key.Right or Key.Up => Value + 5,
            Key.PageDown => Value - 10,
            Key.PageUp => Value + 10,
            Key.Home => Minimum,
            Key.End => Maximum,
            _ => double.NaN
        };
        // Other keys, or any key while disabled, fall through to the slider. Steps are clamped, so
        // Left at value 3 with minimum 0 gives 0.
        if (!IsEnabled || double.IsNaN(value)) { base.OnPreviewKeyDown(e); return; }
        SetCurrentValue(RangeBase.ValueProperty, Math.Clamp(value, Minimum, Maximum));
        SeekRequested?.Invoke(Value);
        e.Handled = true;
    }
    private void CancelInteraction() {
        // Capture is released only if a drag was in progress, so the state is read before it is
        // cleared.
        var captured = IsInteracting;
        IsInteracting = false;
        if (captured) ReleasePointer();
        SetPreviewOpen(false);
    }
    private void UpdatePointer(Point position, bool changeValue) {
        // Does nothing until the template's track exists and has a positive travel width.
        if (Template.FindName("PART_Track", this) is not Track track) return;
        var travel = track.ActualWidth - track.Thumb.ActualWidth;
        if (travel <= 0) return;
        // The thumb centre travels from half the thumb width to track width minus half; e.g. track
        // 200, thumb 20 gives travel 180, and a pointer at x 110 maps to ratio about 0.56.
        var ratio = Math.Clamp((TranslatePoint(position, track).X - track.Thumb.ActualWidth / 2) / travel, 0, 1);
        // Right-to-left flow already mirrors the coordinate space, so the ratio is flipped only
        // for reversal.
        if (IsDirectionReversed) ratio = 1 - ratio;
        // Maps the ratio onto the range, for example 0.5 over 0 to 600 gives 300.
        var value = Minimum + ratio * (Maximum - Minimum);
        var x = Math.Round(Math.Clamp(position.X, 0, ActualWidth));
        var text = PreviewFormatter?.Invoke(value) ?? FormatTime(value);
        previewX = x;
        if (previewLabel.Text != text) previewLabel.Text = text;
        // Default text is measured with every digit as '8', so the width is recomputed only when
        // the text length changes, such as from "59:59" to "1:00:00", and not on every tick.
        if (PreviewFormatter is null && previewTextLength != text.Length) {
            previewTextLength = text.Length;
            var metrics = new FormattedText(new string(text.Select(character => char.IsDigit(character) ? '8' : character).ToArray()),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(previewLabel.FontFamily, previewLabel.FontStyle, previewLabel.FontWeight, previewLabel.FontStretch),
                previewLabel.FontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            previewLabel.Width = Math.Ceiling(metrics.WidthIncludingTrailingWhitespace) + 1;
        } else if (PreviewFormatter is not null) {
            // A custom formatter sizes the label to its content, and the length is reset so
            // returning to the default format measures again.
            previewLabel.Width = double.NaN;
            previewTextLength = 0;
        }
        if (Template.FindName("PART_PreviewMarker", this) is FrameworkElement markerElement &&
            markerElement.RenderTransform is TranslateTransform markerTransform) {
            // A frozen transform, for example one shared from a resource, cannot be changed, so it
            // is cloned first.
            if (markerTransform.IsFrozen) markerElement.RenderTransform = markerTransform = markerTransform.Clone();
            // Keeps the marker inside the control: width 10 at x 3 gives -2, clamped to 0.
            var markerX = Math.Clamp(x - markerElement.Width / 2, 0, Math.Max(0, ActualWidth - markerElement.Width));
            if (Math.Abs(markerTransform.X - markerX) > .1) markerTransform.X = markerX;
        }
        // Hovering passes false, so only a drag or click moves the slider value.
        if (changeValue) SetCurrentValue(RangeBase.ValueProperty, value);
        SetPreviewOpen(true);
        RequestPreviewImage(value);
    }
    internal CustomPopupPlacement[] PreviewPlacements(Size size, Size target, Point offset) {
        // The target can differ in size from the control; the scale factors map control
        // coordinates onto it, and a zero-sized control uses 1.
        var scaleX = ActualWidth > 0 ? target.Width / ActualWidth : 1;
        var scaleY = ActualHeight > 0 ? target.Height / ActualHeight : 1;
        // Centres the preview on the pointer but keeps it fully inside the target width.
        var controlX = Math.Clamp(previewX * scaleX - size.Width / 2, 0, Math.Max(0, target.Width - size.Width));
        var x = controlX - offset.X * scaleX;
        // The first placement sits above the track centre with a 10-unit gap, and the second sits
        // 10 units below the target.
        var trackCenter = (ActualHeight - 7.5) / 2;
        return [
            new CustomPopupPlacement(new Point(x, (trackCenter - 10 - offset.Y) * scaleY - size.Height), PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(x, target.Height + (10 - offset.Y) * scaleY), PopupPrimaryAxis.Horizontal)
        ];
    }
}
