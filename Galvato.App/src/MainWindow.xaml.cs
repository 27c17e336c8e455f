/*
 * Holds the main window's state fields and the members behind the volume entry box, the volume
 * limit and audio settings. Text typed into the volume box is committed on Enter or when focus
 * leaves, and discarded on Escape. Committed text is parsed, clamped to the slider range and then
 * shown again from the slider value. The experimental boost raises the slider maximum from 200 to
 * 600, and lowering it clamps both the current and the remembered volume. Audio mode changes go to
 * both the active and the parked playback engine, and each setting change calls QueueSave.
 */
using Galvato.Core;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Runtime;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DiagnosticProcess = System.Diagnostics.Process;
using Button = System.Windows.Controls.Button;
using WpfKey = System.Windows.Input.Key;
using MediaBrush = System.Windows.Media.Brush;
using Point = System.Windows.Point;

namespace Galvato.App;

public partial class MainWindow : IComponentConnector
{
    AudioMode audioMode;
    bool experimentalVolumeBoost;
    string audioDetails;
    BackgroundRecorderClient backgroundRecorder;
    string backgroundRecordingHint;
    BrowserIndex displayedBrowserIndex;
    string displayedBrowserPlaylistId;
    readonly CancellationTokenSource browserIndexCancellation = new();
    readonly List<CachedBrowserIndex> browserIndexes = [];
    CatchupRequest catchupRequest;
    DateTimeOffset catchupAnchor;
    long? catchupInitialSeek;
    bool catchupFailed;
    bool allCategoriesExpanded;
    bool favoriteCategoriesExpanded;
    bool anyCategoriesExpanded;
    /// <summary>
    /// Both exception sets compare names ordinally, so category names that differ only in letter
    /// case are kept as separate entries.
    /// </summary>
    readonly HashSet<string> allCategoryExceptions = new(StringComparer.Ordinal);
    readonly HashSet<string> favoriteCategoryExceptions = new(StringComparer.Ordinal);
    int categoryTransitionRequest;
    string transitioningCategory;
    bool restoringSelection;
    /// <summary>
    /// Ticks every 150 ms once started.
    /// </summary>
    readonly DispatcherTimer cinemaHoverTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    bool cinemaActive;
    bool cinemaSidebarLayout;
    bool cinemaSidebarShown;
    bool cinemaHeaderShown;
    bool cinemaFooterShown;
    bool cinemaMenuOpen;
    bool cinemaKeyboardNavigation;
    int cinemaTransition;
    int cinemaSidebarTransition;
    readonly TranslateTransform cinemaSidebarTransform = new();
    CinemaControlsOverlay cinemaControlsOverlay;
    int cinemaControlsIndex;
    bool networkAvailable;
    bool powerSuspended;
    CancellationTokenSource connectivityCancellation;
    Task connectivityRecovery;
    Dictionary<string, string> countryFilters = new();
    const string SharedLiveCountryFilter = "*/Live";
    bool shareCountryFilter;
    Dictionary<string, Channel[]> countryChannels = [];
    CountryEntry[] allCountries = [];
    string selectedCountry;
    bool countriesVisible;
    bool updatingCountries;
    readonly List<CountryIndex> countryIndexes = [];
    int countryEntriesVersion;
    ArtworkShellTheme detailTheme;
    /// <summary>
    /// Keyed ordinally by string, and each entry keeps the index-building task together with the
    /// time it was stored.
    /// </summary>
    readonly Dictionary<string, (DateTime Timestamp, Task<DiscoveryMatchIndex> Task)> downloadLanguageIndexes = new(StringComparer.Ordinal);
    readonly Dictionary<string, EpgLoad> sessionEpgLoads = new(StringComparer.Ordinal);
    readonly Dictionary<string, Coverage> epgCoverage = new(StringComparer.Ordinal);
    (OnDemandPlayback? Media, int Revision, OnDemandEpisode? Previous, OnDemandEpisode? Next) episodeNavigation;
    readonly HashSet<string> loadingEpisodeLists = new(StringComparer.Ordinal);
    bool changingEpisode;
    /// <summary>
    /// Created with one slot and a maximum of one, so at most one caller holds it at a time. The
    /// other SemaphoreSlim(1, 1) fields below follow the same pattern.
    /// </summary>
    readonly SemaphoreSlim mediaStyleChanges = new(1, 1);
    readonly DispatcherTimer experienceTimer = new() { Interval = TimeSpan.FromMilliseconds(1000) };
    long? sleepDeadline;
    bool sleepAfterMedia;
    int trackGeneration;
    int trackSelectionRevision;
    bool selectingTracks;
    long lastTrackCheck;
    int checkingTrackGeneration;
    long trackCheckStarted;
    Channel[] favoriteIndicatorSource;
    IReadOnlyDictionary<string, string> favoriteIndicatorGroups;
    HashSet<string> favoriteIndicatorSet;
    bool favoriteIndicatorMode;
    HashSet<string> favoriteCategoryNames;
    /// <summary>
    /// Interval of 3 seconds.
    /// </summary>
    readonly DispatcherTimer overlayTimer = new() { Interval = TimeSpan.FromMilliseconds(3000) };
    bool cinema;
    bool controlsHiding;
    Point? previousPointer;
    readonly CancellationTokenSource guideLoadingLifetime = new();
    readonly Dictionary<string, (Channel[] Channels, string Sources, Task<EpgIndex?> Task)> guideEpgLoads = new(StringComparer.Ordinal);
    string previousGuideCountry;
    string previousGuidePlaylist;
    Channel[] previousGuideChannels;
    GuideView guidePane;
    ContextMenu liveTvMenu;
    WatchHistory history = new();
    readonly Dictionary<string, (string Sources, EpgIndex Epg)> historyEpg = new(StringComparer.Ordinal);
    int? recordedHistoryGeneration;
    bool historyVisible;
    DateOnly? historyPrunedDate;
    MediaLanguage[] mediaLanguages;
    Task<MediaLanguage[]> mediaLanguageScan;
    readonly List<PlaylistEntry> libraries = [];
    /// <summary>
    /// Fixed 30-second tick, while epgRefreshTimer takes its interval from
    /// EpgService.RefreshInterval.
    /// </summary>
    readonly DispatcherTimer epgTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly DispatcherTimer epgRefreshTimer = new() { Interval = EpgService.RefreshInterval };
    string activeId;
    bool migratedLegacy;
    EpgIndex epg;
    string loadedEpgProfile;
    string loadedEpgUrl;
    CancellationTokenSource epgCancellation;
    int epgRequest;
    string playingProfileId;
    readonly SemaphoreSlim playlistChanges = new(1, 1);
    CancellationTokenSource playlistSwitchCancellation;
    int playlistSwitchRequest;
    int playlistViewVersion;
    bool preparingPlaylist;
    ContextMenu playlistMenu;
    int playlistMenuRequest;
    LivePauseDelay livePauseDelay = new();
    bool returningLive;
    CancellationTokenSource logoPreloadCancellation;
    Task logoPreloading;
    readonly Dictionary<string, MediaBookmark> mediaBookmarks = new(StringComparer.Ordinal);
    readonly Dictionary<string, TrackPreference> trackPreferences = new(StringComparer.Ordinal);
    MediaExperience experience = new();
    int endedGeneration;
    CancellationTokenSource nextEpisodeCancellation;
    double miniRight;
    double miniBottom;
    internal MultiViewSurface multiView;
    bool changingMultiView;
    readonly Dictionary<MultiViewTile, MultiViewRecordingSession> multiViewRecordings = [];
    readonly HashSet<MultiViewRecordingSession> preparingMultiViewRecordings = [];
    readonly Dictionary<string, PlaylistEntry> openingRecordingConnections = new(StringComparer.Ordinal);
    Window multiViewFullscreenWindow;
    bool multiViewWasFullscreen;
    readonly NativeFullscreen multiViewFloatingFullscreen = new();
    MultiViewBrowseState multiViewPreviousBrowse;
    readonly SemaphoreSlim multiViewSourceChanges = new(1, 1);
    int multiViewSourceRequest;
    int navigationRequest;
    PrivateJsonStore<OnDemandPreferences> vodStore;
    readonly Dictionary<string, OnDemandProgress> vodProgress = new(StringComparer.Ordinal);
    readonly Dictionary<string, OnDemandProgress> provisionalCompletions = new(StringComparer.Ordinal);
    Task vodReady;
    /// <summary>
    /// Starts as an already completed task, so it can be awaited before any save has been assigned.
    /// The same holds for the other Task fields initialised with Task.CompletedTask.
    /// </summary>
    Task vodSaving = Task.CompletedTask;
    OnDemandPlayback currentOnDemand;
    bool vodPlayerWide;
    bool miniPlayer;
    bool vodLoadFailed;
    long? resumePosition;
    long lastProgressSave;
    readonly DispatcherTimer seekNoticeTimer = new() { Interval = TimeSpan.FromMilliseconds(1000) };
    long seekNoticeOffset;
    long seekNoticeAt;
    const double HeaderIconReserve = 8d;
    readonly Dictionary<(Button, bool), (double Width, string Label, double Dpi)> headerButtonWidths = [];
    DispatcherTimer libraryPreloadTimer;
    PlayerOrigin playerOrigin;
    int rateSelectionRevision;
    const double LargeOverlayScale = 1.25;
    bool overlayFlagBound;
    FrameworkElement[] overlayTitleObstacles;
    DownloadsView downloadPane;
    RecordingsView recordingPane;
    SettingsView settingsPane;
    readonly DispatcherTimer pauseInformationTimer = new() { Interval = TimeSpan.FromMilliseconds(2000) };
    readonly SemaphoreSlim playbackSessionChanges = new(1, 1);
    PlaybackSession parkedPlayback;
    bool activePlaybackIsVod;
    bool restoringSessionVolume;
    int playbackSessionRequest;
    bool? requestedPlaybackIsVod;
    long parkedProgressSavedAt;
    /// <summary>
    /// Interval of 15 minutes.
    /// </summary>
    readonly DispatcherTimer playlistRefreshTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    CancellationTokenSource automaticRefreshCancellation;
    readonly Dictionary<string, DateTimeOffset> playlistRefreshAttempts = new(StringComparer.Ordinal);
    readonly Dictionary<PlaylistSource, Task<XtreamAccountInfo>> playlistAccounts = [];
    readonly CancellationTokenSource playlistAccountLifetime = new();
    XtreamReader footerAccountReader = new();
    bool footerAllowed;
    FloatingPlayerWindow floatingPlayer;
    FloatingPlayerPlacement floatingPlacement;
    bool movingVideo;
    ProgrammeSchedule programmeSchedule = new();
    ProgrammePlanStore programmeStore;
    Task programmesReady;
    Task programmesSaving = Task.CompletedTask;
    readonly SemaphoreSlim programmeGate = new(1, 1);
    bool programmesLoadFailed;
    TimeProvider programmeClock = TimeProvider.System;
    readonly Dictionary<string, RecordingCapture> recordings = new(StringComparer.Ordinal);
    Channel[] programmeSearchChannels;
    EpgIndex programmeSearchEpg;
    IReadOnlyDictionary<string, string> programmeSearchMappings;
    CancellationTokenSource programmeSearchCancellation;
    Task<CurrentProgrammeSearchIndex> programmeSearchIndex;
    bool programmeInfoCollapsed;
    ProgrammeOverview programmeOverview;
    bool bundleChannels = true;
    bool automaticQuality;
    ChannelQuality preferredQuality = ChannelQuality.UHD;
    Dictionary<string, string> countryAliases = new(StringComparer.OrdinalIgnoreCase);
    int wheelRemainder;
    readonly DispatcherTimer volumeNoticeTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    bool togglingRecording;
    bool stopPendingRecording;
    RecordingPower manualRecordingPower;
    readonly Dictionary<string, long> recordingStartedTicks = new(StringComparer.Ordinal);
    LiveRecordingBuffer.BufferedRecording pendingRecording;
    readonly Dictionary<string, Task> recordingExports = new(StringComparer.Ordinal);
    readonly SemaphoreSlim recordingExportGate = new(1, 1);
    readonly PlaybackRecovery recovery = new();
    readonly PlaybackDiagnostics diagnostics = new();
    long? loggedFirstFrame;
    string sourceProblem;
    Task diagnosticWrite = Task.CompletedTask;
    Task reconnecting = Task.CompletedTask;
    CancellationTokenSource reconnectCancellation;
    bool reconnectExhausted;
    bool hidePlaylistSeparators = true;
    double sidebarWidth = 360;
    bool sidebarResizing;
    bool sidebarHidden;
    int sleepChoiceMinutes;
    DateTimeOffset? sleepProgrammeEnd;
    ContextMenu sleepMenu;
    TimeShiftSession timeShift;
    CancellationTokenSource startingTimeShift;
    Task timeShiftStartup = Task.CompletedTask;
    readonly AppUpdater updater = new();
    /// <summary>
    /// Interval of 6 hours.
    /// </summary>
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    bool checkingUpdate;
    bool openingUpdateDialog;
    string announcedUpdate;
    AppUpdateOffer previewUpdate;
    readonly DispatcherTimer playbackFeedbackTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    VLCState feedbackState;
    ContextMenu videoMenu;
    int controlsAnimation;
    bool videoKeyboardNavigation;
    VideoOverflow videoOverflow;
    /// <summary>
    /// Default preferences used until a stored copy replaces them.
    /// </summary>
    ViewPreferences viewPreferences = new(true, "live", null, null, null, null, null, null);
    PrivateJsonStore<ViewPreferences> viewStore;
    Task viewReady;
    Task viewSaving;
    CancellationTokenSource viewRestoration;
    bool viewPreferencesReadable;
    readonly LibraryStore store;
    readonly Task backupRecovery;
    readonly Task<LibraryState> libraryReady;
    readonly EpgService epgService;
    /// <summary>
    /// Ticks every 250 ms, the shortest interval of the window's timers.
    /// </summary>
    readonly DispatcherTimer playbackTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(1000) };
    Playlist playlist;
    HashSet<string> favorites = new(StringComparer.Ordinal);
    PlaybackController playback;
    CancellationTokenSource importCancellation;
    CancellationTokenSource searchCancellation;
    Task saving = Task.CompletedTask;
    Task engineReady;
    Channel playing;
    bool favoritesOnly;
    bool restoring;
    bool closing;
    bool closed;
    bool fullscreen;
    bool lightTheme;
    bool libraryLoadFailed;
    /// <summary>
    /// Initial value of 1500, kept in milliseconds as the name states.
    /// </summary>
    int cacheMs = 1500;
    readonly NativeFullscreen nativeFullscreen = new();
    /// <summary>
    /// Starts at 80 and is kept within 1 and the current volume limit by RestoreVolumeLimit.
    /// </summary>
    double previousAudibleVolume = 80;
    DateTime connectingSince;
    bool expectingPlayback;
    int transportOperations;
    bool switching;
    int switchGeneration;
    CancellationTokenSource channelStartCancellation;
    bool? pendingPause;
    bool closingPlayer;

    /// <summary>
    /// Starts with both constructor arguments set to null until SetAppearance replaces it.
    /// </summary>
    public AppearancePreferences Appearance { get; private set; } = new(null, null);
    /// <summary>
    /// Stores the new value and then reapplies the current theme. Passing the existing lightTheme
    /// flag means only the appearance changes, not the light or dark choice.
    /// </summary>
    public void SetAppearance(AppearancePreferences value) { Appearance = value; SetTheme(lightTheme); }
    void ShowPlaybackStatus(bool visible)
    {
        // The second argument is true only when the reveal control is loaded and FullscreenTitle
        // is currently visible.
        PlaybackStatusReveal.SetExpanded(visible, PlaybackStatusReveal.IsLoaded && FullscreenTitle.IsVisible);
    }
    void VolumeEntry_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ignores senders that are not a TextBox, so the handler can be attached only where a text
        // box raises it.
        if (sender is not TextBox entry) return;
        if (e.Key is WpfKey.Enter)
        {
            // Enter commits the typed value, and marking the event handled stops it from being
            // processed further.
            CommitVolumeEntry(entry);
            e.Handled = true;
        }
        else if (e.Key is WpfKey.Escape)
        {
            // Escape throws away the typed text and shows the slider's current value, rounded to a
            // whole number in the current culture. For example, 75.6 is shown as "76".
            entry.Text = Volume.Value.ToString("0", CultureInfo.CurrentCulture);
            e.Handled = true;
        }
    }
    void VolumeEntry_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Committing on focus loss as well means that clicking away keeps an edit instead of
        // leaving stale text in the box.
        if (sender is TextBox entry) CommitVolumeEntry(entry);
    }
    void CommitVolumeEntry(TextBox entry)
    {
        // Whitespace is trimmed, then trailing percent signs, then whitespace again, so " 120 % "
        // parses as 120. If parsing fails, the slider is left unchanged. A parsed value is clamped
        // to the range 0 to Volume.Maximum, so 250 with the boost off becomes 200, and -5 becomes
        // 0.
        if (int.TryParse(entry.Text.Trim().TrimEnd('%').Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var requested))
            Volume.Value = Math.Clamp(requested, 0, Volume.Maximum);
        // The text is always rewritten from the slider, so invalid or clamped input is immediately
        // replaced by the value that actually applies.
        entry.Text = Volume.Value.ToString("0", CultureInfo.CurrentCulture);
    }
    public bool ExperimentalVolumeBoost => experimentalVolumeBoost;
    void RestoreVolumeLimit(bool enabled)
    {
        experimentalVolumeBoost = enabled;
        // The maximum is 600 with the boost enabled and 200 without it.
        var limit = enabled ? 600 : 200;
        // Only lowers the volume, never raises it. Turning the boost off at 450 drops the volume
        // to 200, while a volume of 150 stays as it is.
        Volume.Value = Math.Min(Volume.Value, limit);
        // Clamped from 1 upward, so a remembered volume of 0 becomes 1. The value is also capped
        // at the new limit, for example 500 becomes 200 when the boost is turned off.
        previousAudibleVolume = Math.Clamp(previousAudibleVolume, 1, limit);
        Volume.Maximum = limit;
    }
    public void SetExperimentalVolumeBoost(bool enabled)
    {
        // Unlike RestoreVolumeLimit on its own, this public entry point also queues a save so the
        // choice is persisted.
        RestoreVolumeLimit(enabled);
        QueueSave();
    }
    public AudioMode SelectedAudioMode => audioMode;
    public string AudioSourceLabel => Loc.T(playback?.Snapshot.Audio?.Label ?? "Kein Audiostream erkannt");
    public string AudioOutputLabel => Loc.T(playback?.AudioOutputLabel ?? "Audioausgabe nicht gestartet");
    public event Action? AudioDetailsChanged;
    public void SetAudioDevice(string id)
    {
        // Selection is delegated to AudioOutputSelection, and the change is then persisted.
        AudioOutputSelection.Select(id);
        QueueSave();
    }
    public void SetAudioMode(AudioMode mode)
    {
        // Enum.IsDefined rejects values outside AudioMode, such as a cast integer with no named
        // member, and falls back to Stereo. Both engines receive the checked value, and the
        // null-conditional calls skip whichever engine is absent.
        audioMode = Enum.IsDefined(mode) ? mode : AudioMode.Stereo;
        playback?.SetAudioMode(audioMode);
        parkedPlayback?.Engine.SetAudioMode(audioMode);
        QueueSave();
    }
    void UpdateAudioDetails()
    {
        // The combined labels act as a change key: AudioDetailsChanged fires only when the
        // concatenated text differs from the last value raised, so repeated calls with unchanged
        // labels do nothing.
        var value = AudioSourceLabel + AudioOutputLabel;
        if (value == audioDetails) return;
        audioDetails = value;
        AudioDetailsChanged?.Invoke();
    }
    public string BackgroundRecordingHint => backgroundRecordingHint;
}
