/*
 * Opens HTTP live streams and checks that they carry playable data, and runs a small WPF window
 * for timeshift, live recording and scheduled programmes. OpenAsync sends one GET under a time
 * limit, reads up to 16 KiB, probes those bytes, and on success hands the client and response over
 * to a LiveTransportStream. Failures come back as a LiveTransportOpen with a message instead of an
 * exception. The window reads all state from its owning MainWindow, refreshes when programmes
 * change and once a second, and sends every button through Run.
 */
namespace Galvato.App;

using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Galvato.Core;

/// <summary>
/// A null Stream with a null Failure means the caller's own token was cancelled. TimedOut is true
/// only when the patience limit fired.
/// </summary>
readonly record struct LiveTransportOpen(LiveTransportStream? Stream, string? Failure, bool TimedOut = false);

sealed class LiveSourceUnavailableException : IOException
{
    public LiveSourceUnavailableException(string reason, bool timedOut) : base(reason) => TimedOut = timedOut;

    public bool TimedOut { get; }
}

/// <summary>
/// Owns the client and response until Dispose. Prefix holds bytes already taken from Stream while
/// probing, so a reader must consume Prefix before reading Stream.
/// </summary>
sealed class LiveTransportStream(HttpClient client, HttpResponseMessage response, Stream stream, byte[] prefix) : IDisposable
{
    const int MaximumRedirects = 5;

    HttpClient client = client;

    HttpResponseMessage response = response;

    public Stream Stream { get; } = stream;

    public byte[] Prefix { get; } = prefix;

    public static async Task<LiveTransportOpen> OpenAsync(Channel channel, int patienceSeconds, CancellationToken token)
    {
        HttpClient? client = null;
        HttpResponseMessage? response = null;
        string? failure = null;
        try
        {
            var uri = new Uri(channel.Url);
            client = AppHttpClients.CreateRedirecting(TimeSpan.FromSeconds(patienceSeconds), MaximumRedirects);

            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source applies the patience limit to the headers, the body stream and the
            // prefix reads together, while still honouring the caller's token.
            cancellation.CancelAfter(TimeSpan.FromSeconds(patienceSeconds));
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Asks an ICY server not to interleave metadata blocks into the body, so the probed
            // bytes are stream data only.
            request.Headers.TryAddWithoutValidation("Icy-MetaData", "0");
            // ResponseHeadersRead returns as soon as the headers arrive, so the endless live body
            // is not buffered.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 404 gives "404 Not Found".
                failure = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                return new LiveTransportOpen(null, failure);
            }

            var source = await response.Content.ReadAsStreamAsync(cancellation.Token).ConfigureAwait(false);
            var prefix = new byte[16 * 1024];
            var filled = 0;
            // Stops at 16384 bytes or at end of stream. A stream that ends early leaves a shorter
            // prefix, which is still probed.
            while (filled < prefix.Length)
                if (await source.ReadAsync(prefix.AsMemory(filled, prefix.Length - filled), cancellation.Token).ConfigureAwait(false) is var read
                    && read == 0)
                    break;
                else
                    filled += read;

            var start = prefix.AsSpan(0, filled);
            // Playable only if the start looks like a stream and a sync position (not negative) is
            // found for the detected format.
            var playable = LiveStreamReader.LooksLikeStream(start)
                && LiveStreamProbe.FirstSync(start, LiveStreamProbe.DetectFormat(start)) >= 0;

            if (!playable)
            {
                failure = "Der Stream lieferte keine wiedergabefähigen Daten.";
                return new LiveTransportOpen(null, failure);
            }

            // Swapping the locals to null hands ownership to the result, so the finally block no
            // longer disposes them.
            return new LiveTransportOpen(new LiveTransportStream(
                Interlocked.Exchange(ref client, null)!, Interlocked.Exchange(ref response, null)!, source, prefix[..filled]), null);
        }
        catch (OperationCanceledException)
        {
            // A cancel that did not come from the caller's token must come from the patience
            // timer, so it is reported as a timeout.
            failure = token.IsCancellationRequested ? null : "Zeitüberschreitung";
            return new LiveTransportOpen(null, failure, failure is not null);
        }
        catch (Exception error)
        {
            failure = error.Message;
            return new LiveTransportOpen(null, failure);
        }
        finally
        {
            // Only non-null on failure paths, so a failed open releases the connection.
            response?.Dispose();
            client?.Dispose();
        }
    }

    public void Dispose()
    {
        response.Dispose();
        client.Dispose();
    }
}

