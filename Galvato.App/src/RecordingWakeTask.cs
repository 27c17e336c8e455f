/*
 * Creates, replaces or removes a Windows Task Scheduler task through the "Schedule.Service" COM
 * object, one task per recorder data directory. The task wakes the machine and starts the
 * executable as a background recorder for that directory, at logon and optionally at a given time.
 * COM objects are released in nested finally blocks, inner objects first, so failures still free
 * them.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Galvato.App;

/// <summary>
/// Name and Update both derive the task name from the directory, so Update can find a task it
/// registered earlier.
/// </summary>
public static class RecordingWakeTask {
    /// <summary>
    /// Hashing the normalized full path gives each data directory its own stable task name, so two
    /// recorder directories never overwrite each other's task. Trailing separators are stripped and
    /// letters upper-cased first so "C:\TV\" and "c:\tv" map to the same name.
    /// </summary>
    public static string Name(string directory) => "Simple TV Recorder " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Substring(0, 16);

    /// <summary>
    /// When pending is false, only deletion happens and executable and wakeAt are ignored;
    /// otherwise the definition is rebuilt from scratch and replaces any existing task.
    /// </summary>
    public static void Update(string directory, string executable, DateTimeOffset? wakeAt, bool pending) {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        try {
            service.Connect();
            dynamic root = service.GetFolder("");
            try {
                // HRESULT 0x80070002 is the Win32 file-not-found code, which is raised when the
                // task does not exist, so deleting a missing task counts as success.
                if (!pending) { try { root.DeleteTask(Name(directory), 0); } catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002)) { } return; }
                dynamic definition = service.NewTask(0);
                try {
                    definition.RegistrationInfo.Description = "Geplante Simple-TV-Aufnahmen im Hintergrund. Windows-Benutzer muss angemeldet bleiben; Sperren ist möglich.";
                    definition.Principal.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    // Logon type 3 is the interactive token, so the task runs only while the user
                    // is logged on, as the description states.
                    definition.Principal.LogonType = 3;
                    definition.Principal.RunLevel = 0;
                    definition.Settings.Enabled = true;
                    definition.Settings.WakeToRun = true;
                    definition.Settings.StartWhenAvailable = true;
                    definition.Settings.DisallowStartIfOnBatteries = false;
                    definition.Settings.StopIfGoingOnBatteries = false;
                    definition.Settings.ExecutionTimeLimit = "PT0S";
                    definition.Settings.MultipleInstances = 2;
                    definition.Settings.RestartCount = 3;
                    definition.Settings.RestartInterval = "PT1M";
                    if (wakeAt != null) {
                        dynamic trigger = definition.Triggers.Create(1);
                        // A wake time already in the past becomes now plus two seconds, so the
                        // trigger still fires soon instead of being registered in the past.
                        var start = wakeAt.Value > DateTimeOffset.UtcNow ? wakeAt.Value : DateTimeOffset.UtcNow.AddSeconds(2);
                        trigger.StartBoundary = start.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                        trigger.Enabled = true;
                        // The time trigger repeats every minute from its start.
                        trigger.Repetition.Interval = "PT1M";
                        Marshal.FinalReleaseComObject(trigger);
                    }
                    dynamic logonTrigger = definition.Triggers.Create(9);
                    logonTrigger.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    logonTrigger.Enabled = true;
                    Marshal.FinalReleaseComObject(logonTrigger);
                    dynamic action = definition.Actions.Create(0);
                    action.Path = executable;
                    var dataPath = Path.GetFullPath(directory);
                    // Trailing backslashes are doubled so they do not escape the closing quote.
                    dataPath += new string('\\', dataPath.Length - dataPath.TrimEnd('\\').Length);
                    action.Arguments = "--background-recorder --recorder-data \"" + dataPath + "\"";
                    action.WorkingDirectory = Path.GetDirectoryName(executable)!;
                    Marshal.FinalReleaseComObject(action);
                    // Flag 6 combines create and update, so an existing task with this name is
                    // overwritten; logon type 3 matches the principal and needs no password.
                    dynamic registered = root.RegisterTaskDefinition(Name(directory), definition, 6, System.Security.Principal.WindowsIdentity.GetCurrent().Name, null, 3, null);
                    Marshal.FinalReleaseComObject(registered);
                } finally { Marshal.FinalReleaseComObject(definition); }
            } finally { Marshal.FinalReleaseComObject(root); }
        } finally { Marshal.FinalReleaseComObject(service); }
    }
}
