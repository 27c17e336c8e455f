using System.Windows;
using System.Windows.Input;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Asks whether the playback of the other kind may be stopped to free the provider connection;
/// accepting closes the dialog with true.
/// </summary>
public partial class PlaybackConnectionWindow : Window
{
    /// <param name="kind">The playback that would be stopped, such as "Live-TV".</param>
    /// <param name="playlistName">The playlist whose connections are all in use.</param>
    public PlaybackConnectionWindow(string kind, string playlistName)
    {
        InitializeComponent();
        Message.Text = Loc.F("Für „{0}“ ist keine Verbindung mehr frei. Die laufende Wiedergabe ({1}) wird beendet, damit diese Wiedergabe starten kann.",
            playlistName, Loc.T(kind));
        StopOther.Content = Loc.F("{0} beenden", Loc.T(kind));
    }

    void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Stop_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
