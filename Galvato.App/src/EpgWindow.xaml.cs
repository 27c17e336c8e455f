/*
 * Shows the programme guide for the host window's active playlist entry and one channel, and lets
 * the user edit the guide sources, start a load, search stations, preview schedules and save a
 * per-channel mapping. Guide data, mappings and loading all live in the host window. This window
 * keeps only the entry it captured at construction, and each action first checks that the host's
 * active entry still has the same Id. The busy flag stops overlapping loads, and ended stops
 * callbacks from writing to the window after it closes. Search runs through FilterAsync, which
 * cancels any search still in progress.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

public partial class EpgWindow : Window
{
    private readonly MainWindow host;
    private readonly PlaylistEntry entry;
    private readonly Galvato.Core.Channel? channel;
    private CancellationTokenSource? searchCancellation;
    private bool busy, ended;

    public EpgWindow(MainWindow owner, Galvato.Core.Channel? selectedChannel = null)
    {
        // The null-forgiving operator means the constructor assumes the owner already has an
        // active entry.
        host = owner; entry = owner.ActiveEntry!;
        channel = selectedChannel ?? owner.SelectedChannel;
        InitializeComponent();
        // Picks the dark native theme when the background's red component is below 128, so
        // Background must be a SolidColorBrush or the cast throws.
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((SolidColorBrush)Background).Color.R < 128);
        PlaylistName.Text = Loc.T(entry.Name); Url.Text = string.Join("\n", entry.GetEpgSources());
        GermanEpgInput.IsChecked = entry.GermanEpgSupplement;
        Info.Text = Loc.T(host.EpgDetails); ChannelName.Text = Loc.T(channel?.Name ?? "Kein IPTV-Sender ausgewählt");
        AssignButton.IsEnabled = channel != null;
        // The first filter runs with an empty query, and Contains("") is true for every string, so
        // the list starts with every station.
        RefreshAssignment(); Search.Text = ""; _ = FilterAsync();
        // On close, the pending search is cancelled and any load still running is cancelled
        // through the host.
        Closed += (_, _) => { ended = true; searchCancellation?.Cancel(); if (busy) host.CancelEpg(); };
    }
    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a load runs or once the host has switched to another entry.
        if (busy || host.ActiveEntry?.Id != entry.Id) return;
        // The edited sources are saved before loading; an InvalidDataException shows its message
        // and no load starts.
        try { host.UpdatePlaylistDetails(entry.Id, host.ActiveEntry!.Name, Url.Text, germanEpgSupplement: GermanEpgInput.IsChecked == true); }
        catch (InvalidDataException error) { Info.Text = Loc.T(error.Message); return; }
        busy = true; LoadButton.IsEnabled = GermanEpgInput.IsEnabled = Url.IsEnabled = false; CancelButton.Visibility = Visibility.Visible;
        // Progress text is shown only while the window is open, and the mapping and station list
        // are rebuilt only if it has not closed during the await.
        try { await host.LoadEpgAsync(true, text => { if (!ended) Info.Text = Loc.T(text); }); if (!ended) { RefreshAssignment(); await FilterAsync(); } }
        finally { busy = false; LoadButton.IsEnabled = GermanEpgInput.IsEnabled = Url.IsEnabled = true; CancelButton.Visibility = Visibility.Collapsed; }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => host.CancelEpg();
    /// <summary>
    /// Stations may not exist yet when TextChanged is raised during InitializeComponent, hence the
    /// null check.
    /// </summary>
    private async void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    { if (Stations != null) await FilterAsync(); }
    private async Task FilterAsync()
    {
        // Each call cancels the previous one, so only the newest query can fill the list.
        searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        var query = Search.Text.Trim();
        // The station set is captured before the delay, and an absent guide gives an empty list.
        var stations = host.Epg?.Data.Stations ?? Array.Empty<EpgStation>();
        try
        {
            // Works as a debounce: three keystrokes within 140 ms cancel the first two calls, and
            // only the last one runs the query.
            await Task.Delay(140, cancellation.Token);
            var matches = await Task.Run(() => stations
                .Where(s => s.Id.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            s.Names.Any(n => n.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray(), cancellation.Token);
            // Checked again because cancellation can arrive after Task.Run finishes.
            if (!cancellation.IsCancellationRequested && !ended) Stations.ItemsSource = matches;
        }
        catch (OperationCanceledException) { }
        finally { if (searchCancellation == cancellation) searchCancellation = null; }
    }
    private void RefreshAssignment()
    {
        // The result is null when no channel was given, no guide is loaded, or Match finds nothing
        // for the entry's mappings.
        var matched = channel == null ? null : host.Epg?.Match(channel, host.ActiveEntry?.EpgMappings);
        Assignment.Text = Loc.T(matched == null ? "Keine EPG-Zuordnung. Links einen passenden EPG-Sender auswählen." : "Zugeordnet: " + matched.Label);
        DisplaySchedule(matched);
    }
    private void DisplaySchedule(EpgStation? station)
    {
        // Shows only programmes that have not ended, capped at the first 80.
        Schedule.ItemsSource = station == null ? null : host.Epg?.Schedule(station.Id).Where(p => p.Stop > DateTimeOffset.UtcNow).Take(80).ToArray();
        // Items.Count is zero when ItemsSource is null, so a missing station gets the no-data
        // text.
        Description.Text = Loc.T(Schedule.Items.Count == 0 ? "Keine aktuellen Programmdaten vorhanden." : "Sendung für Details auswählen.");
    }
    private void Station_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (Schedule != null) DisplaySchedule(Stations.SelectedItem as EpgStation); }
    private void Programme_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (Description != null) Description.Text = Loc.T((Schedule.SelectedItem as EpgProgramme)?.Description ?? "Keine Beschreibung vorhanden."); }
    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (channel == null || host.ActiveEntry?.Id != entry.Id || Stations.SelectedItem is not EpgStation station) return;
        // Stores the station Id, then re-runs Match so the label and schedule show the saved
        // mapping.
        host.SetEpgMapping(channel, station.Id); RefreshAssignment(); Info.Text = Loc.T("EPG-Zuordnung gespeichert");
    }
    private void Auto_Click(object sender, RoutedEventArgs e)
    {
        if (channel == null || host.ActiveEntry?.Id != entry.Id) return;
        // Passes null, unlike the empty string that None_Click passes.
        host.SetEpgMapping(channel, null); RefreshAssignment();
    }
    private void None_Click(object sender, RoutedEventArgs e)
    {
        if (channel == null || host.ActiveEntry?.Id != entry.Id) return;
        host.SetEpgMapping(channel, ""); RefreshAssignment();
    }
}
