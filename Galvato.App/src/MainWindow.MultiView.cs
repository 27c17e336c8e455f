/*
 * Tears down the multi-view surface and hands playback back to a single video view.
 * CloseMultiViewAsync waits until no other multi-view change is running and raises the shared
 * changingMultiView flag for its own work. It then asks the surface which tile to keep, swaps that
 * tile's video view into the player panel through RestoreSingleVideo and ReplaceSingleVideo, and
 * rebuilds the now-playing state from the kept tile. When no tile comes back, only the overlay
 * content is restored and playback is left null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Galvato.App;

public partial class MainWindow
{
    internal async Task CloseMultiViewAsync(bool keepOne = true)
    {
        while (changingMultiView) await Task.Delay(10);
        // Kept in a local so the rest of the method works on one surface even though the field is
        // cleared later.
        var surface = multiView;
        if (surface is null) return;
        // Tile fullscreen and stream selection are ended first, so neither state still refers to a
        // surface that is about to be removed.
        ExitMultiViewTileFullscreen();
        EndMultiViewSelection();
        changingMultiView = true;
        try
        {
            ReleaseFloatingMultiView(surface);
            // The returned tile, or null, decides the rest: with null nothing is resumed and only
            // the overlay content is put back.
            var selected = await surface.FinishAsync(keepOne);
            ((Panel)PlayerSurface.Child).Children.Remove(surface);
            multiView = null;
            playback = selected?.Engine;
            if (selected is null) Video.Content = UiText.O(VideoOverlay);
            if (selected is not null)
            {
                RestoreSingleVideo(selected.Video);
                playing = selected.Channel;
                playingProfileId = selected.Source.Id;
                // A tile that was stopped in the grid stays stopped here, so playback is not
                // expected for it.
                expectingPlayback = !selected.Stopped;
                switching = false;
                // The group label has its leading pipe and space characters trimmed before
                // localisation, and a code with no flag image collapses the flag.
                var (code, group) = Galvato.Core.ChannelCountries.Display(playing.Name, playing.Group);
                NowPlaying.Text = Galvato.Core.Loc.T(group.TrimStart('|', ' '));
                NowPlaying.ToolTip = UiText.O(playing.Name + "\n" + playing.Group);
                NowPlayingFlag.Source = CountryFlags.Get(code);
                NowPlayingFlag.Visibility = NowPlayingFlag.Source is null ? Visibility.Collapsed : Visibility.Visible;
                // A muted tile comes back at volume 0 rather than its stored level, and the engine
                // is set from the slider so both agree.
                Volume.Value = selected.Audible ? selected.Volume : 0;
                playback.SetVolume((int)Volume.Value);
                Video.MediaPlayer = playback.Player;
                Video.Visibility = Visibility.Visible;
                TransitionCover.Visibility = Visibility.Collapsed;
                BeginPlaybackObservation();
                connectingSince = DateTime.UtcNow;
                UpdateFavorite();
                UpdateProgrammeSummary();
                ApplyDisplayLayout(fullscreen, cinema);
                Video.ResumeOverlay();
                playbackTimer.Start();
            }
        }
        finally { changingMultiView = false; }
    }

    /// <summary>
    /// Swaps the element behind the Video field and the registered name together, inserting at
    /// index 0 so the video stays beneath the panel's other children.
    /// </summary>
    private void ReplaceSingleVideo(BlackVideoView replacement)
    {
        var parent = (Panel)PlayerSurface.Child;
        parent.Children.Remove(Video);
        // The old name must be unregistered first, because registering a name that is already in
        // the scope throws.
        UnregisterName("Video");
        Video = replacement;
        RegisterName("Video", Video);
        parent.Children.Insert(0, Video);
    }

    private void RestoreSingleVideo(BlackVideoView video)
    {
        // The old view is disposed only after the replacement is in the panel, and the overlay
        // content is then set on the new view.
        var old = Video;
        ReplaceSingleVideo(video);
        old.Dispose();
        Video.Content = UiText.O(VideoOverlay);
    }
}
