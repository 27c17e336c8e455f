namespace Galvato.App;

using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Galvato.Core;

public partial class LiveToolsWindow : Window
{
    readonly MainWindow host;

    bool busy;

    public LiveToolsWindow(MainWindow owner)
    {
        host = owner;
        InitializeComponent();
        SourceInitialized += (_, _) => NativeTheme.Apply(this, !host.IsLightTheme);
        host.ProgrammesChanged += Refresh;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateControls();
        timer.Start();
        // Detaching on close keeps the host from holding this window through its event, and stops
        // the one-second timer.
        Closed += (_, _) =>
        {
            timer.Stop();
            host.ProgrammesChanged -= Refresh;
        };
        Refresh();
    }

    void Refresh()
    {
        // The selection is remembered by Id and looked up again, because the rebuilt list may hold
        // different instances for the same programme.
        var selected = (Plans.SelectedItem as ScheduledProgramme)?.Id;
        Plans.ItemsSource = host.ProgrammePlans;
        Plans.SelectedItem = host.ProgrammePlans.FirstOrDefault(p => p.Id == selected);
        EmptyPlans.Visibility = Plans.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateControls();
    }

    void UpdateControls()
    {
        BufferStatus.Text = Loc.T(host.TimeShiftStatus);
        TimeshiftButton.Content = UiText.O(host.TimeShiftActive ? "Zurück zu Live" : "Timeshift starten");
        TimeshiftButton.IsEnabled = !busy && host.CanCaptureLive;
        RecordButton.IsEnabled = !busy && (host.CanRecordPlayback || host.ManualRecording is not null) && host.ManualRecording?.State is not ProgrammeState.Completed;
        RecordButton.Content = UiText.O(host.ManualRecording is null ? "Live-TV aufnehmen" : "Aufnahme stoppen");
        PlayRecording.IsEnabled = !busy && Plans.SelectedItem is ScheduledProgramme { FilePath: not null } item
            && item.State is not (ProgrammeState.Active or ProgrammeState.Completed);
        CancelPlan.Content = UiText.O(Plans.SelectedItem is ScheduledProgramme { Manual: true, State: ProgrammeState.Active } ? "Aufnahme stoppen" : "Plan / Aufnahme abbrechen");
        CancelPlan.IsEnabled = !busy && Plans.SelectedItem is
            ScheduledProgramme { State: ProgrammeState.Scheduled or ProgrammeState.Active };
    }

    /// <summary>
    /// Disables every action while one runs, so a second click cannot start an overlapping host
    /// operation; finally always clears the flag and reloads the list.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        busy = true;
        UpdateControls();
        try { await action(); Status.Text = Loc.T(host.OperationStatus); }
        catch (Exception error) { Status.Text = Loc.T(error is InvalidDataException ? error.Message : "Die Aktion konnte nicht ausgeführt werden."); }
        finally { busy = false; Refresh(); }
    }

    async void Record_Click(object sender, RoutedEventArgs e) => await Run(() => host.ToggleRecordingAsync());

    async void Timeshift_Click(object sender, RoutedEventArgs e) => await Run(() => host.TimeShiftActive ? host.ReturnToLiveAsync() : host.StartTimeShiftAsync());

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (Plans.SelectedItem is ScheduledProgramme item)
            await Run(() => host.PlayRecordingAsync(item));
    }

    async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Plans.SelectedItem is ScheduledProgramme item)
            await Run(() => host.CancelProgrammeAsync(item.Id));
    }

    void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still running, before the buttons
        // exist, so the update waits until PlayRecording is set.
        if (PlayRecording is not null)
            UpdateControls();
    }
}
