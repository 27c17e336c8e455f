/*
 * Shows an update offer's release notes and runs a caller-supplied download delegate with progress
 * reporting and cancellation. The constructor sets the title, the size and the version label, then
 * turns each release's Markdown into a FlowDocument. Install_Click owns one
 * CancellationTokenSource per attempt and stores it in `downloading`. Cancel_Click, Escape and
 * Window_Closing cancel that attempt, and a close requested mid-download is deferred until the
 * attempt unwinds. In preview mode the delegate is never called: a timed simulation drives the
 * progress bar and InstallRequested stays false.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvato.App;

public partial class UpdateWindow : Window
{
    /// <summary>
    /// Receives the progress sink and the attempt's token; a reported value of 100 or more switches
    /// the label to the checking text.
    /// </summary>
    private readonly Func<IProgress<int>, CancellationToken, Task> download;
    /// <summary>
    /// Non-null exactly while an attempt runs; it blocks re-entry and is the handle that cancel,
    /// Escape and closing all signal.
    /// </summary>
    private CancellationTokenSource? downloading;
    /// <summary>
    /// Set when closing was vetoed mid-download, so the finally block in Install_Click closes once
    /// the attempt has unwound.
    /// </summary>
    private bool closeAfterCancel;
    private readonly bool preview;
    public bool InstallRequested { get; private set; }

    public UpdateWindow(AppUpdateOffer offer, Func<IProgress<int>, CancellationToken, Task> download, bool preview = false)
    {
        this.download = download;
        this.preview = preview;
        InitializeComponent();
        // The plural heading is used only for more than one release with no notes warning;
        // otherwise the title text is left unchanged.
        if (offer.Releases.Length > 1 && offer.NotesWarning is null)
            UpdateTitle.Text = Core.Loc.T($"Es sind {offer.Releases.Length:N0} neuere Versionen verfügbar!");
        // Keeps a 32 px margin inside the work area, e.g. a 500 px tall work area gives a height
        // of 468.
        Width = Math.Min(576, SystemParameters.WorkArea.Width - 32);
        Height = Math.Min(500, SystemParameters.WorkArea.Height - 32);
        if (preview)
        {
            Title = "Simple TV · Update-Vorschau";
            ProgressLabel.Text = Core.Loc.T("Vorschau · Keine Installation");
        }
        // The date comes from the release entry matching the offered version; with no match or no
        // PublishedAt the suffix is empty.
        var current = offer.Releases.FirstOrDefault(release => release.Version == offer.Version)?.PublishedAt;
        var currentDate = current is { } date ? " (" + date.ToLocalTime().ToString("dd.MM.yyyy - HH:mm", System.Globalization.CultureInfo.InvariantCulture) + ")" : "";
        VersionLabel.Text = Core.Loc.T((preview ? "Vorschau: " : "") + "v" + offer.Version + currentDate);
        RenderNotes(offer);
        Loaded += async (_, _) =>
        {
            CloseButton.Focus();
            // Auto-start runs only in preview with the environment variable set to "1", and only
            // if the window is still shown and idle after one second.
            if (!preview || Environment.GetEnvironmentVariable("GALVATO_UPDATE_ANIMATION") != "1") return;
            await Task.Delay(1000);
            if (IsVisible && downloading is null) Install_Click(this, new RoutedEventArgs());
        };
    }

    private void RenderNotes(AppUpdateOffer offer)
    {
        var document = new FlowDocument { PagePadding = new Thickness(0), FontFamily = FontFamily, FontSize = 12 };
        var muted = (Brush)FindResource("Muted");
        var foreground = (Brush)FindResource("Text");
        // The Background resource must be a SolidColorBrush, because its colour picks one of two
        // fixed accents depending on whether its red channel exceeds 128.
        var background = ((System.Windows.Media.SolidColorBrush)FindResource("Background")).Color;
        var accent = new SolidColorBrush(background.R > 128
            ? Color.FromRgb(22, 112, 64)
            : Color.FromRgb(117, 211, 155));
        if (offer.NotesWarning is not null) Paragraph(offer.NotesWarning, 12, muted, false, new(0, 0, 0, 12));
        var multiple = offer.Releases.Length > 1;
        foreach (var release in offer.Releases)
        {
            if (multiple)
            {
                var title = Paragraph("Version " + release.Version, 14, accent, true, new(0, 2, 0, 10));
                if (release.PublishedAt is { } date)
                    title.Inlines.Add(new Run(Core.Loc.T(" (" + date.ToLocalTime().ToString("dd.MM.yyyy - HH:mm", System.Globalization.CultureInfo.InvariantCulture) + ")")) { FontSize = 12, FontWeight = FontWeights.Normal, Foreground = muted });
            }
            // CRLF is normalised, lines are trimmed and blank lines dropped, so spacing comes only
            // from paragraph margins.
            var lines = release.Markdown.Replace("\r\n", "\n").Split('\n').Select(raw => raw.Trim()).Where(line => line.Length > 0).ToList();
            // Drops a leading title that only repeats this release's version.
            if (lines.Count > 0 && IsVersionTitle(lines[0], release.Version)) lines.RemoveAt(0);
            foreach (var raw in lines)
            {
                var heading = Regex.Match(raw, @"^(#{1,6})\s+(.+)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                var bullet = Regex.Match(raw, @"^[-*+]\s+(.+)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                // Headings lose their hashes and bullets become "• "; e.g. "- **Fix** in `x`"
                // becomes "• Fix in x" after the next step.
                var text = heading.Success ? heading.Groups[2].Value : bullet.Success ? "• " + bullet.Groups[1].Value : raw;
                // Bold, inline code and links are replaced by their inner text; "[Docs](u)" keeps
                // only "Docs".
                text = Regex.Replace(text, @"\*\*([^*]+)\*\*|`([^`]+)`|\[([^\]]+)\]\([^)]+\)",
                    match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value,
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                Paragraph(text, heading.Success ? 13 : 12, heading.Success ? foreground : muted, heading.Success, heading.Success ? new(0, 10, 0, 6) : new(0, 3, 0, 3));
            }
            // An empty paragraph acts as spacing after each release.
            Paragraph("", 12, muted, false, new(0, 0, 0, 6));
        }
        ReleaseNotes.Document = document;
        return;

        // Appends a localized paragraph with a line height of 1.55 × size and returns it, so
        // callers can add inlines such as the release date.
        Paragraph Paragraph(string text, double size, Brush color, bool bold, Thickness margin)
        {
            var paragraph = new Paragraph(new Run(Core.Loc.T(text))) { FontSize = size, Foreground = color, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = margin, LineHeight = size * 1.55 };
            document.Blocks.Add(paragraph);
            return paragraph;
        }
    }
    /// <summary>
    /// Needs "#" plus whitespace, and the version must not touch other digits or dots: for "1.2",
    /// "# Version 1.2" matches but "# 1.2.3", "# 11.2" and "## 1.2" do not.
    /// </summary>
    private static bool IsVersionTitle(string line, string version) => Regex.IsMatch(line, @"^#\s+.*(?<![\d.])" + Regex.Escape(version) + @"(?![\d.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private async void Install_Click(object? sender, RoutedEventArgs e)
    {
        if (downloading is not null) return;
        // Progress callbacks can arrive after this attempt ends; the identity check against
        // `downloading` drops them.
        using var attempt = new CancellationTokenSource();
        downloading = attempt;
        // Clears any leftover preview animation, which would otherwise override the reset value.
        DownloadProgress.BeginAnimation(AnimatedProgress.ValueProperty, null);
        DownloadProgress.Value = 0;
        // Only Cancel stays enabled, so the attempt can be left only through cancellation.
        InstallButton.IsEnabled = CloseButton.IsEnabled = false;
        InstallButton.Content = UiText.O("Download läuft …");
        CancelButton.Content = UiText.O("Download abbrechen");
        ErrorLabel.Visibility = Visibility.Collapsed;
        ProgressLabel.Text = Core.Loc.T("Download 0 %");
        var progress = new Progress<int>(value =>
        {
            if (downloading != attempt || attempt.IsCancellationRequested) return;
            DownloadProgress.Value = Math.Clamp(value, 0, 100);
            ProgressLabel.Text = Core.Loc.T(value >= 100 ? "Update wird geprüft …" : $"Download {value} %");
        });
        try
        {
            // Preview returns through finally without touching InstallRequested.
            if (preview)
            {
                await SimulateDownloadAsync(attempt.Token);
                return;
            }
            await download(progress, attempt.Token);
            // A delegate that completes normally after cancellation is still treated as cancelled.
            attempt.Token.ThrowIfCancellationRequested();
            InstallRequested = true;
            // Cleared before Close so Window_Closing doesn't veto it.
            downloading = null;
            Close();
        }
        catch (OperationCanceledException)
        {
            ProgressLabel.Text = Core.Loc.T(preview ? "Vorschau abgebrochen." : "Download abgebrochen.");
            DownloadProgress.BeginAnimation(AnimatedProgress.ValueProperty, null);
            DownloadProgress.Value = 0;
        }
        catch
        {
            ProgressLabel.Text = Core.Loc.T("Update fehlgeschlagen.");
            ErrorLabel.Text = Core.Loc.T("Das Update konnte nicht geladen, geprüft oder installiert werden. Bitte erneut versuchen.");
            ErrorLabel.Visibility = Visibility.Visible;
        }
        finally
        {
            downloading = null;
            InstallButton.IsEnabled = CloseButton.IsEnabled = CancelButton.IsEnabled = true;
            InstallButton.Content = UiText.O(preview ? "Erneut abspielen" : "Jetzt installieren");
            CancelButton.Content = UiText.O("Abbrechen");
            // Performs the close deferred by Window_Closing; after a successful install Close was
            // already called.
            if (closeAfterCancel && !InstallRequested) Close();
        }
    }

    /// <summary>
    /// Simulates 1200 MB at 40 ± 6 MB/s, taking about 30 s, then two 1.2 s stages; cancellation
    /// surfaces as the OperationCanceledException thrown by Task.Delay.
    /// </summary>
    private async Task SimulateDownloadAsync(CancellationToken token)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double downloaded = 0, previousTime = 0;
        const double totalMb = 1200;
        while (downloaded < totalMb)
        {
            await Task.Delay(100, token);
            var elapsed = clock.Elapsed.TotalSeconds;
            var speed = 40 + 6 * Math.Sin(elapsed * .65);
            // Advances by measured elapsed time rather than the nominal 100 ms; e.g. the first 0.1
            // s at 40 MB/s adds about 4 MB, or 0.33 %.
            downloaded = Math.Min(totalMb, downloaded + speed * (elapsed - previousTime));
            previousTime = elapsed;
            var percent = downloaded / totalMb * 100;
            var before = DownloadProgress.Value;
            DownloadProgress.Value = percent;
            // FillBehavior.Stop hands the property back to the local value set just before, once
            // the animation ends.
            if (SystemParameters.ClientAreaAnimation) DownloadProgress.BeginAnimation(AnimatedProgress.ValueProperty, new System.Windows.Media.Animation.DoubleAnimation(before, percent, TimeSpan.FromMilliseconds(100)) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            // Uses the current speed, e.g. 600 MB left at 40 MB/s gives "00:15".
            var remaining = TimeSpan.FromSeconds(Math.Ceiling((totalMb - downloaded) / speed));
            ProgressLabel.Text = Core.Loc.T($"Vorschau · {Math.Floor(percent):N0} % · {downloaded:N0} / {totalMb:N0} MB\n{speed:N1} MB/s · Noch {remaining:mm\\:ss}");
        }
        ProgressLabel.Text = Core.Loc.T("Vorschau · Paket wird geprüft …");
        await Task.Delay(1200, token);
        ProgressLabel.Text = Core.Loc.T("Vorschau · Installation wird vorbereitet …");
        await Task.Delay(1200, token);
        ProgressLabel.Text = Core.Loc.T("Vorschau abgeschlossen · Nichts installiert.");
    }

    /// <summary>
    /// When idle it closes; otherwise it only requests cancellation, and Install_Click's handlers
    /// reset the UI.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        if (downloading is null) Close();
        else
        {
            CancelButton.IsEnabled = false;
            ProgressLabel.Text = Core.Loc.T("Download wird abgebrochen …");
            downloading.Cancel();
        }
    }
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    private void Window_KeyDown(object? sender, KeyEventArgs e) { if (e.Key != Key.Escape) return; e.Handled = true; Cancel_Click(sender, e); }
    /// <summary>
    /// Closing mid-download is vetoed and turned into a cancellation followed by a deferred close.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (downloading is null) return;
        e.Cancel = true;
        closeAfterCancel = true;
        downloading.Cancel();
    }
}
