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

/// <summary>Picture of the playing stream as VLC reports it.</summary>
public sealed record VideoInformation(uint Width, uint Height, string Codec, double FrameRate, double PixelAspectRatio, bool Rotated)
{
	/// <summary>For example "1920 × 1080 · H264 · 50 fps".</summary>
	public string Label => $"{Width} × {Height} · {Codec}" + (FrameRate > 0 ? $" · {FrameRate:0.##} fps" : "");
}

/// <summary>The selected audio track as VLC reports it.</summary>
public sealed record AudioInformation(uint Channels, uint Rate, string Codec, uint Bitrate)
{
	/// <summary>For example "AAC · Stereo · 48 kHz · 128 kbit/s".</summary>
	public string Label => Codec + " · " + Channels switch { 1 => "Mono", 2 => "Stereo", var count => $"{count} Kanäle" }
		+ $" · {Rate / 1000.0:0.#} kHz" + (Bitrate > 0 ? $" · {Bitrate / 1000} kbit/s" : "");
}

/// <summary>Audio and subtitle variants exposed by VLC.</summary>
public sealed record MediaTrackChoice(int Id, string Name, string? Language = null);

/// <summary>Selected tracks plus all available tracks for one playing item.</summary>
public sealed record MediaTrackChoices(
	MediaTrackChoice[] Audio,
	MediaTrackChoice[] Subtitles,
	int AudioId,
	int SubtitleId);
