/*
 * Warms up the window's panes after startup without blocking it: a one-shot 90 ms timer starts a
 * chain in which each ApplicationIdle dispatcher callback runs one step and queues the next, so
 * input and rendering are handled between steps.
 */
using Galvato.Core;
using System.Windows;

namespace Galvato.App;

public partial class MainWindow
{
    private void SchedulePostStartup()
    {
        var steps = new Action[]
        {
            () => {
                // ??= adds the settings view only when no pane exists yet, so an earlier one is
                // not added twice.
                settingsPane ??= AddPane(new SettingsView(), "SettingsPane");
            },
            () => _ = SettingsPane,
            () => _ = RecordingPane,
            () => _ = DownloadPane
        };
        var next = 0;
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(90)
        };
        timer.Tick += (_, _) =>
        {
            // Stopping on the first tick makes the timer fire once; RunStep reschedules itself
            // from then on.
            timer.Stop();
            _ = Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(RunStep));
        };
        void RunStep()
        {
            // Ends the chain once the window is closing or after all four steps have run.
            if (closing || next >= steps.Length) return;
            steps[next++]();
            _ = Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(RunStep));
        }
        timer.Start();
        // Loaded priority ranks above ApplicationIdle, so the popup warmup is not queued behind
        // idle-time pane steps.
        _ = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => PopupRenderingWarmup.Start()));
    }
}
