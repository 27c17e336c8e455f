/*
 * Controls playback volume, silencing and resuming by generation number; releasing it to players
 * is plain asynchronous disposal.
 */
namespace Galvato.App;

public interface IPlaybackAudioVolume : IAsyncDisposable
{
    string OutputLabel { get; }

    void SetVolume(int value);
    void Silence(int generation);
    void Resume(int generation);
    Task RememberCurrentAsync();
    void RestoreAfterOutputReset();

    public ValueTask ReleaseToPlayersAsync() => DisposeAsync();
}
