/*
 * Stores and applies the channel country filter. Selections are kept in countryFilters, keyed per
 * playlist and section, or under one shared key for Live when sharing is on.
 * UpdateCountryFilterLabel rebuilds the chip bar from the encoded selection, and each chip's
 * remove button updates the selection, list, label and saved filter. FilterCountryChannelsAsync
 * filters a channel array using a cached per-array index of channels grouped by country code, plus
 * a small cache of per-selection result tasks.
 */
using System.Threading.Tasks;
using Galvato.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
namespace Galvato.App;
partial class MainWindow
{
    public bool ShareCountryFilter { get => shareCountryFilter; }
    /// <summary>
    /// Example: playlist "abc" with section "Live" gives "abc/Live", unless sharing is on, in which
    /// case every playlist uses SharedLiveCountryFilter.
    /// </summary>
    private string CountryFilterKey(string playlistId, string section)
        => shareCountryFilter && section == "Live"
            ? SharedLiveCountryFilter : playlistId + "/" + section;
    internal string? SavedCountryFilter(string? playlistId, string section) => playlistId is null
        ? null : countryFilters.GetValueOrDefault(CountryFilterKey(playlistId, section));
    public async Task SetShareCountryFilterAsync(bool share)
    {
        if (shareCountryFilter == share) return;
        // vodReady is awaited before countryFilters is touched. The same holds in
        // SaveCountryFilterAsync.
        await vodReady;
        shareCountryFilter = share;
        // The current selection is copied to the key that will be used from now on: the shared
        // key, or the active playlist's Live key. A null selection removes the entry.
        if (share)
        {
            if (selectedCountry is null) countryFilters.Remove(SharedLiveCountryFilter);
            else countryFilters[SharedLiveCountryFilter] = selectedCountry;
        }
        else if (activeId is not null)
        {
            if (selectedCountry is null) countryFilters.Remove(activeId + "/Live");
            else countryFilters[activeId + "/Live"] = selectedCountry;
        }
        QueueSave();
        try { await SaveOnDemandPreferencesAsync(userChange: true); }
        catch { Status.Text = Loc.T("Länderfilter konnte nicht gespeichert werden."); }
    }
    internal async Task SaveCountryFilterAsync(string? playlistId, string section, string? selection)
    {
        if (playlistId is null) return;
        await vodReady;
        string key = CountryFilterKey(playlistId, section);
        if (selection is null) countryFilters.Remove(key);
        else countryFilters[key] = selection;
        try { await SaveOnDemandPreferencesAsync(userChange: false); }
        catch { Status.Text = Loc.T("Länderfilter konnte nicht gespeichert werden."); }
    }
    private void UpdateCountryFilterLabel()
    {
        HashSet<string> countries = CountrySelection.Codes(selectedCountry);
        // The bar stays visible while the country list is open, even with no selection, and is
        // always hidden while history is shown.
        CountrySelectionBar.Visibility = !historyVisible && (countriesVisible || countries.Count > 0)
            ? Visibility.Visible : Visibility.Collapsed;
        CountryFilterBar.Visibility = countries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Hidden rather than Collapsed, so the button keeps its space and the layout does not
        // shift.
        ResetCountriesButton.Visibility = countriesVisible ? Visibility.Visible : Visibility.Hidden;
        CountrySelectionSummary.Visibility = Visibility.Collapsed;
        string[] selected = [.. countries.OrderBy(ChannelCountries.Name)];
        // The chips are rebuilt only when their tag sequence differs from the selection sorted by
        // country name, so unchanged selections keep their existing buttons.
        if (!ChannelCountryChips.Children.OfType<Button>().Select(chip => (string)chip.Tag)
            .SequenceEqual(selected))
        {
            ChannelCountryChips.Children.Clear();
            foreach (string code in selected)
            {
                var chip = CreateCountryChip(code);
                chip.Margin = new(0, 0, 4, 4);
                ChannelCountryChips.Children.Add(chip);
            }
        }
        ResetCountriesButton.IsEnabled = countries.Count > 0;
        NotifyGuideFilterChanged();
    }
    private Button CreateCountryChip(string code)
    {
        string name = ChannelCountries.Name(code);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Height = 16, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        content.Children.Add(new CountryFlagImage
        {
            Source = CountryFlags.Get(code) ?? (ImageSource)FindResource("WorldGlobe"),
            Width = 22, Height = 16, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The cross takes its stroke from the enclosing Button's Foreground, so it follows the
        // button's color.
        var bindForeground = new Binding("Foreground")
        {
            RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(Button), 1),
        };
        var cross = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M2,2 L10,10 M10,2 L2,10"), Width = 12, Height = 12,
            StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.None,
            Margin = new(6, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        cross.SetBinding(System.Windows.Shapes.Path.StrokeProperty, bindForeground);
        content.Children.Add(cross);
        var chip = new Button
        {
            Content = UiText.O(content), Cursor = System.Windows.Input.Cursors.Arrow,
            Tag = code, Height = 30, Padding = new(6, 3, 6, 3), Margin = new(0, 0, 4, 0),
        };
        System.Windows.Automation.AutomationProperties.SetName(chip, Loc.T(name + " aus Länderfilter entfernen"));
        chip.Click += RemoveCountry_Click;
        return chip;
    }
    private async void RemoveCountry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string code }) return;
        HashSet<string> countries = CountrySelection.Codes(selectedCountry);
        countries.Remove(code);
        selectedCountry = CountrySelection.Encode(countries);
        SyncCountrySelection();
        UpdateCountryFilterLabel();
        // The save is started before filtering and awaited afterwards, so both run at the same
        // time.
        var saving = SaveCountryFilterAsync(activeId, "Live", selectedCountry);
        await FilterAsync();
        await saving;
    }
    private CountryIndex GetCountryIndex(Channel[] channels)
    {
        // Indexes are matched by array reference and alias version, so a new array or a changed
        // alias table builds a new grouping.
        if (countryIndexes.FirstOrDefault(x => x.Source == channels
            && x.AliasVersion == ChannelCountries.AliasVersion) is { } cached) return cached;
        var index = new CountryIndex(channels, ChannelCountries.AliasVersion,
            Task.Run(() => channels.GroupBy(ChannelCountries.GetCode)
                .ToDictionary(g => g.Key, g => g.ToArray())));
        // Old indexes are dropped when their alias version is stale or their array is the one
        // being replaced. So are any whose array belongs to no library, except the current one.
        countryIndexes.RemoveAll(x => x.AliasVersion != ChannelCountries.AliasVersion
            || x.Source == channels);
        countryIndexes.RemoveAll(x => x.Source != channels
            && !libraries.Any(entry => entry.Playlist.Channels == x.Source));
        countryIndexes.Add(index);
        return index;
    }
    private async Task<Channel[]> FilterCountryChannelsAsync(Channel[] channels, string? selection)
    {
        if (selection is null) return channels;
        CountryIndex index = GetCountryIndex(channels);
        // Results are cached as tasks, so callers asking for the same selection at the same time
        // share one computation.
        if (index.Selections.TryGetValue(selection, out var cached)) return await cached;
        HashSet<string> selected = CountrySelection.Codes(selection);
        Dictionary<string, Channel[]> groups = await index.Groups;
        // A single country is a direct group lookup, and a missing code gives an empty array.
        // Several countries need a scan of all channels on the thread pool.
        var filtered = selected.Count == 1
            ? Task.FromResult(groups.GetValueOrDefault(selected.Single()) ?? [])
            : Task.Run(() => channels.Where(channel => selected.Contains(
                ChannelCountries.GetCode(channel))).ToArray());
        // At 8 cached selections the whole cache is cleared before the new one is added.
        if (index.Selections.Count >= 8) index.Selections.Clear();
        index.Selections[selection] = filtered;
        return await filtered;
    }
    private void SyncCountrySelection()
    {
        // updatingCountries stays true while the list's selection is rewritten here.
        updatingCountries = true;
        HashSet<string> selection = CountrySelection.Codes(selectedCountry);
        CountryList.SelectedItems.Clear();
        foreach (CountryEntry entry in CountryList.Items.OfType<CountryEntry>())
            if (entry.Code is null ? selection.Count == 0 : selection.Contains(entry.Code))
                CountryList.SelectedItems.Add(entry);
        updatingCountries = false;
    }
    private void ApplyCountries_Click(object sender, RoutedEventArgs e)
    {
        int transition = BeginSidebarTransition(favoritesOnly ? 1 : 0);
        ShowChannels();
        SidebarAnimation.Reveal(transition);
    }
}