public partial class LiveToolsWindow : Window
{
    readonly MainWindow host;

    /// <summary>
    /// True while Run awaits a host action. It disables every action button so that actions cannot
    /// overlap.
    /// </summary>
    bool busy;

    public LiveToolsWindow(MainWindow owner)
    {
        host = owner;
        InitializeComponent();
        SourceInitialized += (_, _) => NativeTheme.Apply(this, !host.IsLightTheme);
        host.ProgrammesChanged += Refresh;
        // Polls host state every second, because values such as the buffer status have no change
        // event here.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateControls();
        timer.Start();
        // Unsubscribing stops the host from keeping a closed window alive through its event.
        Closed += (_, _) =>
        {
            timer.Stop();
            host.ProgrammesChanged -= Refresh;
        };
        Refresh();
    }

    void Refresh()
    {
        // Reassigning ItemsSource drops the selection, so it is restored by Id. If no plan
        // matches, nothing is selected.
        var selected = (Plans.SelectedItem as ScheduledProgramme)?.Id;
        Plans.ItemsSource = host.ProgrammePlans;
        Plans.SelectedItem = host.ProgrammePlans.FirstOrDefault(p => p.Id == selected);
        EmptyPlans.Visibility = Plans.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateControls();
    }

    void UpdateControls()
    {
        BufferStatus.Text = Loc.T(host.TimeShiftStatus);
        TimeshiftButton.Content = UiText.O(host.TimeShiftActive ? "Zurück zu Live" : "Timeshift starten");
        TimeshiftButton.IsEnabled = !busy && host.CanCaptureLive;
        // Enabled for starting when the host can record, or for stopping an existing manual
        // recording, but not once that recording has completed.
        RecordButton.IsEnabled = !busy && (host.CanRecordPlayback || host.ManualRecording is not null) && host.ManualRecording?.State is not ProgrammeState.Completed;
        RecordButton.Content = UiText.O(host.ManualRecording is null ? "Live-TV aufnehmen" : "Aufnahme stoppen");
        PlayRecording.IsEnabled = !busy && Plans.SelectedItem is ScheduledProgramme { FilePath: not null } item
            && item.State is not (ProgrammeState.Active or ProgrammeState.Finalizing);
        CancelPlan.Content = UiText.O(Plans.SelectedItem is ScheduledProgramme { Manual: true, State: ProgrammeState.Active } ? "Aufnahme stoppen" : "Plan / Aufnahme abbrechen");
        CancelPlan.IsEnabled = !busy && Plans.SelectedItem is
            ScheduledProgramme { State: ProgrammeState.Scheduled or ProgrammeState.Active };
    }

    /// <summary>
    /// InvalidDataException messages are shown as they are and any other error gets a generic text.
    /// The finally block always clears busy and refreshes the list.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        busy = true;
        UpdateControls();
        try { await action(); Status.Text = Loc.T(host.OperationStatus); }
        catch (Exception error) { Status.Text = Loc.T(error is InvalidDataException ? error.Message : "Die Aktion konnte nicht ausgeführt werden."); }
        finally { busy = false; Refresh(); }
    }

    async void Record_Click(object sender, RoutedEventArgs e) => await Run(() => host.ToggleRecordingAsync());

    async void Timeshift_Click(object sender, RoutedEventArgs e) => await Run(() => host.TimeShiftActive ? host.ReturnToLiveAsync() : host.StartTimeShiftAsync());

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (Plans.SelectedItem is ScheduledProgramme item)
            await Run(() => host.PlayRecordingAsync(item));
    }

    async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Plans.SelectedItem is ScheduledProgramme item)
            await Run(() => host.CancelProgrammeAsync(item.Id));
    }

    void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // PlayRecording stays null until InitializeComponent has connected the named controls, so
        // early selection events are skipped.
        if (PlayRecording is not null)
            UpdateControls();
    }
}
