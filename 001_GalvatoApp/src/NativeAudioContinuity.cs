namespace Galvato.App;

/// <summary>
/// Bridges the audio output of one player across track and rate switches. The player's audio
/// output is told the id through the "--simpletv-audio-id" option; BeginTrack announces a switch
/// that is about to start and Cancel withdraws it. No audio output module of this build reads the
/// id, so both calls change nothing.
/// </summary>
internal sealed class NativeAudioContinuity(int id)
{
    static int lastId;

    public static int AllocateId() => Interlocked.Increment(ref lastId);

    public int Id { get; } = id;

    public void BeginTrack() { }

    public void Cancel() { }
}
