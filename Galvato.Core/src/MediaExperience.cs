/*
 * Holds playback and display preferences as an immutable record with defaults, plus helpers that
 * normalize the skip interval and decide whether a position counts as watched. SubtitleAppearance
 * clamps the subtitle fields of a MediaExperience, or uses defaults on null, and renders them as
 * freetype command-line options.
 */
namespace Galvato.Core;

public sealed record MediaExperience(bool AutoNext = true, int CoverWidth = 185, string AudioLanguage = "",
	string SubtitleLanguage = "", bool SubtitlesEnabled = false, int SeekSeconds = 10, int ShiftSeekSeconds = 3,
	bool PlayInBackground = true, int NextEpisodeDelaySeconds = 10, bool HardwareDecoding = true,
	bool PauseWhenMinimized = false, int SubtitleScale = 100, int SubtitleColor = 0xFFFFFF, int SubtitleBackground = -1,
	int SubtitleOutline = 0, bool PreloadLibrary = true, int WatchedThresholdSeconds = 60, int SkipButtonSeconds = 10,
	int OverlayPlacement = 0, bool OverlayFavorite = true, bool OverlayFlag = true, bool OverlayStreamInfo = true,
	bool OverlayLarge = false, int VolumeOverlayPlacement = 2, bool PauseLiveOnClick = true, bool SidebarRight = false)
{
	public static readonly int[] WatchedThresholds = [10, 30, 60, 90, 120, 180, 300];
	public static readonly int[] SkipButtonIntervals = [10, 30, 60];

	public static int SkipInterval(int seconds)
	{
		// Any value not listed falls back to 10; for example, 45 becomes 10.
		return Array.Exists(SkipButtonIntervals, candidate => candidate == seconds) ? seconds : 10;
	}

	public static bool CountsAsWatched(long positionMs, long lengthMs, int thresholdSeconds)
	{
		// The tail window is the clamped threshold capped at a quarter of the length: 60 s on a
		// 120000 ms item gives min(60000, 30000), so watched from 90000 ms on. A length of zero or
		// less never counts.
		return lengthMs > 0 && positionMs >= lengthMs - Math.Min(Math.Clamp(thresholdSeconds, 1, 600) * 1000L, lengthMs / 4);
	}
}

public sealed record SubtitleAppearance(int Scale = 100, int Color = 0xFFFFFF, int Background = -1, int Outline = 0)
{
	public static SubtitleAppearance From(MediaExperience? value)
	{
		return value is null
			? new SubtitleAppearance()
			: new SubtitleAppearance(Math.Clamp(value.SubtitleScale, 50, 200), Math.Clamp(value.SubtitleColor, 0,
					0xFFFFFF),
				Math.Clamp(value.SubtitleBackground, -1, 0xFFFFFF), Math.Clamp(value.SubtitleOutline, 0, 0xFFFFFF));
	}

	public string[] Options =>
	[
		"--freetype-rel-fontsize=" + (Scale is 100 ? 0 : (int)Math.Round(1600d / Scale)),
		"--freetype-color=" + Color,
		"--freetype-background-opacity=" + (Background < 0 ? 0 : 255),
		"--freetype-background-color=" + Math.Max(0, Background),
		"--freetype-outline-color=" + Outline
	];
}
