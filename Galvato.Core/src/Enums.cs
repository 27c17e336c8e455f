/*
 * Declares the fixed sets of named values for the core library: audio modes, programme actions and
 * states, recovery outcomes, media shelves and sorting, multi-view layout, channel quality,
 * on-demand kinds and download states.
 */
namespace Galvato.Core;

/// <summary>
/// Mono has the explicit value 7 while the other members are 0 to 2, so integer casts cannot assume
/// the values are consecutive.
/// </summary>
public enum AudioMode { Original, Stereo, ReverseStereo, Mono = 7 }
public enum ProgrammeAction { Reminder, Recording }
public enum ProgrammeState { Scheduled, Active, Completed, Failed, Canceled, Finalizing }
public enum RecoveryAction { None, Reconnect, Exhausted }
public enum MediaShelf { All, Continue, Watchlist, Unwatched, Watched }
public enum MediaSort { Provider, Name, Year, Rating, Added }
public enum MultiViewSourceMode { Choose, Current, Other }
public enum MultiViewArrangement { Grid, Columns, Rows, Focus }
public enum ChannelQuality { Unknown, SD, HD, FHD, UHD, EightK }
public enum OnDemandKind { Movie, Series }
public enum DownloadState { Queued, Downloading, Paused, Completed, Failed }
