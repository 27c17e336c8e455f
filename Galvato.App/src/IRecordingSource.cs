/*
 * Describes a stoppable, async-disposable recording exposing its output path, size, error and end.
 */
namespace Galvato.App;

public interface IRecordingSource : IAsyncDisposable
{
    string OutputPath { get; }
    long Bytes { get; }
    string? Error { get; }
    bool Ended { get; }
    void Stop();
}
