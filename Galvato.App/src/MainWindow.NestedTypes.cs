/*
 * Holds the window's private state types: records for an in-flight guide load and a channel
 * coverage count, a per-tile multi-view recording session, a playback session bag and a browse
 * filter snapshot. It also pauses on-demand playback when the window is minimized. The handler
 * checks the active player and the parked player separately, so one minimize can pause both.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Galvato.Core;
using LibVLCSharp.Shared;


namespace Galvato.App
{
    public partial class MainWindow : Window
    {
        private sealed record EpgLoad(DateTimeOffset Created, Task<EpgLoadResult> Task, CancellationTokenSource Cancellation);
        private sealed record Coverage(
        Channel[] Channels,
        EpgIndex Index,
        IReadOnlyDictionary<string, string> Mappings,
        DateTimeOffset Created,
        Task<(int Matches, int Programmed, int Total)> Task);
        private sealed class MultiViewRecordingSession(MultiViewTile tile, LiveRecordingBuffer.BufferedRecording buffer)
        {
            public MultiViewTile Tile { get; } = tile;
            public LiveRecordingBuffer.BufferedRecording Buffer { get; } = buffer;
            /// <summary>
            /// RunContinuationsAsynchronously stops code awaiting Ready from running inline on the
            /// thread that completes it.
            /// </summary>
            public TaskCompletionSource Ready { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Id starts null and is set after construction, so it stays null until something
            /// assigns it.
            /// </summary>
            public string? Id { get; set; }
            public bool Stopped { get; set; }
        }
        private sealed class PlaybackSession
        {
            /// <summary>
            /// Engine, Video and LiveDelay are required, so every object initializer must set all
            /// three or it will not compile.
            /// </summary>
            public required PlaybackController Engine { get; init; }
            public required BlackVideoView Video { get; init; }

            public bool IsVod { get; init; }
            public Channel Channel { get; init; }
            public string? PlaylistId { get; init; }
            public OnDemandPlayback? Media { get; init; }
            public bool Expected { get; init; }
            public int Volume { get; set; }
            public double AudibleVolume { get; init; }
            public long? ResumePosition { get; set; }
            public TimeShiftSession? TimeShift { get; init; }
            public CatchupRequest? Catchup { get; init; }
            public DateTimeOffset CatchupAnchor { get; init; }
            public long? CatchupSeek { get; init; }
            public bool CatchupFailed { get; init; }
            public required LivePauseDelay LiveDelay { get; init; }
            public MultiViewSurface? MultiView { get; init; }
            public bool TracksApplied { get; init; }
            public bool HistoryRecorded { get; init; }
        }

        private sealed record MultiViewBrowseState(
                string? PlaylistId,
                string Query,
                bool Expanded,
                string[] Exceptions);

        /// <summary>
        /// As an async void event handler, any exception from either await goes to the dispatcher
        /// instead of back to the caller.
        /// </summary>
        private async void OnWindowStateChanged(object? sender, EventArgs e)
        {
            // Pauses only when an on-demand item is current and the player reports Playing, so
            // nothing happens when either check fails.
            if (WindowState == WindowState.Minimized
                && Experience.PauseWhenMinimized
                && currentOnDemand is not null
                && playback?.Snapshot.State == VLCState.Playing)
            {
                await playback.SetPausedAsync(true);
            }

            // The pattern captures the parked engine into a local, and Media must be non-null, so
            // only parked on-demand playback is paused.
            if (WindowState == WindowState.Minimized
                && Experience.PauseWhenMinimized
                && parkedPlayback?.Media is not null
                && parkedPlayback.Engine is { } parked
                && parked.Snapshot is { State: VLCState.Playing })
            {
                await parked.SetPausedAsync(true);
            }
        }
    }
}
