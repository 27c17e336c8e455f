using System.IO;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Journal of a backup restore: the state before the restore is written before anything is
/// applied and deleted when the restore or its rollback has finished. A journal left behind by a
/// crash is put back at the next start.
/// </summary>
internal static class BackupRecovery
{
    private static string Journal(string dataDirectory) => Path.Combine(dataDirectory, "restore-journal.dat");

    public static Task BeginAsync(string dataDirectory, ApplicationBackup previous) =>
        new PrivateJsonStore<ApplicationBackup>(Journal(dataDirectory)).SaveAsync(previous);

    public static void Complete(string dataDirectory) => File.Delete(Journal(dataDirectory));

    public static async Task RecoverAsync(string dataDirectory)
    {
        if (await new PrivateJsonStore<ApplicationBackup>(Journal(dataDirectory)).LoadAsync() is not { } previous) return;
        await new LibraryStore(dataDirectory).SaveAsync(previous.Settings);
        await new PrivateJsonStore<OnDemandPreferences>(Path.Combine(dataDirectory, "vod-state.dat"), false, null, true).SaveAsync(previous.Media);
        Complete(dataDirectory);
    }
}
