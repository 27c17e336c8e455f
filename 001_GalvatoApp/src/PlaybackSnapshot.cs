using LibVLCSharp.Shared;

namespace Galvato.App;

/// <summary>Copiable summary of the VLC player state fields used by the player UI.</summary>
public sealed record PlaybackSnapshot(
	VLCState State,
	bool HasVideo,
	long DecodedFrames = 0,
	long Length = 0,
	VideoInformation? Video = null,
	AudioInformation? Audio = null,
	long Position = 0,
	bool Seekable = false,
	float Rate = 1,
	string? SourceProblem = null,
	float InitialBuffering = 100);

/// <summary>Audio and subtitle variants exposed by VLC.</summary>
public sealed record MediaTrackChoice(int Id, string Name, string? Language = null);

/// <summary>Selected tracks plus all available tracks for one playing item.</summary>
public sealed record MediaTrackChoices(
	MediaTrackChoice[] Audio,
	MediaTrackChoice[] Subtitles,
	int AudioId,
	int SubtitleId);
