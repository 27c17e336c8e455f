/*
 * Entry point that first lets Velopack handle its startup work, with a hook that disables the
 * background recorder before uninstall. With --background-recorder it runs the recorder worker
 * headless against the folder given after --recorder-data and exits; otherwise it resumes the
 * recorder and starts the WPF app with MainWindow. The data folder is GALVATO_DATA_DIR or "Galvato
 * IPTV" under local application data.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using Galvato.Core;
using Velopack;

namespace Galvato.App;

public partial class App : Application
{
    [STAThread]
    private static void Main()
    {
        // Velopack's Run must come before other startup work; pending updates are not applied
        // automatically.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(_ =>
                BackgroundRecorderClient.DisableAsync(Environment.GetEnvironmentVariable("GALVATO_DATA_DIR")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV"))
                    .GetAwaiter().GetResult())
            .Run();

        var args = Environment.GetCommandLineArgs();
        if (args.Contains("--background-recorder"))
        {
            var index = Array.IndexOf(args, "--recorder-data");
            // Exit code 2 when the folder argument is missing or not an absolute path.
            if (index < 0 || index + 1 >= args.Length || !Path.IsPathFullyQualified(args[index + 1]))
            {
                Environment.ExitCode = 2;
                return;
            }
            var recorderData = args[index + 1];
            try
            {
                // Blocks until the worker returns; nothing cancels it.
                new BackgroundRecordingWorker(recorderData).RunAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
                try
                {
                    // On failure, a status entry tells the UI that saved data are kept; errors
                    // while writing it are swallowed so exit code 1 is still set.
                    new PrivateJsonStore<BackgroundRecorderStatus>(Path.Combine(recorderData, "recorder-status.dat"), false, null, false)
                        .SaveAsync(new BackgroundRecorderStatus(
                            "Hintergrundrecorder konnte den Aufnahmeplan nicht verarbeiten. Gespeicherte Daten bleiben erhalten.",
                            null, Environment.ProcessId, DateTimeOffset.UtcNow), CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch
                {
                }
                Environment.ExitCode = 1;
            }
            return;
        }

        BackgroundRecorderClient.Resume(Environment.GetEnvironmentVariable("GALVATO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV"));
        BackgroundRecordingRuntime.Enabled = true;
        var app = new App();
        app.InitializeComponent();
        // base.OnStartup raises Startup, so culture and localizer are set before the window
        // exists.
        app.Startup += (_, _) => new MainWindow().Show();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Default culture for every thread created later.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        UiLocalizer.Initialize(Environment.GetEnvironmentVariable("GALVATO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV"));
        base.OnStartup(e);
    }
}
