/*
 * Keeps the process's own audio session on the default output at the requested volume, and reports
 * which output device is in use. In WindowsAudioVolume, public methods only publish values to
 * shared fields and signal an event. A dedicated worker thread owns every COM object: it
 * re-resolves the device when flagged, applies requests, captures current values and retries after
 * COM errors. WindowsAudioDevice resolves the selected or default output. Its notification
 * callbacks only set a flag, which Refresh consumes.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Galvato.App;

/// <summary>Hält den Standardlautsprecher in einem einzigen, vom Prozess erzeugten Windows-Audiostrom auf der gewünschten Lautstärke.</summary>
public sealed class WindowsAudioVolume : IPlaybackAudioVolume, IAsyncDisposable, IMMNotificationClient
{
    /// <summary>
    /// Written by the worker thread and readable from any thread.
    /// </summary>
    public string OutputLabel => Volatile.Read(ref outputLabel);

    /// <summary>
    /// A nonzero generation mutes; a later call replaces the generation, so only the latest
    /// caller's Resume unmutes.
    /// </summary>
    public void Silence(int generation)
    {
        Volatile.Write(ref silentGeneration, generation);
        changed.Set();
    }

    public void Resume(int generation)
    {
        // Example: Silence(1), Silence(2), Resume(1) leaves the session muted.
        if (Interlocked.CompareExchange(ref silentGeneration, 0, generation) == generation)
        {
            changed.Set();
        }
    }

    /// <summary>
    /// Divisor that maps the 0–600 % range onto session volume 0–1.
    /// </summary>
    public const float AmplificationHeadroom = 6f;

    /// <summary>
    /// Cubic up to 100 %, linear above, then divided by the headroom. Example: 50 % gives 0.125 / 6
    /// ≈ 0.021, 100 % gives 1/6, 600 % gives 1, and negative values give 0.
    /// </summary>
    public static float SessionLevel(int percent)
    {
        float factor = Math.Clamp(percent, 0, 600) / 100f;
        return (factor <= 1 ? factor * factor * factor : factor) / AmplificationHeadroom;
    }
    private readonly Task worker;
    private readonly AutoResetEvent changed = new(false);
    /// <summary>
    /// Requests are compared by reference, so each SetVolume counts as new even when its values are
    /// equal.
    /// </summary>
    private Request requested = new(SessionLevel(80), false);
    private int stopping;
    private int forceApply;
    /// <summary>
    /// Starts at 1 so the first loop pass resolves a device.
    /// </summary>
    private int deviceChanged = 1;
    /// <summary>
    /// Pending RememberCurrentAsync completion; the worker completes it after reading the session's
    /// values.
    /// </summary>
    private TaskCompletionSource? remember;
    /// <summary>
    /// Last level and mute, carried over to the new session when the device changes.
    /// </summary>
    private float lastLevel = SessionLevel(80);
    private bool lastMute;
    /// <summary>
    /// Zero means not silenced.
    /// </summary>
    private int silentGeneration;
    private string outputLabel = "Audioausgabe wird ermittelt …";
    /// <summary>
    /// Decides the session's final state in Run's finally block.
    /// </summary>
    private bool releaseToPlayers;

    public WindowsAudioVolume() =>
        worker = Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    public void SetVolume(int value)
    {
        if (Volatile.Read(ref stopping) != 0)
        {
            return;
        }

        // Zero or below also sets Muted.
        Volatile.Write(ref requested, new Request(SessionLevel(value), value <= 0));
        changed.Set();
    }

    public Task RememberCurrentAsync()
    {
        if (Volatile.Read(ref stopping) != 0)
        {
            return Task.CompletedTask;
        }

        var request = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A request still pending is completed at once, because the new one replaces it.
        Interlocked.Exchange(ref remember, request)?.TrySetResult();
        // Catches a race with DisposeAsync in which the worker has already left its loop and would
        // never complete this request.
        if (Volatile.Read(ref stopping) != 0)
        {
            Interlocked.Exchange(ref remember, null)?.TrySetResult();
        }
        changed.Set();
        return request.Task;
    }

    public void RestoreAfterOutputReset()
    {
        Interlocked.Exchange(ref forceApply, 1);
        changed.Set();
    }

    private void Run()
    {
        using var enumerator = new MMDeviceEnumerator();
        // The callback stays registered for the worker's lifetime and is removed in finally.
        enumerator.RegisterEndpointNotificationCallback(this);
        MMDevice? device = null;
        SimpleAudioVolume? session = null;
        Request? applied = null;
        bool silent = false;
        try
        {
            while (Volatile.Read(ref stopping) == 0)
            {
                bool retry = false;
                try
                {
                    var current = Volatile.Read(ref requested);
                    bool mute = Volatile.Read(ref silentGeneration) != 0;
                    // The session is rebuilt on the first pass, after a device notification, and
                    // after a COM failure.
                    if (Interlocked.Exchange(ref deviceChanged, 0) != 0 || session is null)
                    {
                        if (session is not null)
                        {
                            try
                            {
                                lastLevel = session.Volume;
                                // While silenced, the session's mute is forced, so it is not
                                // copied into lastMute.
                                if (!silent)
                                {
                                    lastMute = session.Mute;
                                }
                            }
                            catch (COMException)
                            {
                            }
                        }

                        device?.Dispose();
                        device = null;
                        session = null;
                        device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                        session = device.AudioSessionManager.SimpleAudioVolume;
                        WaveFormat format = device.AudioClient.MixFormat;
                        Volatile.Write(ref outputLabel, $"{device.FriendlyName}\nWindows-Mixer: {format.Channels} Kanäle · {format.SampleRate / 1000.0:0.##} kHz · {format.BitsPerSample} Bit");
                        // Carried-over values are restored only if no new request is waiting;
                        // otherwise the block below applies that request.
                        if (ReferenceEquals(current, applied))
                        {
                            session.Volume = lastLevel;
                            session.Mute = mute || lastMute;
                        }
                    }

                    // On entering silence with no new request, the session's current values become
                    // the request, so values changed elsewhere are kept after unmuting.
                    if (mute && !silent && ReferenceEquals(current, applied))
                    {
                        var manual = new Request(session.Volume, session.Mute);
                        // Fails if SetVolume published a newer request meanwhile; that request
                        // then wins.
                        if (ReferenceEquals(Interlocked.CompareExchange(ref requested, manual, current), current))
                        {
                            current = manual;
                            applied = manual;
                            lastLevel = manual.Level;
                            lastMute = manual.Muted;
                        }
                    }

                    // RestoreAfterOutputReset forces a re-apply even when the request is already
                    // applied.
                    bool restoring = Interlocked.Exchange(ref forceApply, 0) != 0;
                    if (!ReferenceEquals(current, applied) || restoring)
                    {
                        lastLevel = current.Level;
                        lastMute = current.Muted;
                        session.Volume = lastLevel;
                        // While silenced the session stays muted, but lastMute keeps the requested
                        // mute for later.
                        session.Mute = mute || lastMute;
                        applied = current;
                    }

                    // Entering or leaving silence changes only the mute flag, never the level.
                    if (mute != silent)
                    {
                        session.Mute = mute || lastMute;
                        silent = mute;
                    }

                    if (Volatile.Read(ref remember) is not null)
                    {
                        // While silenced the session mute is forced, so lastMute is remembered
                        // instead.
                        var capturedCurrent = new Request(session.Volume, mute ? lastMute : session.Mute);
                        var request = Interlocked.Exchange(ref remember, null);
                        lastLevel = capturedCurrent.Level;
                        lastMute = capturedCurrent.Muted;
                        // Ein während der COM-Anfrage veröffentlichter neuer Request gewinnt.
                        if (ReferenceEquals(Interlocked.CompareExchange(ref requested, capturedCurrent, current), current))
                        {
                            applied = capturedCurrent;
                        }
                        request?.TrySetResult();
                    }
                }
                catch (COMException)
                {
                    // The device is resolved again on the next pass. A pending remember is
                    // completed so awaiters do not hang, and the loop retries after 250 ms instead
                    // of waiting for a signal.
                    Interlocked.Exchange(ref deviceChanged, 1);
                    Interlocked.Exchange(ref remember, null)?.TrySetResult();
                    retry = true;
                }

                changed.WaitOne(retry ? 250 : -1);
            }
        }
        finally
        {
            try
            {
                if (session is not null)
                {
                    if (releaseToPlayers)
                    {
                        session.Volume = 1;
                    }
                    // After ReleaseToPlayersAsync the session ends at full volume and unmuted;
                    // otherwise it is left muted.
                    session.Mute = !releaseToPlayers;
                }
            }
            catch (COMException)
            {
            }

            Interlocked.Exchange(ref remember, null)?.TrySetResult();
            device?.Dispose();
            enumerator.UnregisterEndpointNotificationCallback(this);
        }
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Only changes to the default multimedia render device matter here.
        if (flow == DataFlow.Render && role == Role.Multimedia)
        {
            WakeDevice();
        }
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => WakeDevice();
    public void OnDeviceRemoved(string deviceId) => WakeDevice();
    public void OnDeviceAdded(string deviceId) => WakeDevice();
    public void OnPropertyValueChanged(string deviceId, PropertyKey key)
    {
    }

    private void WakeDevice()
    {
        Interlocked.Exchange(ref deviceChanged, 1);
        changed.Set();
    }

    public async ValueTask DisposeAsync()
    {
        // Set before signalling, so the woken loop sees it and exits.
        Interlocked.Exchange(ref stopping, 1);
        changed.Set();
        await worker.ConfigureAwait(false);
    }

    public ValueTask ReleaseToPlayersAsync()
    {
        // Has effect only if it is set before the worker's finally block runs.
        releaseToPlayers = true;
        return DisposeAsync();
    }

    private sealed record Request(float Level, bool Muted);
}

internal sealed class WindowsAudioDevice : IMMNotificationClient, IDisposable
{
    // Der Prozess-Mixer darf für einen Wechsel nur einmal auf Unity appliziert werden.
    private static readonly HashSet<string> PreparedSessions = [];

    public string Label => Volatile.Read(ref label);
    public int Channels => Volatile.Read(ref channels);
    /// <summary>
    /// Empty when no explicitly selected device is in use.
    /// </summary>
    public string OutputDevice => Volatile.Read(ref directSoundId) ?? "";

    private readonly MMDeviceEnumerator devices = new();
    private string? currentId;
    private string? directSoundId;
    /// <summary>
    /// changed starts at 1 so the constructor's Refresh resolves a device.
    /// </summary>
    private int changed = 1, disposed, channels;
    private string label = "Windows-Standardausgabe";

    public WindowsAudioDevice(bool independent)
    {
        devices.RegisterEndpointNotificationCallback(this);
        // Selection changes only mark the state dirty; the next Refresh picks them up.
        AudioOutputSelection.Changed += SelectionChanged;
        Refresh(independent);
    }

    private void SelectionChanged() => Interlocked.Exchange(ref changed, 1);

    /// <summary>
    /// Uses the selected device if it is active and DirectSoundId returns a value; otherwise it
    /// disposes it and falls back to the default multimedia render endpoint. A lookup that throws
    /// also falls back.
    /// </summary>
    private MMDevice Resolve()
    {
        string? selected = AudioOutputSelection.DeviceId;
        if (selected is not null)
        {
            try
            {
                var device = devices.GetDevice(selected);
                if (device.State == DeviceState.Active && AudioOutputSelection.DirectSoundId(device) is not null)
                {
                    return device;
                }
                device.Dispose();
            }
            catch (COMException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
        return devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }

    /// <summary>Returns true after an effective WASAPI output change.</summary>
    public bool Refresh(bool independent)
    {
        // Consumes the flag, so notifications arriving after this point trigger another refresh.
        if (Interlocked.Exchange(ref changed, 0) == 0)
        {
            return false;
        }

        try
        {
            using var device = Resolve();
            string? before = currentId;
            string? directId = AudioOutputSelection.DeviceId == device.ID ? AudioOutputSelection.DirectSoundId(device) : null;
            Volatile.Write(ref directSoundId, directId);
            // The prefix makes switching between default and explicit selection of the same device
            // count as a change.
            currentId = (directId is null ? "default:" : "device:") + device.ID;
            WaveFormat format = device.AudioClient.MixFormat;
            Volatile.Write(ref channels, format.Channels);
            Volatile.Write(ref label, $"{device.FriendlyName}\nWindows-Mixer: {format.Channels} Kanäle · {format.SampleRate / 1000.0:0.##} kHz · {format.BitsPerSample} Bit");
            // Label and channels are still refreshed, but the same ID reports no change.
            if (before == currentId)
            {
                return false;
            }
            if (independent)
            {
                // Each device ID is set to full volume and unmuted only once per process, on its
                // first effective change.
                lock (PreparedSessions)
                {
                    if (!PreparedSessions.Contains(device.ID))
                    {
                        device.AudioSessionManager.SimpleAudioVolume.Volume = 1;
                        device.AudioSessionManager.SimpleAudioVolume.Mute = false;
                        PreparedSessions.Add(device.ID);
                    }
                }
            }

            return true;
        }
        catch (COMException)
        {
            // Clearing currentId makes the next successful Refresh report a change.
            currentId = null;
            Volatile.Write(ref directSoundId, null);
            Volatile.Write(ref channels, 0);
            Volatile.Write(ref label, "Keine Audioausgabe verfügbar");
            return false;
        }
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        if (flow == DataFlow.Render && role == Role.Multimedia)
        {
            Interlocked.Exchange(ref changed, 1);
        }
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        => Interlocked.Exchange(ref changed, 1);
    public void OnDeviceRemoved(string deviceId)
        => Interlocked.Exchange(ref changed, 1);
    public void OnDeviceAdded(string deviceId)
        => Interlocked.Exchange(ref changed, 1);
    public void OnPropertyValueChanged(string deviceId, PropertyKey key)
    {
    }

    public void Dispose()
    {
        // Repeated calls return early.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        AudioOutputSelection.Changed -= SelectionChanged;
        devices.UnregisterEndpointNotificationCallback(this);
        devices.Dispose();
    }
}
