/*
 * Wraps a Velopack update manager so the UI can check for, download and install app updates, with
 * each step passing through one shared semaphore so the steps never overlap. CheckAsync stores the
 * update it finds and publishes an AppUpdateOffer carrying release notes. RefreshNotesAsync
 * retries notes that came back with a warning, DownloadAsync fetches the stored update, and
 * RequestInstall hands the staged release to the install action. Cancel trips a shared token that
 * stops checks and downloads in progress and makes later ones end early.
 */
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Galvato.App;

public sealed class AppUpdater
{
    public const string ReleaseRepository = "https://git.releases.example/owner/simple-tv-releases";
    private readonly UpdateManager manager;
    private readonly UpdateReleaseNotes notes;
    private readonly Action<VelopackAsset> install;
    /// <summary>
    /// Lets one operation run at a time; CheckAsync and RequestInstall give up at once when it is
    /// taken, while RefreshNotesAsync and DownloadAsync wait for it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource cancellation = new();
    private UpdateInfo? available;
    /// <summary>
    /// Set once the install action has run without throwing, so repeated calls report success
    /// without applying the update again.
    /// </summary>
    private bool installRequested;
    public AppUpdateOffer? Offer { get; private set; }

    public AppUpdater(UpdateManager? manager = null, UpdateReleaseNotes? notes = null, Action<VelopackAsset>? install = null)
    {
        // Each dependency can be passed in; when left null, a manager bound to the release
        // repository, a default notes loader and a Velopack apply-and-exit action are used.
        this.manager = manager ?? new UpdateManager(new GiteaSource(ReleaseRepository, null, false), new UpdateOptions { MaximumDeltasBeforeFallback = -1 });
        this.notes = notes ?? new UpdateReleaseNotes(null);
        this.install = install ?? (pending => this.manager.WaitExitThenApplyUpdates(pending, true, true, null));
    }

    public bool IsInstalled => manager.IsInstalled;
    /// <summary>
    /// Ready only when the release staged for restart has the same version string as the current
    /// offer, e.g. offer 1.4.0 and staged 1.4.0; an older staged download does not count.
    /// </summary>
    public bool IsReady => Offer is { } offer && manager.UpdatePendingRestart?.Version.ToString() == offer.Version;

    public async Task<string> CheckAsync(IProgress<string>? progress = null)
    {
        if (!manager.IsInstalled)
            return "Updates sind nach Installation über das Setup verfügbar.";
        // A zero timeout makes a second concurrent check return a message immediately instead of
        // queuing.
        if (!await gate.WaitAsync(0)) return "Update-Prüfung läuft bereits.";
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            progress?.Report("Updates werden geprüft …");
            var update = await manager.CheckForUpdatesAsync().WaitAsync(cancellation.Token);
            // When the feed reports nothing new but a newer release is already downloaded and
            // waiting for restart, that release is offered again so it can still be installed.
            if (update == null && manager.UpdatePendingRestart is { } pending && pending.Version > manager.CurrentVersion!)
                update = new UpdateInfo(pending, false);
            if (update == null)
            {
                available = null;
                Offer = null;
                return "Simple TV ist aktuell.";
            }
            var release = update.TargetFullRelease;
            // A missing current version throws here, and the general catch below turns that into
            // the server-unreachable message.
            var current = manager.CurrentVersion?.ToString() ?? throw new InvalidOperationException();
            var version = release.Version.ToString();
            var loaded = await notes.LoadAsync(current, version, release.NotesMarkdown, cancellation.Token);
            // The stored update and the offer are set together after the notes load, so the offer
            // always describes the stored update.
            available = update;
            Offer = new AppUpdateOffer(current, version, release.Size, loaded.Releases, loaded.Warning);
            return $"Update v{version} verfügbar.";
        }
        catch (OperationCanceledException) { return "Update-Prüfung abgebrochen."; }
        catch { return "Update-Server nicht erreichbar. Bitte später erneut versuchen."; }
        finally { gate.Release(); }
    }

    public async Task RefreshNotesAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            // Reloads only when the last load left a warning and an update is still stored;
            // otherwise it returns with nothing changed.
            if (Offer is not { NotesWarning: not null } offer || available == null) return;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token);
            var result = await notes.LoadAsync(offer.CurrentVersion, offer.Version,
                available.TargetFullRelease.NotesMarkdown, linked.Token);
            // The with-expression keeps the versions and size and replaces only the notes and the
            // warning.
            Offer = offer with { Releases = result.Releases, NotesWarning = result.Warning };
        }
        finally { gate.Release(); }
    }

    public async Task DownloadAsync(IProgress<int>? progress = null, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token);
            linked.Token.ThrowIfCancellationRequested();
            if (available == null) throw new InvalidOperationException("Kein Update verfügbar.");
            // The download is skipped when the offered version is already staged, and 100 is still
            // reported so the progress display completes.
            if (!IsReady) await manager.DownloadUpdatesAsync(available, value => progress?.Report(value), linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            progress?.Report(100);
        }
        finally { gate.Release(); }
    }

    public bool RequestInstall()
    {
        if (!manager.IsInstalled || !gate.Wait(0)) return false;
        try
        {
            if (installRequested) return true;
            // Installs only a staged release that matches the offer.
            if (!IsReady || manager.UpdatePendingRestart is not { } pending) return false;
            install(pending);
            installRequested = true;
            return true;
        }
        catch { return false; }
        finally { gate.Release(); }
    }

    public void Cancel()
    {
        cancellation.Cancel();
    }
}
