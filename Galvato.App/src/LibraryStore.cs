using System.IO;
using Galvato.Core;

namespace Galvato.App;

/// <summary>The saved application state in library-v2.dat of the data folder.</summary>
public sealed class LibraryStore(string directory)
{
    private readonly PrivateJsonStore<LibraryState> store =
        new(Path.Combine(directory, "library-v2.dat"), true, CoreJsonContext.Default.LibraryState, true);

    /// <summary>Null when no state has been saved yet; an unreadable file throws.</summary>
    public Task<LibraryState?> LoadAsync(CancellationToken token = default) => store.LoadAsync(token);

    public Task SaveAsync(LibraryState state, CancellationToken token = default) => store.SaveAsync(state, token);
}
