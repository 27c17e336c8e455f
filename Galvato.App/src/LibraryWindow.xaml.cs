using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Playlist manager: adds an M3U file, an M3U address or an Xtream account, and edits or removes
/// the stored playlists. What the user types goes to the host unchanged; the host's validation
/// refuses an empty address or account, and its message is shown here.
/// </summary>
public partial class LibraryWindow : Window
{
    private readonly MainWindow host;
    private readonly bool addWizard;
    /// <summary>The stored playlist shown in the form, or null while a new one is entered.</summary>
    private PlaylistEntry? editing;
    private bool busy;

    public LibraryWindow(MainWindow owner, bool addWizard, string? playlistId = null)
    {
        host = owner;
        this.addWizard = addWizard;
        InitializeComponent();
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((SolidColorBrush)Background).Color.R < 128);
        // Playlist names are the user's own and are never translated.
        UiLocalizer.SetIgnore(Playlists, true);
        UiLocalizer.SetIgnore(NameInput, true);
        host.ImportStatusChanged += ShowImportStatus;
        Closed += (_, _) => host.ImportStatusChanged -= ShowImportStatus;
        RefreshList(addWizard ? null : playlistId ?? host.ActiveEntry?.Id);
        Loaded += (_, _) => { if (editing is null) Address.Focus(); };
    }

    /// <summary>
    /// Re-applies the source-choice style after a development XAML reload replaced it; false when
    /// the buttons already use the current style.
    /// </summary>
    public bool RefreshSourceButtonAppearance()
    {
        RadioButton[] buttons = [FileSource, UrlSource, XtreamSource];
        if (TryFindResource("SourceButton") is not Style style || buttons.All(button => button.Style == style)) return false;
        foreach (var button in buttons) button.Style = style;
        return true;
    }

    private void ShowImportStatus(string text) => Info.Text = Loc.T(text);

    private void RefreshList(string? selectedId)
    {
        Playlists.ItemsSource = host.Playlists.ToArray();
        Playlists.SelectedItem = host.Playlists.FirstOrDefault(entry => entry.Id == selectedId);
        // Nothing selected, including an empty library, opens the form for a new playlist.
        if (Playlists.SelectedItem is null) ShowNew();
    }

    private void ShowNew()
    {
        editing = null;
        FormTitle.Text = Loc.T("Neue Playlist");
        SaveButton.Content = Loc.T("Hinzufügen");
        RemoveButton.IsEnabled = false;
        UrlSource.IsChecked = true;
        Address.Text = Username.Text = NameInput.Text = EpgSources.Text = "";
        Password.Password = "";
        AutoRefresh.IsChecked = GermanEpg.IsChecked = true;
        if (IsLoaded) Address.Focus();
    }

    private void ShowEntry(PlaylistEntry entry)
    {
        editing = entry;
        FormTitle.Text = Loc.T("Playlist bearbeiten");
        SaveButton.Content = Loc.T("Speichern");
        RemoveButton.IsEnabled = true;
        var source = entry.Playlist.Source;
        (source?.Kind switch { "file" => FileSource, "xtream" => XtreamSource, _ => UrlSource }).IsChecked = true;
        Address.Text = source?.Location ?? "";
        Username.Text = source?.Username ?? "";
        Password.Password = source?.Password ?? "";
        NameInput.Text = entry.Name;
        EpgSources.Text = string.Join("\n", entry.GetEpgSources());
        AutoRefresh.IsChecked = entry.AutoRefresh;
        GermanEpg.IsChecked = entry.GermanEpgSupplement;
    }

    private string Kind => FileSource.IsChecked == true ? "file" : XtreamSource.IsChecked == true ? "xtream" : "url";

    private void Source_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent, before the later named elements exist.
        if (XtreamFields == null || BrowseButton == null || AddressLabel == null) return;
        XtreamFields.Visibility = Kind == "xtream" ? Visibility.Visible : Visibility.Collapsed;
        BrowseButton.Visibility = Kind == "file" ? Visibility.Visible : Visibility.Collapsed;
        AddressLabel.Text = Loc.T(Kind switch { "file" => "Datei", "xtream" => "Server", _ => "Adresse" });
    }

    private void Playlist_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Playlists.SelectedItem is PlaylistEntry entry) ShowEntry(entry);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Playlists.SelectedItem = null;
        ShowNew();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Filter = Loc.T("M3U-Playlist") + " (*.m3u;*.m3u8)|*.m3u;*.m3u8|" + Loc.T("Alle Dateien") + " (*.*)|*.*", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) Address.Text = dialog.FileName;
    }

    private void CancelImport_Click(object sender, RoutedEventArgs e) => host.CancelPlaylistImport();

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        SetBusy(true);
        try
        {
            if (editing is null) await AddAsync();
            else await SaveAsync(editing);
        }
        // The source check and the EPG list refuse invalid input with a message; the form stays
        // as typed.
        catch (InvalidDataException error) { Info.Text = Loc.T(error.Message); }
        finally { SetBusy(false); }
    }

    private async Task AddAsync()
    {
        var source = new PlaylistSource(Kind, Address.Text, Username.Text, Password.Password);
        if (!await host.AddPlaylistAsync(source, NameInput.Text, EpgSources.Text, AutoRefresh.IsChecked == true, GermanEpg.IsChecked == true))
            return;
        // Opened to add one playlist, the dialog is done; otherwise the new entry is shown.
        if (addWizard) { Close(); return; }
        RefreshList(host.ActiveEntry?.Id);
    }

    private async Task SaveAsync(PlaylistEntry entry)
    {
        host.UpdatePlaylistDetails(entry.Id, NameInput.Text, EpgSources.Text, AutoRefresh.IsChecked == true, GermanEpg.IsChecked == true);
        var stored = entry.Playlist.Source;
        var typed = new PlaylistSource(Kind, Address.Text, Kind == "xtream" ? Username.Text : null, Kind == "xtream" ? Password.Password : null);
        // A changed source replaces the playlist with a fresh import from it; the playlist is made
        // active first, because only the active playlist is reloaded.
        if (typed != (stored ?? new PlaylistSource(Kind, "")))
        {
            var edited = typed.Edit(typed.Location, typed.Username, typed.Password);
            if (host.ActiveEntry?.Id != entry.Id) await host.SwitchPlaylistAsync(entry.Id);
            if (host.ActiveEntry?.Id == entry.Id) await host.RefreshActivePlaylistAsync(edited);
        }
        else Info.Text = Loc.T("Gespeichert");
        RefreshList(entry.Id);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (busy || editing is not { } entry) return;
        if (MessageBox.Show(this, Loc.F("Playlist „{0}“ entfernen?", entry.Name), Loc.T("Playlist entfernen"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SetBusy(true);
        try
        {
            // The host refuses while an import runs, so an import cannot bring the entry back.
            if (!await host.RemovePlaylistAsync(entry.Id))
                Info.Text = Loc.T("Die Playlist kann während eines Imports nicht entfernt werden.");
        }
        finally { SetBusy(false); }
        RefreshList(host.ActiveEntry?.Id);
    }

    private void SetBusy(bool value)
    {
        busy = value;
        SaveButton.IsEnabled = RemoveButton.IsEnabled = !value;
        CancelImport.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (!value) RemoveButton.IsEnabled = editing is not null;
    }
}
