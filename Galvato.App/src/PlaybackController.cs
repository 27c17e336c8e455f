/*
 * Plays live channels through a LibVLC media player, with an optional local recording buffer,
 * volume control, seeking, rate, track and pause requests, and a published PlaybackSnapshot of the
 * player state. Each Play, Stop and Dispose increments generation. Queued work captures that
 * number and drops itself once a newer request has arrived, and activeGeneration marks which
 * request's media the player actually holds. The gate semaphore serializes every player operation,
 * and the transportLifetime lock also guards the startup token, pausing and teardown. A 100 ms
 * monitor refreshes the audio device, channel mode and snapshot. A dedicated thread applies volume
 * whenever no Windows audio session object owns it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public sealed partial class PlaybackController : IAsyncDisposable
{
    /// <summary>
    /// Held by every queued player operation. MonitorAsync tries it with a zero timeout, so a busy
    /// gate skips a monitor tick instead of queuing one.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Used as a set; only the keys are read. It holds every buffer started and not yet pruned as
    /// closed, so DisposeAsync can dispose the ones still open.
    /// </summary>
    private readonly ConcurrentDictionary<LiveRecordingBuffer, byte> liveBuffers = [];
    /// <summary>
    /// Swapped out with Interlocked.Exchange, so exactly one caller obtains an old buffer to stop
    /// and release.
    /// </summary>
    private LiveRecordingBuffer? liveBuffer;
    /// <summary>
    /// Startup token of the running PlayAsync, linked to lifetime and the caller's token; a newer
    /// Play or a Stop cancels it under transportLifetime.
    /// </summary>
    private CancellationTokenSource? liveStartup;
    /// <summary>
    /// URL of the last source whose buffer start timed out; StartLiveBufferAsync reads and clears
    /// it so an immediate retry of the same URL gets the longer allowance.
    /// </summary>
    private string? slowSource;
    private PlaybackTimeline? recordingTimeline;
    /// <summary>
    /// Generation whose media was last passed to Player.Play. It equals generation only while no
    /// newer Play, Stop or Dispose has been requested, and snapshots and recordings are refused
    /// otherwise.
    /// </summary>
    private int activeGeneration;
    private int selectedAudioTrack = -1;
    /// <summary>
    /// Returns null while a newer request is pending or no buffer is active. Otherwise the
    /// recording is stamped with the audio track id seen by the last ReadSnapshot, or -1 before
    /// any.
    /// </summary>
    public LiveRecordingBuffer.BufferedRecording? BeginRecording()
    {
        if (Volatile.Read(in this.activeGeneration) != Volatile.Read(in this.generation))
            return null;
        var recording = Volatile.Read(in this.liveBuffer)?.Begin();
        if (recording is not null)
            recording.AudioTrackId = Volatile.Read(in this.selectedAudioTrack);
        return recording;
    }
    public bool RecordingReady => Volatile.Read(in this.activeGeneration) == Volatile.Read(in this.generation) && Volatile.Read(in this.liveBuffer)?.Ready == true;
    public bool Headless { get; }
    public SubtitleAppearance SubtitleStyle { get; }
    public MediaPlayer Player { get; }
    private readonly LibVLC engine;
    private readonly int audioContinuityId;
    private readonly NativeAudioContinuity? audioContinuity;
    /// <summary>
    /// True when PlayAsync received a MediaExperience; only then do rate and audio track changes
    /// call audioContinuity.BeginTrack.
    /// </summary>
    private bool cachedAudioTracks;
    /// <summary>
    /// Cancelled first by DisposeAsync. It ends the monitor and the volume thread, and as a parent
    /// of every startup token it also cancels a running PlayAsync.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task monitoring;
    /// <summary>
    /// Either the volume loop task or a completed task while windowsAudio owns volume;
    /// EnableIndependentAudioAsync replaces it when volume moves to the player.
    /// </summary>
    private Task volumeChanges;
    /// <summary>
    /// While set, volume goes through this object and NativeVolumeChanged only watches for output
    /// resets; once it is null, the volume thread drives the player's own volume.
    /// </summary>
    private IPlaybackAudioVolume? windowsAudio;
    private readonly WindowsAudioDevice? audioDevice;
    private readonly Equalizer volumeBoost;
    /// <summary>
    /// Compared by reference, not by value. Each SetVolume creates a new instance, so repeating the
    /// same numbers still counts as a request that must be acknowledged again.
    /// </summary>
    private record VolumeRequest(int Value, bool Muted);
    /// <summary>
    /// False only for headless players without system audio. Their requests count as acknowledged
    /// as soon as they are applied, without reading the player back.
    /// </summary>
    private readonly bool waitForVolumeAcknowledgement;
    private readonly SemaphoreSlim volumeSignal = new(1, 1);
    /// <summary>
    /// Starts at 1 to match the semaphore's initial count, so the volume thread's first wait
    /// returns at once. SignalVolume flips it from 0 to 1 before releasing, which keeps Release
    /// from exceeding the semaphore's maximum of 1.
    /// </summary>
    private int volumeWakeQueued = 1;
    /// <summary>
    /// The desiredVolume instance the player has confirmed; null forces the next pass of the volume
    /// thread to apply again.
    /// </summary>
    private VolumeRequest? acknowledgedVolume;
    private int observedMute;
    /// <summary>
    /// generation is bumped by Play, Stop and Dispose. The other counters number requests of one
    /// kind, so only the latest seek, rate, audio or subtitle change takes effect.
    /// </summary>
    private int generation, audioOutputReset, seekRequest, rateRequest, audioTrackRequest, subtitleTrackRequest;
    private bool disposed;
    /// <summary>
    /// Audio channel preference as an int; SetAudioMode stores 0 for values outside the enum.
    /// </summary>
    private int audioMode;
    private PlaybackSnapshot snapshot = new(
        VLCState.NothingSpecial, false, 0, 0, null, null, 0, false, 1, null, 100);
    /// <summary>
    /// Loads d3d11.dll from the system directory once per process. The constructor forces this
    /// before LibVLC is initialized, and nothing in this class frees the handle.
    /// </summary>
    private static readonly Lazy<nint> Direct3DLifetime = new(() => NativeLibrary.Load(Path.Combine(Environment.SystemDirectory, "d3d11.dll")));

    public PlaybackSnapshot Snapshot => Volatile.Read(in this.snapshot);
    public string AudioOutputLabel => this.audioDevice?.Label ?? this.windowsAudio?.OutputLabel ?? "Audioausgabe nicht gestartet";

    /// <summary>
    /// Only records the preference; the next monitor tick applies it through ApplyAudioMode.
    /// </summary>
    public void SetAudioMode(AudioMode mode) =>
        Volatile.Write(ref this.audioMode,
            Enum.IsDefined(mode) ? (int)mode : 0);

    /// <summary>
    /// -1 means the current preference has not been applied yet; PlayAsync presets it and
    /// MonitorAsync resets it after an output device change.
    /// </summary>
    private int appliedAudioMode = -1;
    /// <summary>
    /// Waits until the player is playing or paused and the media has decoded audio. If SetChannel
    /// fails, appliedAudioMode keeps its old value so the next monitor tick retries.
    /// </summary>
    private void ApplyAudioMode()
    {
        var mode = Volatile.Read(in this.audioMode);
        if (this.appliedAudioMode == mode || this.Player.State is not (VLCState.Playing or VLCState.Paused))
            return;
        using var media = this.Player.Media;
        // The negated comparison also returns when there is no media, because a lifted comparison
        // with null is false.
        if (!(media?.Statistics.DecodedAudio > 0))
            return;
        if ((int)this.Player.Channel != mode)
        {
            this.audioContinuity?.Cancel();
            if (!this.Player.SetChannel((AudioOutputChannel)mode))
                return;
        }
        this.appliedAudioMode = mode;
    }

    /// <summary>
    /// Clamps to 0–600, and 0 alone means muted: 750 becomes 600, and -5 becomes 0 and muted. With
    /// a Windows session the level goes straight there; otherwise the volume thread is woken.
    /// </summary>
    public void SetVolume(int value)
    {
        value = Math.Clamp(value, 0, 600);
        Volatile.Write(ref this.desiredVolume, new(value, value == 0));
        if (this.windowsAudio is not null)
        {
            this.windowsAudio.SetVolume(value);
            return;
        }
        SignalVolume();
    }

    /// <summary>
    /// Moves volume from the Windows session object to the player's own volume. It silences the
    /// session, then mutes the player at the converted level until the player reads that back, for
    /// at most 2000 ms. Only then does it release the session and start the volume thread.
    /// </summary>
    public async Task EnableIndependentAudioAsync(int volume)
    {
        await this.gate.WaitAsync();
        try
        {
            if (this.disposed)
                return;
            var audio = this.windowsAudio;
            if (audio is null)
            {
                SetVolume(volume);
                return;
            }
            Volatile.Write(ref this.desiredVolume, new(Math.Clamp(volume, 0, 600), volume <= 0));
            // int.MinValue keys this silence; the failure path resumes with the same key.
            audio.Silence(int.MinValue);
            await audio.RememberCurrentAsync();
            try
            {
                await Task.Run(async () =>
                {
                    var deadline = Environment.TickCount64 + 2000;
                    do
                    {
                        this.Player.Mute = true;
                        var native = NativeVolume(Volatile.Read(in this.desiredVolume).Value);
                        this.Player.Volume = native;
                        if (!this.waitForVolumeAcknowledgement
                            || (this.Player.Mute && this.Player.Volume == native))
                            return;
                        await Task.Delay(10);
                    }
                    while (!this.lifetime.IsCancellationRequested && Environment.TickCount64 < deadline);
                    throw new InvalidOperationException("Die Lautstärke konnte nicht an Multi-View übergeben werden.");
                });
            }
            catch
            {
                this.Player.Volume = 100;
                this.Player.Mute = false;
                audio.SetVolume(Volatile.Read(in this.desiredVolume).Value);
                audio.Resume(int.MinValue);
                throw;
            }
            await audio.ReleaseToPlayersAsync();
            // Clearing acknowledgedVolume makes the new volume thread apply desiredVolume on its
            // first pass, which also unmutes the player unless the requested level is 0.
            this.windowsAudio = null;
            this.acknowledgedVolume = null;
            this.volumeChanges = Task.Factory.StartNew(
                ApplyVolumeChanges, CancellationToken.None, TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// Polls every 5 ms for up to 2000 ms until the request is acknowledged or the player stops
    /// producing audio. It throws only if playback is still playing or paused when the time runs
    /// out.
    /// </summary>
    public async Task SetVolumeAndWaitAsync(int volume)
    {
        SetVolume(volume);
        var until = Environment.TickCount64 + 2000;
        while (!this.lifetime.IsCancellationRequested && Environment.TickCount64 < until)
        {
            if (ReferenceEquals(Volatile.Read(in this.desiredVolume), Volatile.Read(in this.acknowledgedVolume)) || !OutputsAudio)
                return;
            await Task.Delay(5);
        }
        if (!this.lifetime.IsCancellationRequested && Snapshot.State is VLCState.Playing or VLCState.Paused)
            throw new InvalidOperationException("Lautstärke konnte nicht bestätigt werden.");
    }

    /// <summary>
    /// Converts a 0–600 percentage to the player's volume scale: 100 times the cube root of
    /// WindowsAudioVolume.SessionLevel for that percentage.
    /// </summary>
    internal static int NativeVolume(int percent) => (int)Math.Round(
        100 * Math.Cbrt(WindowsAudioVolume.SessionLevel(percent)));

    private bool OutputsAudio => this.Snapshot.State is VLCState.Opening or VLCState.Buffering or VLCState.Playing or VLCState.Paused;

    /// <summary>
    /// Real audio output, meaning not headless or headless with systemAudio, gets DirectSound, an
    /// audio continuity id and a Windows output device. A headless player without system audio uses
    /// dummy video and audio outputs. When neither direct Windows volume nor an injected volume
    /// object is used, DirectX volume is set to 0 and the player starts muted.
    /// </summary>
    public PlaybackController(
        bool headless = false, bool systemAudio = false, bool directWindowsVolume = true,
        IPlaybackAudioVolume? audioVolume = null, SubtitleAppearance? subtitles = null)
    {
        Headless = headless;
        this.waitForVolumeAcknowledgement = !headless || systemAudio;
        // Must run before Core.Initialize and before the LibVLC instance is created.
        _ = Direct3DLifetime.Value;
        LibVLCSharp.Shared.Core.Initialize();
        var options = new List<string>
        {
            "--no-video-title-show",
            "--no-snapshot-preview",
            "--no-osd",
            "--equalizer-2pass",
            "--scaletempo-stride=12",
            "--scaletempo-search=6",
        };
        if (!headless || systemAudio)
        {
            this.audioContinuityId = NativeAudioContinuity.AllocateId();
            options.AddRange(["--aout=directsound", "--no-volume-save"]);
            this.audioContinuity = new(this.audioContinuityId);
        }
        if (!directWindowsVolume && audioVolume is null) options.Add("--directx-volume=0");
        if (headless)
            options.AddRange(systemAudio ? ["--no-video"] : ["--vout=dummy", "--aout=dummy"]);
        this.SubtitleStyle = subtitles ?? new SubtitleAppearance(100, 0xFFFFFF, -1, 0);
        options.AddRange(this.SubtitleStyle.Options);
        this.engine = new(options.ToArray());
        this.Player = new(this.engine) { EnableHardwareDecoding = !headless };
        if (!directWindowsVolume && audioVolume is null) this.Player.Mute = true;
        // An injected volume object wins. Otherwise a WindowsAudioVolume is created only for real
        // audio with direct Windows volume, and a null result starts the volume thread below.
        this.windowsAudio = audioVolume ?? ((!headless || systemAudio) && directWindowsVolume
            ? new WindowsAudioVolume() : null);
        if ((!headless || systemAudio) && audioVolume is null)
        {
            // Created only for real audio without an injected volume object. The player is bound
            // to its device through the directx output module.
            this.audioDevice = new(!directWindowsVolume);
            this.Player.SetOutputDevice(this.audioDevice.OutputDevice, "directx");
        }
        this.volumeBoost = new Equalizer();
        // Fixed preamp for the 600 % ceiling: 20·log10(4·√6) ≈ 19.8 dB.
        this.volumeBoost.SetPreamp(BoostPreamp(600));
        this.Player.SetEqualizer(this.volumeBoost);
        // Transport events publish Paused or Playing at once instead of waiting up to 100 ms for
        // the monitor.
        this.Player.Paused += (_, _) => PublishTransportState(VLCState.Paused);
        this.Player.Playing += (_, _) => PublishTransportState(VLCState.Playing);
        this.Player.TimeChanged += (_, args) =>
            Volatile.Read(in this.recordingTimeline)?.Observe(args.Time);
        this.Player.Buffering += (_, args) =>
        {
            // Follows the cache percentage after each PlayAsync reset to -1 and freezes once a
            // value of 100 arrives.
            if (Volatile.Read(in this.initialBuffering) < 100)
                Volatile.Write(ref this.initialBuffering, args.Cache);
            // The recording timeline runs only while the cache is full and playback is not paused.
            Volatile.Read(in this.recordingTimeline)?.SetRunning(
                args.Cache >= 100 && this.Snapshot.State != VLCState.Paused);
        };
        this.Player.VolumeChanged += NativeVolumeChanged;
        this.Player.Muted += (_, _) =>
        {
            Volatile.Write(ref this.observedMute, 1);
            CheckVolumeAcknowledgement();
        };
        this.Player.Unmuted += (_, _) =>
        {
            Volatile.Write(ref this.observedMute, 0);
            CheckVolumeAcknowledgement();
        };
        this.monitoring = Task.Run(MonitorAsync);
        // The volume thread is needed only when no Windows session object owns volume.
        this.volumeChanges = this.windowsAudio is null ? Task.Factory.StartNew(
            ApplyVolumeChanges, CancellationToken.None, TaskCreationOptions.LongRunning,
            TaskScheduler.Default) : Task.CompletedTask;
    }

    /// <summary>
    /// Allows 30 instead of 10 when the caller asks to wait or this URL timed out on the previous
    /// start. A timeout not caused by cancellation stores the URL for the next attempt and is
    /// rethrown.
    /// </summary>
    private async Task<LiveRecordingBuffer?> StartLiveBufferAsync(
        Channel channel, bool waitForSlowSource, CancellationToken token)
    {
        var repeat = string.Equals(
            Interlocked.Exchange(ref this.slowSource, null), channel.Url, StringComparison.Ordinal);
        // Parsed as (repeat || waitForSlowSource) ? 30 : 10.
        var allowed = repeat || waitForSlowSource ? 30 : 10;
        try { return await LiveRecordingBuffer.StartAsync(channel, token, allowed); }
        catch (LiveSourceUnavailableException error) when (error.TimedOut && !token.IsCancellationRequested)
        {
            Volatile.Write(ref this.slowSource, channel.Url);
            throw;
        }
    }

    /// <summary>
    /// Guards liveStartup and makes player transport changes exclusive with each other and with
    /// disposal.
    /// </summary>
    private readonly object transportLifetime = new();
    /// <summary>
    /// Pending pause intent: -1 none, 0 play, 1 pause. It overrides the player's state in toggles
    /// and seeks until a new stream resets it.
    /// </summary>
    private int pauseIntent = -1;

    /// <summary>
    /// The synchronous part bumps generation, cancels the previous startup, silences the session
    /// under this request number and publishes Opening at once. The queued part then tears down the
    /// old stream under the gate, optionally starts a recording buffer and plays its URL. Before
    /// any player change it checks that it is still the newest request.
    /// </summary>
    public Task PlayAsync(
        Channel channel, int cacheMs, bool prepareRecording = false,
        MediaExperience? experience = null, CancellationToken cancellationToken = default,
        bool waitForSlowSource = false)
    {
        var request = Interlocked.Increment(ref this.generation);
        CancellationTokenSource startup;
        lock (this.transportLifetime)
        {
            Volatile.Write(ref this.pauseIntent, -1);
            this.liveStartup?.Cancel();
            startup = this.liveStartup = CancellationTokenSource.CreateLinkedTokenSource(
                this.lifetime.Token, cancellationToken);
        }
        this.windowsAudio?.Silence(request);
        Volatile.Write(ref this.snapshot, new(
            VLCState.Opening, false, 0, 0, null, null, 0, false, 1, null, 100));
        return Task.Run(async () =>
        {
            await this.gate.WaitAsync();
            try
            {
                // A newer play request or dispose must never be overwritten by this slower task.
                if (this.disposed || startup.IsCancellationRequested || request != Volatile.Read(in this.generation))
                    return;
                if (this.windowsAudio is not null)
                    await this.windowsAudio.RememberCurrentAsync();
                // Checked again because a newer request or disposal may have arrived during the
                // await.
                if (this.disposed || startup.IsCancellationRequested || request != Volatile.Read(in this.generation))
                    return;
                // The old buffer stops playback before the player stops and is released only
                // afterwards, with the timeline detached in between.
                var oldBuffer = Interlocked.Exchange(ref this.liveBuffer, null);
                if (oldBuffer is not null)
                    await oldBuffer.StopPlaybackAsync();
                this.audioContinuity?.Cancel();
                this.Player.Stop();
                Volatile.Write(ref this.recordingTimeline, null);
                if (oldBuffer is not null)
                    await oldBuffer.ReleaseAsync();
                foreach (var buffer in this.liveBuffers.Keys.Where(buffer => buffer.IsClosed))
                    this.liveBuffers.TryRemove(buffer, out _);
                var playbackChannel = channel;
                if (prepareRecording)
                {
                    try
                    {
                        var buffer = await StartLiveBufferAsync(channel, waitForSlowSource, startup.Token);
                        if (buffer is not null)
                        {
                            // Registered before the cancellation check so that DisposeAsync covers
                            // it until it is disposed here.
                            this.liveBuffers.TryAdd(buffer, 0);
                            if (startup.IsCancellationRequested)
                            {
                                await buffer.DisposeAsync();
                                this.liveBuffers.TryRemove(buffer, out _);
                                return;
                            }
                            Volatile.Write(ref this.liveBuffer, buffer);
                            Volatile.Write(ref this.recordingTimeline, buffer.Timeline);
                            // The player reads the buffer's URL, so the source's user agent and
                            // referrer are dropped.
                            playbackChannel = channel with { Url = buffer.Url, UserAgent = null, Referrer = null };
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (LiveSourceUnavailableException error)
                    {
                        if (!startup.IsCancellationRequested && request == Volatile.Read(in this.generation))
                            Volatile.Write(ref this.snapshot, new(
                                VLCState.Error, false, 0, 0, null, null, 0, false, 1, error.Message, 100));
                        return;
                    }
                    catch
                    {
                        if (startup.IsCancellationRequested) return;
                        // Recording remains unavailable, playback still proceeds.
                    }
                }
                lock (this.transportLifetime)
                {
                    if (this.disposed || startup.IsCancellationRequested
                        || request != Volatile.Read(in this.generation)) return;
                    this.Player.EnableHardwareDecoding = !Headless
                        && (experience?.HardwareDecoding ?? true);
                    // Each new stream starts at normal speed, whatever rate the previous one used.
                    this.Player.SetRate(1);
                    if (request != Volatile.Read(in this.generation)) return;
                    var modePreference = Volatile.Read(in this.audioMode);
                    // Preference 0 counts as already applied, and Stereo counts as applied only on
                    // a two-channel device. Anything else is left at -1 for ApplyAudioMode to set
                    // once audio decodes.
                    this.appliedAudioMode = modePreference switch
                    {
                        0 => 0,
                        (int)AudioOutputChannel.Stereo when this.audioDevice?.Channels == 2 =>
                            (int)AudioOutputChannel.Stereo,
                        _ => -1,
                    };
                    // The local Media wrapper is disposed when the lock block ends, after Play has
                    // received it.
                    using var media = new Media(this.engine, new Uri(playbackChannel.Url), []);
                    this.cachedAudioTracks = experience is not null;
                    media.AddOption(":network-caching=" + cacheMs);
                    // The local buffer URL gets no reconnect option; a stream played straight from
                    // the network still needs it.
                    if (!prepareRecording || Volatile.Read(in this.liveBuffer) is null)
                        media.AddOption(":http-reconnect");
                    if (!string.IsNullOrWhiteSpace(playbackChannel.UserAgent))
                        media.AddOption(":http-user-agent=" + playbackChannel.UserAgent);
                    if (!string.IsNullOrWhiteSpace(playbackChannel.Referrer))
                        media.AddOption(":http-referrer=" + playbackChannel.Referrer);
                    // Set right before Play so that ReadSnapshot, BeginRecording and pause
                    // requests start accepting this request.
                    Volatile.Write(ref this.activeGeneration, request);
                    // -1 marks that no buffering event has arrived yet; ReadSnapshot reports it as
                    // 100.
                    Volatile.Write(ref this.initialBuffering, -1);
                    if (!this.Player.Play(media))
                        throw new InvalidOperationException("Der Stream konnte nicht gestartet werden.");
                }
                this.windowsAudio?.Resume(request);
                ReadSnapshot();
            }
            finally
            {
                // Clears liveStartup only if no newer Play replaced it. The token source is
                // disposed under the same lock as every Cancel call, so Cancel never reaches a
                // disposed source.
                lock (this.transportLifetime)
                {
                    if (ReferenceEquals(this.liveStartup, startup)) this.liveStartup = null;
                    startup.Dispose();
                }
                this.gate.Release();
            }
        });
    }

    /// <summary>
    /// Publishes Stopped at once and tears down like PlayAsync. The player itself is stopped only
    /// if no newer request arrived during the awaits, while the timeline and old buffer are cleaned
    /// up regardless.
    /// </summary>
    public Task StopAsync()
    {
        var request = Interlocked.Increment(ref this.generation);
        this.windowsAudio?.Silence(request);
        lock (this.transportLifetime) this.liveStartup?.Cancel();
        Volatile.Write(ref this.snapshot, new(
            VLCState.Stopped, false, 0, 0, null, null, 0, false, 1, null, 100));
        return Task.Run(async () =>
        {
            await this.gate.WaitAsync();
            try
            {
                if (this.disposed || request != Volatile.Read(in this.generation)) return;
                if (this.windowsAudio is not null)
                    await this.windowsAudio.RememberCurrentAsync();
                var oldBuffer = Interlocked.Exchange(ref this.liveBuffer, null);
                if (oldBuffer is not null)
                    await oldBuffer.StopPlaybackAsync();
                if (!this.disposed && request == Volatile.Read(in this.generation))
                {
                    this.audioContinuity?.Cancel();
                    this.Player.Stop();
                }
                Volatile.Write(ref this.recordingTimeline, null);
                if (oldBuffer is not null)
                    await oldBuffer.ReleaseAsync();
            }
            finally
            {
                this.gate.Release();
            }
        });
    }

    /// <summary>
    /// Discards the snapshot that SeekWithResultAsync may return.
    /// </summary>
    public Task SeekAsync(long position) => SeekWithResultAsync(position);

    /// <summary>
    /// Largest drift, in the player's time units, still accepted as settled after a paused seek.
    /// </summary>
    private const long PausedSeekTolerance = 1_500;

    /// <summary>
    /// Seeks to the clamped position. When paused, it steps a frame and then polls up to 15 times,
    /// after 100 ms and then every 200 ms, so about 2.9 s at most. It stops after four consecutive
    /// checks where the time stays within tolerance and new pictures were displayed. Any newer
    /// seek, stream, pause request, play intent or non-paused state ends the polling, and the
    /// snapshot is returned only if none occurred.
    /// </summary>
    internal async Task<PlaybackSnapshot?> SeekWithResultAsync(long position)
    {
        var request = Interlocked.Increment(ref this.seekRequest);
        var stream = Volatile.Read(in this.generation);
        var pause = Volatile.Read(in this.pauseRequest);
        var refreshPausedFrame = false;
        long displayed = 0, target = 0;
        await RunCurrentAsync(() =>
        {
            if (request != Volatile.Read(in this.seekRequest) || !this.Player.IsSeekable) return;
            lock (this.transportLifetime)
            {
                var paused = Volatile.Read(in this.pauseIntent) switch
                {
                    0 => false,
                    1 => true,
                    _ => this.Player.State == VLCState.Paused,
                };
                this.audioContinuity?.Cancel();
                // Clamped to [0, Length−1]: a length of 60000 and a position of 90000 give 59999,
                // and a live stream with length 0 gives 0.
                target = Math.Clamp(position, 0, Math.Max(0, this.Player.Length - 1));
                this.Player.Time = target;
                // A paused player does not render at the new time on its own, so one frame is
                // stepped.
                if (paused) this.Player.NextFrame();
                displayed = DisplayedPictures();
                refreshPausedFrame = paused;
            }
        }).ConfigureAwait(false);
        if (!refreshPausedFrame) return null;
        var confirmations = 0;
        for (var attempt = 0; attempt < 15; attempt++)
        {
            await Task.Delay(attempt == 0 ? 100 : 200).ConfigureAwait(false);
            var finished = false;
            await RunCurrentAsync(() =>
            {
                lock (this.transportLifetime)
                {
                    if (request != Volatile.Read(in this.seekRequest) || stream != Volatile.Read(in this.generation)
                        || pause != Volatile.Read(in this.pauseRequest)
                        || Volatile.Read(in this.pauseIntent) == 0 || this.Player.State != VLCState.Paused)
                    { finished = true; return; }
                    var stableTime = Math.Abs(this.Player.Time - target) <= PausedSeekTolerance;
                    // A check counts only if new pictures were displayed since the last step; any
                    // failed check resets the count to 0.
                    confirmations = stableTime && DisplayedPictures() > displayed ? confirmations + 1 : 0;
                    if (confirmations >= 4) { finished = true; return; }
                    // Reseeks only when the time has drifted past the tolerance, then steps
                    // another frame for the next check.
                    if (!stableTime) this.Player.Time = target;
                    displayed = DisplayedPictures();
                    this.Player.NextFrame();
                }
            }).ConfigureAwait(false);
            if (finished) break;
        }
        var snapshot = Snapshot;
        return request == Volatile.Read(in this.seekRequest) && stream == Volatile.Read(in this.generation)
            && pause == Volatile.Read(in this.pauseRequest) && Volatile.Read(in this.pauseIntent) != 0
            && snapshot.State == VLCState.Paused ? snapshot : null;
    }

    private long DisplayedPictures()
    {
        using var media = Player.Media;
        return media?.Statistics.DisplayedPictures ?? 0;
    }

    /// <summary>
    /// Rejects rates outside PlaybackRates.Values, then waits 80 ms so only the last of a burst of
    /// rate requests is applied. A rate within 0.001 of the current one does nothing.
    /// </summary>
    public async Task SetRateAsync(float rate)
    {
        if (!PlaybackRates.Values.Contains(rate))
            throw new InvalidOperationException("Diese Geschwindigkeit wird vom Stream nicht unterstützt.");
        var request = Interlocked.Increment(ref this.rateRequest);
        var stream = Volatile.Read(in this.generation);
        await Task.Delay(80).ConfigureAwait(false);
        if (request != Volatile.Read(in this.rateRequest) || stream != Volatile.Read(in this.generation)) return;
        await RunCurrentAsync(() =>
        {
            if (request != Volatile.Read(in this.rateRequest) || stream != Volatile.Read(in this.generation)) return;
            if (Math.Abs(this.Player.Rate - rate) < .001f) return;
            if (cachedAudioTracks) this.audioContinuity?.BeginTrack();
            // A nonzero return from SetRate is failure; the continuity started just before is
            // cancelled and the call throws.
            if (this.Player.SetRate(rate) != 0)
            {
                this.audioContinuity?.Cancel();
                throw new InvalidOperationException("Diese Geschwindigkeit wird vom Stream nicht unterstützt.");
            }
            Volatile.Read(in this.recordingTimeline)?.SetRate(rate);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Audio and subtitle requests keep separate counters, so a subtitle change never supersedes a
    /// pending audio change. Audio continuity begins only for a real track on a playing stream with
    /// a MediaExperience; every other audio change cancels it.
    /// </summary>
    public Task SetTrackAsync(int id, bool subtitle)
    {
        var request = subtitle ? Interlocked.Increment(ref this.subtitleTrackRequest)
            : Interlocked.Increment(ref this.audioTrackRequest);
        return RunCurrentAsync(() =>
        {
            if (request != (subtitle ? Volatile.Read(in this.subtitleTrackRequest) : Volatile.Read(in this.audioTrackRequest))) return;
            if (!subtitle && cachedAudioTracks && id >= 0 && Player.State == VLCState.Playing)
                audioContinuity?.BeginTrack();
            else if (!subtitle) audioContinuity?.Cancel();
            if (!(subtitle ? this.Player.SetSpu(id) : this.Player.SetAudioTrack(id)))
            {
                if (!subtitle) audioContinuity?.Cancel();
                throw new InvalidOperationException("Die Spur konnte nicht ausgewählt werden.");
            }
        });
    }

    /// <summary>
    /// The path is turned into an absolute file URI, and the subtitle is added with selection
    /// requested.
    /// </summary>
    public Task AddSubtitleAsync(string path) => RunCurrentAsync(() =>
        { if (!this.Player.AddSlave(MediaSlaveType.Subtitle, new Uri(Path.GetFullPath(path)).AbsoluteUri, true))
            throw new InvalidOperationException("Die Untertiteldatei konnte nicht geladen werden."); });

    /// <summary>
    /// Captures generation when queued, so the action is skipped if a Play or Stop arrives before
    /// it gets the gate.
    /// </summary>
    private Task RunCurrentAsync(Action action)
    {
        var request = Volatile.Read(in this.generation);
        return RunAsync(() =>
        {
            if (request == Volatile.Read(in this.generation)) action();
        });
    }

    /// <summary>
    /// Returns empty lists and ids of -1 when disposed or superseded. Entries with negative ids are
    /// left out, and each track takes its language from the media metadata with the same id.
    /// </summary>
    public async Task<MediaTrackChoices> GetTracksAsync()
    {
        var request = Volatile.Read(in this.generation);
        return await Task.Run<MediaTrackChoices>(async () =>
        {
            await this.gate.WaitAsync();
            try
            {
                if (this.disposed || request != Volatile.Read(in this.generation))
                    return new([], [], -1, -1);
                using var media = this.Player.Media;
                var metadata = media?.Tracks ?? [];
                return new(
                    Player.AudioTrackDescription.Where(t => t.Id >= 0)
                        .Select(t => new MediaTrackChoice(t.Id, t.Name,
                            metadata.FirstOrDefault(m => m.Id == t.Id).Language)).ToArray(),
                    Player.SpuDescription.Where(t => t.Id >= 0)
                        .Select(t => new MediaTrackChoice(t.Id, t.Name,
                            metadata.FirstOrDefault(m => m.Id == t.Id).Language)).ToArray(),
                    Player.AudioTrack, Player.Spu);
            }
            finally
            {
                this.gate.Release();
            }
        });
    }

    private int pauseRequest;
    /// <summary>
    /// Makes reading pauseIntent and issuing the next request one step, so rapid toggles alternate
    /// consistently.
    /// </summary>
    private readonly object pauseChanges = new();

    /// <summary>
    /// Toggles against the pending intent if one exists, otherwise against the snapshot. A pending
    /// pause (1) requests play; with no intent and a Playing snapshot it requests pause.
    /// </summary>
    public Task PauseAsync()
    {
        lock (this.pauseChanges)
        {
            var pending = Volatile.Read(in this.pauseIntent);
            return RequestPausedAsync(pending >= 0 ? pending == 0 : Snapshot.State != VLCState.Paused);
        }
    }

    /// <summary>Requests an explicit paused state.</summary>
    public Task SetPausedAsync(bool paused)
    {
        lock (this.pauseChanges) return RequestPausedAsync(paused);
    }

    /// <summary>
    /// Records the intent at once so toggles and seeks see it. The player call is skipped if a
    /// newer pause request or stream exists, or if this stream's media has not been started yet.
    /// </summary>
    private Task RequestPausedAsync(bool paused)
    {
        var request = Interlocked.Increment(ref this.pauseRequest);
        var stream = Volatile.Read(in this.generation);
        Volatile.Write(ref this.pauseIntent, paused ? 1 : 0);
        return Task.Run(() =>
        {
            lock (this.transportLifetime)
            {
                if (this.disposed || lifetime.IsCancellationRequested || request != Volatile.Read(in this.pauseRequest)
                    || stream != Volatile.Read(in this.generation)
                    || stream != Volatile.Read(in this.activeGeneration)) return;
                if (paused) this.audioContinuity?.Cancel();
                this.Player.SetPause(paused);
            }
        });
    }

    /// <summary>
    /// Runs the action under the gate and refreshes the snapshot afterwards, so awaiting callers
    /// see the result. Exceptions reach the caller after the gate is released.
    /// </summary>
    private async Task RunAsync(Action action)
    {
        await Task.Run(async () =>
        {
            await this.gate.WaitAsync();
            try
            {
                if (this.disposed)
                    return;
                action();
                ReadSnapshot();
            }
            finally
            {
                this.gate.Release();
            }
        });
    }

    /// <summary>
    /// Decibel gain 20·log10(4·√(percent/100)): 100 gives about 12.0 dB and 600 about 19.8 dB.
    /// </summary>
    private static float BoostPreamp(int percent) => (float)(20 * Math.Log10(4 * Math.Sqrt(percent / 100D)));

    /// <summary>
    /// Mutes before changing the level and unmutes only after it, so the level change happens while
    /// muted in both directions. When the player does not read back at once, acknowledgement is
    /// left to the volume and mute events.
    /// </summary>
    private void ApplyVolume()
    {
        var request = Volatile.Read(in this.desiredVolume);
        if (ReferenceEquals(request, Volatile.Read(in this.acknowledgedVolume))) return;
        var native = NativeVolume(request.Value);
        if (request.Muted) this.Player.Mute = true;
        this.Player.Volume = native;
        if (!request.Muted) this.Player.Mute = false;
        this.appliedVolume = native;
        if (!this.waitForVolumeAcknowledgement || (this.Player.Volume == native && this.Player.Mute == request.Muted))
            Volatile.Write(ref this.acknowledgedVolume, request);
    }

    /// <summary>
    /// The code treats a negative volume as an output reset. With a Windows session it flags the
    /// reset and restores the session on the next non-negative report. Otherwise it drops the
    /// acknowledgement and wakes the volume thread to reapply the level.
    /// </summary>
    private void NativeVolumeChanged(object? sender, MediaPlayerVolumeChangedEventArgs e)
    {
        if (this.lifetime.IsCancellationRequested)
            return;
        if (this.windowsAudio is not null)
        {
            if (e.Volume < 0)
                Interlocked.Exchange(ref this.audioOutputReset, 1);
            else if (Interlocked.Exchange(ref this.audioOutputReset, 0) != 0)
                this.windowsAudio.RestoreAfterOutputReset();
            return;
        }
        if (e.Volume < 0)
        {
            Volatile.Write(ref this.acknowledgedVolume, null);
            SignalVolume();
            return;
        }
        // Converts the player's 0–1 fraction to a percentage: 0.42 becomes 42.
        Volatile.Write(ref this.observedVolume, Math.Clamp((int)Math.Round(e.Volume * 100), 0, 100));
        CheckVolumeAcknowledgement();
    }

    /// <summary>
    /// Acknowledges the request only when both the observed level and the mute state match it; any
    /// mismatch wakes the volume thread to try again.
    /// </summary>
    private void CheckVolumeAcknowledgement()
    {
        if (this.lifetime.IsCancellationRequested
            || this.windowsAudio is not null)
            return;
        var request = Volatile.Read(in this.desiredVolume);
        if (ReferenceEquals(request, Volatile.Read(in this.acknowledgedVolume)))
            return;
        if (Volatile.Read(in this.observedVolume) == NativeVolume(request.Value)
            && (Volatile.Read(in this.observedMute) != 0) == request.Muted)
            Volatile.Write(ref this.acknowledgedVolume, request);
        else
            SignalVolume();
    }

    private void SignalVolume()
    {
        if (this.lifetime.IsCancellationRequested)
            return;
        if (Interlocked.CompareExchange(ref this.volumeWakeQueued, 1, 0) == 0)
            this.volumeSignal.Release();
    }

    /// <summary>
    /// Runs on a dedicated thread with blocking waits. It retries every 10 ms for the first 100
    /// attempts of a request and every 250 ms after that, and waits indefinitely once the request
    /// is acknowledged. A new request resets the attempt count.
    /// </summary>
    private void ApplyVolumeChanges()
    {
        try
        {
            VolumeRequest? lastRequest = null;
            var attempt = 0;
            while (!this.lifetime.IsCancellationRequested)
            {
                var request = Volatile.Read(in this.desiredVolume);
                if (!ReferenceEquals(lastRequest, request))
                {
                    lastRequest = request;
                    attempt = 0;
                }
                var wait = ReferenceEquals(request, Volatile.Read(in this.acknowledgedVolume))
                    ? Timeout.Infinite : attempt < 100 ? 10 : 250;
                if (this.volumeSignal.Wait(wait, this.lifetime.Token))
                    Interlocked.Exchange(ref this.volumeWakeQueued, 0);
                if (!this.disposed)
                    ApplyVolume();
                attempt++;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private float initialBuffering = 100;

    /// <summary>
    /// Publishes a Paused or Playing event of the current stream at once, without waiting for the
    /// next snapshot; like ReadSnapshot it never replaces a snapshot written since reading.
    /// </summary>
    private void PublishTransportState(VLCState state)
    {
        var previous = Snapshot;
        // Events from a stream that a newer Play or Stop has replaced must not overwrite the
        // Opening or Stopped snapshot already published.
        if (Volatile.Read(in this.activeGeneration) == Volatile.Read(in this.generation))
            Interlocked.CompareExchange(ref this.snapshot, previous with { State = state }, previous);
    }

    /// <summary>
    /// A fresh instance that acknowledgedVolume does not yet reference, so the volume thread
    /// applies it on start.
    /// </summary>
    private VolumeRequest desiredVolume = new(80, false);
    private int observedVolume = -1, appliedVolume = -1;
    /// <summary>
    /// Builds a snapshot from the player and publishes it only if no Play or Stop arrived meanwhile
    /// and no other writer replaced the snapshot it read.
    /// </summary>
    private void ReadSnapshot()
    {
        var previous = Snapshot;
        var localGeneration = Volatile.Read(in this.generation);
        if (localGeneration != Volatile.Read(in this.activeGeneration))
            return;
        var state = Player.State;
        using var media = Player.Media;
        var statistics = media?.Statistics;
        var tracks = media?.Tracks;
        var audioId = Player.AudioTrack;
        Volatile.Write(ref this.selectedAudioTrack, audioId);
        var selectedAudio = tracks?.FirstOrDefault(track =>
            track.TrackType == TrackType.Audio && track.Id == audioId);
        // Audio details appear only for the selected audio track with positive channels and rate.
        var audio = selectedAudio is { TrackType: TrackType.Audio, Data.Audio.Channels: > 0, Data.Audio.Rate: > 0 } track
            ? new AudioInformation(
                track.Data.Audio.Channels, track.Data.Audio.Rate,
                CodecName(track.Codec), track.Bitrate) : null;
        uint width = 0, height = 0;
        VideoInformation? video = null;
        if (Player.Size(0, ref width, ref height) && width > 0 && height > 0)
        {
            var selected = tracks?.FirstOrDefault(track => track.TrackType == TrackType.Video);
            // The codec is read as four ASCII characters with NUL and space padding trimmed;
            // without a video track the label is "Video".
            var codec = selected is { } videoTrack ? Encoding.ASCII.GetString(BitConverter.GetBytes(videoTrack.Codec)).Trim('\0', ' ') : "Video";
            // Frame rate is numerator over denominator, for example 30000/1001 ≈ 29.97; it is 0
            // when the denominator is 0.
            var frameRate = selected is { Data.Video.FrameRateDen: > 0 } v ? (double)v.Data.Video.FrameRateNum / v.Data.Video.FrameRateDen : 0;
            var sar = selected is { Data.Video.SarNum: > 0, Data.Video.SarDen: > 0 } p ? (double)p.Data.Video.SarNum / p.Data.Video.SarDen : 1;
            // True for the four orientations that transpose the picture.
            var rotated = selected is { Data.Video.Orientation:
                VideoOrientation.LeftTop or VideoOrientation.LeftBottom
                or VideoOrientation.RightTop or VideoOrientation.RightBottom };
            video = new(width, height, codec, frameRate, sar, rotated);
        }
        var snapshot = new PlaybackSnapshot(
            state, statistics?.DecodedVideo > 0,
            (long)(statistics?.DecodedVideo ?? 0) + (statistics?.DecodedAudio ?? 0), Player.Length,
            video, audio, Math.Max(0, Player.Time), Player.IsSeekable, Player.Rate, null,
            Volatile.Read(in this.initialBuffering) is >= 0 and var b ? b : 100);
        if (localGeneration == Volatile.Read(in this.generation))
            Interlocked.CompareExchange(ref this.snapshot, snapshot, previous);
    }

    /// <summary>
    /// Upper-cases the trimmed four-character code and maps a few to common names: "mp4a" gives
    /// "AAC" and "a52 " gives "AC-3". Anything else is returned upper-cased.
    /// </summary>
    private static string CodecName(uint codec)
    {
        var raw = Encoding.ASCII.GetString(BitConverter.GetBytes(codec)).Trim('\0', ' ').ToUpperInvariant();
        return raw switch
        {
            "MP4A" => "AAC", "A52" => "AC-3", "EAC3" => "E-AC-3", "S16L" or "S16B" or "F32L" => "PCM",
            _ => raw
        };
    }

    /// <summary>
    /// Every 100 ms it refreshes the output device, applies the channel mode and reads a snapshot,
    /// skipping the tick if the gate is busy.
    /// </summary>
    private async Task MonitorAsync()
    {
        try
        {
            while (!this.lifetime.IsCancellationRequested)
            {
                await Task.Delay(100, this.lifetime.Token);
                if (await this.gate.WaitAsync(0, this.lifetime.Token))
                {
                    try
                    {
                        if (!this.disposed)
                        {
                            var outputReplaced = this.audioDevice?.Refresh(
                                this.windowsAudio is null) == true;
                            if (outputReplaced)
                            {
                                // After a device replacement the player is rebound, first with the
                                // directx module and then without one. appliedAudioMode is reset
                                // so the channel is set again.
                                this.audioContinuity?.Cancel();
                                this.Player.SetOutputDevice(this.audioDevice!.OutputDevice, "directx");
                                this.Player.SetOutputDevice(this.audioDevice!.OutputDevice);
                                this.appliedAudioMode = -1;
                            }
                            ApplyAudioMode();
                            ReadSnapshot();
                        }
                    }
                    finally
                    {
                        this.gate.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Disposal cancels the background monitor.
        }
    }

    /// <summary>
    /// Bumps generation so late events and queued work stop publishing, then cancels lifetime to
    /// end the monitor, the volume thread and any startup. Background tasks finish before the
    /// device is disposed and buffers are closed. Player, equalizer and engine are torn down last
    /// under both the gate and the lock, and the disposed flag makes a repeated call skip that
    /// teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Increment(ref this.generation);
        this.lifetime.Cancel();
        if (this.windowsAudio is not null)
            await this.windowsAudio.DisposeAsync();
        await Task.WhenAll(this.monitoring, this.volumeChanges);
        this.audioDevice?.Dispose();
        await Task.WhenAll(this.liveBuffers.Keys.Select(buffer => buffer.DisposeAsync().AsTask()));
        await Task.Run(async () =>
        {
            await this.gate.WaitAsync();
            try
            {
                lock (this.transportLifetime)
                {
                    if (this.disposed)
                        return;
                    this.disposed = true;
                    this.audioContinuity?.Cancel();
                    this.Player.Stop();
                    this.Player.Dispose();
                    this.volumeBoost.Dispose();
                    this.engine.Dispose();
                }
            }
            finally
            {
                this.gate.Release();
            }
        });
    }
}
