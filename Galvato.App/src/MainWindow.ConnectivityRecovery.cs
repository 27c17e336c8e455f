/*
 * Keeps network playback going across network loss, address changes and system standby. System
 * network and power events arrive off the UI thread. DispatchConnectivity marshals them to the
 * dispatcher, and the availability and suspend handlers keep their flags and the recovery state in
 * step. When the environment allows it again, QueueConnectivityRecovery starts a debounced,
 * cancellable RecoverConnectivityAsync. That method rechecks the playback session before and after
 * waiting, and only then reconnects.
 */
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Galvato.Core;
using LibVLCSharp.Shared;
using Microsoft.Win32;
namespace Galvato.App;
partial class MainWindow
{
    private void InitializeConnectivityRecovery()
    {
        networkAvailable = NetworkInterface.GetIsNetworkAvailable();
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        SystemEvents.PowerModeChanged += PowerModeChanged;
    }
    /// <summary>
    /// These static events keep a reference to this window until they are removed, so this must run
    /// on close.
    /// </summary>
    private void CloseConnectivityRecovery()
    {
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        SystemEvents.PowerModeChanged -= PowerModeChanged;
        CancelPendingPlaybackRecovery();
    }
    private void DispatchConnectivity(Action action)
    {
        if (Dispatcher.HasShutdownStarted) return;
        // closing is checked when the queued action runs, not when it is queued, because the
        // window can start closing in between.
        Dispatcher.BeginInvoke(new Action(() => { if (!closing) action(); }));
    }
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => DispatchConnectivity(() => HandleNetworkAvailability(e.IsAvailable));
    /// <summary>
    /// An address change may leave the network up yet still break the stream, so a non-forced
    /// recovery is queued. It skips the reconnect if frames keep decoding.
    /// </summary>
    private void NetworkAddressChanged(object? sender, EventArgs e)
        => DispatchConnectivity(() =>
        {
            bool available = NetworkInterface.GetIsNetworkAvailable();
            if (available != networkAvailable) HandleNetworkAvailability(available);
            else if (available) QueueConnectivityRecovery(false);
        });
    private void PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only Suspend and Resume matter; other power mode changes are ignored.
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
            DispatchConnectivity(() => HandlePowerSuspended(e.Mode == PowerModes.Suspend));
    }
    private bool NetworkPlayback => multiView is null && playing is { } channel && !IsLocalPlayback(channel);
    private bool PlaybackEnvironmentBlocked => NetworkPlayback && (!networkAvailable || powerSuspended);
    private void HandleNetworkAvailability(bool available)
    {
        bool changed = networkAvailable != available;
        networkAvailable = available;
        // Local playback does not depend on the network, so the recovery state is told the network
        // is available whatever the adapter status.
        recovery.SetNetworkAvailable(!NetworkPlayback || available, Environment.TickCount64);
        if (!available)
        {
            CancelPendingPlaybackRecovery();
            // The on-demand position is saved before the stream fails, so playback can resume from
            // the same point.
            if (NetworkPlayback && expectingPlayback)
            {
                CaptureOnDemandPosition();
                ShowConnectivityStatus();
            }
        }
        else if (changed) QueueConnectivityRecovery(true);
    }
    private void HandlePowerSuspended(bool suspended)
    {
        bool changed = powerSuspended != suspended;
        powerSuspended = suspended;
        recovery.SetSuspended(suspended, Environment.TickCount64);
        if (suspended)
        {
            CaptureOnDemandPosition();
            CancelPendingPlaybackRecovery();
        }
        else if (changed) QueueConnectivityRecovery(true);
    }
    private void ShowConnectivityStatus()
    {
        // The cover is shown only when no video frame has been displayed yet, so a frozen last
        // frame stays on screen.
        if (playback?.Snapshot.HasVideo != true) TransitionCover.Visibility = Visibility.Visible;
        TransitionText.Text = PlaybackStatus.Text = Galvato.Core.Loc.T(powerSuspended
            ? "Wiedergabe wird nach dem Standby fortgesetzt \u2026"
            : "Keine Netzwerkverbindung · Warte auf Verbindung \u2026");
        ShowPlaybackStatus(true);
    }
    private void CancelPendingPlaybackRecovery()
    {
        connectivityCancellation?.Cancel();
        reconnectCancellation?.Cancel();
    }
    private void QueueConnectivityRecovery(bool force)
    {
        // Any earlier queued attempt is cancelled, so only the newest request stays pending.
        connectivityCancellation?.Cancel();
        if (!NetworkPlayback || PlaybackEnvironmentBlocked || closing
            || (!expectingPlayback && !reconnectExhausted)
            || playback is not { } engine || pendingPause == true
            || engine.Snapshot.State == VLCState.Paused
            || engine.Snapshot.State == VLCState.Ended && engine.Snapshot.Length > 0)
            return;
        var cancellation = new CancellationTokenSource();
        connectivityCancellation = cancellation;
        connectivityRecovery = RecoverConnectivityAsync(force, cancellation);
    }
    private async Task RecoverConnectivityAsync(bool force, CancellationTokenSource cancellation)
    {
        PlaybackController engine = playback!;
        int generation = switchGeneration;
        int request = playbackSessionRequest;
        // The decoded-frame count taken here lets a non-forced attempt see whether playback went
        // on by itself.
        long frames = engine.Snapshot.DecodedFrames;
        try
        {
            // The 700 ms delay lets a burst of network events collapse into one attempt.
            await Task.Delay(700, cancellation.Token);
            if (closing || PlaybackEnvironmentBlocked || engine != playback || generation != switchGeneration
                || request != playbackSessionRequest || (!expectingPlayback && !reconnectExhausted)
                || pendingPause == true || engine.Snapshot.State == VLCState.Paused) return;
            if (!force && engine.Snapshot.State == VLCState.Playing
                && engine.Snapshot.DecodedFrames > frames) return;
            // Waiting for the running reconnect task keeps this from running at the same time as
            // any other reconnect.
            await reconnecting.WaitAsync(cancellation.Token);
            // The checks are repeated because the playback session may have changed while waiting
            // for the running reconnect.
            if (closing || PlaybackEnvironmentBlocked || engine != playback || generation != switchGeneration
                || request != playbackSessionRequest || pendingPause == true
                || engine.Snapshot.State == VLCState.Paused) return;
            expectingPlayback = true;
            reconnectExhausted = false;
            recovery.Begin(Environment.TickCount64);
            if (recovery.TryReconnect(Environment.TickCount64))
                await ReconnectPlaybackAsync();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // The field is cleared only if no newer attempt has replaced it.
            if (connectivityCancellation == cancellation) connectivityCancellation = null;
            cancellation.Dispose();
        }
    }
}
