namespace Galvato.App;

/// <summary>Central release switches for unfinished playback capabilities.</summary>
internal static class PlaybackFeatures
{
    /// <summary>
    /// Catch-up playback is switched off in every build.
    /// </summary>
    public static bool CatchupEnabled => false;
}
