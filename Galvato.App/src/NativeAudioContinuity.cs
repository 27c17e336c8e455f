namespace Galvato.App;

/// <summary>
/// Bridges the audio output of one player across track and rate switches: each player gets its
/// own id, for an audio output module that reads it. BeginTrack announces a switch that is about
/// to start and Cancel withdraws it; without such a module both calls change nothing.
/// </summary>
internal sealed class NativeAudioContinuity(int id)
{
    static int lastId;

    public static int AllocateId() => Interlocked.Increment(ref lastId);

    public void BeginTrack() { }

    public void Cancel() { }
}
