/*
 * Applies development-only setup to a window, changing nothing unless GALVATO_DEVELOPMENT is "1".
 * It can poll for an attach file that triggers loading a hot-reload startup hook. It can also
 * restore a window placement given as five integers, and write the process id to a file once the
 * window has loaded. Each feature is driven by its own environment variable and skipped when that
 * variable is missing or malformed.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Galvato.App;
/// <summary>
/// Runs only when GALVATO_DEVELOPMENT is exactly "1"; every other value leaves the window untouched.
/// </summary>
internal static class DevelopmentSession
{
  internal static void Prepare(Window window)
  {
    if (Environment.GetEnvironmentVariable("GALVATO_DEVELOPMENT") != "1") return;
    ConnectHotReload(window);
    string[]? values = Environment.GetEnvironmentVariable("GALVATO_DEVELOPMENT_PLACEMENT")?.Split(',');
    // Expected form is show command, left, top, right, bottom, e.g. "1,100,50,900,650".
    if (values is { Length: 5 } && values.All(value => int.TryParse(value, out _)))
    {
      int[] numbers = values.Select(int.Parse).ToArray();
      // Applied only for positive width and height, and on SourceInitialized because the window
      // handle exists from then on.
      if (numbers[3] > numbers[1] && numbers[4] > numbers[2]) window.SourceInitialized += (_, _) =>
      {
        // Length must hold the struct size; Flags, Min and Max stay zero.
        var placement = new Placement
        {
          Length = Marshal.SizeOf<Placement>(),
          Show = numbers[0],
          Normal = new Rect { Left = numbers[1], Top = numbers[2], Right = numbers[3], Bottom = numbers[4] }
        };
        SetWindowPlacement(new WindowInteropHelper(window).Handle, ref placement);
      };
    }
    string? notification = Environment.GetEnvironmentVariable("GALVATO_DEVELOPMENT_PID_FILE");
    if (notification is { Length: > 0 }) window.Loaded += (_, _) =>
      File.WriteAllText(notification, Environment.ProcessId.ToString());
  }

  private static void ConnectHotReload(Window window)
  {
    string? connection = Environment.GetEnvironmentVariable("GALVATO_DEVELOPMENT_ATTACH_FILE");
    string? hook = Environment.GetEnvironmentVariable("GALVATO_DEVELOPMENT_HOTRELOAD_HOOK");
    if (string.IsNullOrEmpty(connection) || string.IsNullOrEmpty(hook)) return;
    // Polls every 100 ms; it stops at the first sight of the file, so the hook is loaded at most
    // once, and also stops when the window closes.
    var attachment = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    window.Closed += (_, _) => attachment.Stop();
    attachment.Tick += (_, _) =>
    {
      if (!File.Exists(connection)) return;
      attachment.Stop();
      // File reading and hook loading run on a thread-pool thread, not on the dispatcher.
      Task.Run(() =>
      {
        try
        {
          string name = File.ReadAllText(connection);
          if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Hot-Reload-Verbindung fehlt.");
          // Set before the hook type is loaded and its Initialize is invoked.
          Environment.SetEnvironmentVariable("DOTNET_WATCH_HOTRELOAD_NAMEDPIPE_NAME", name);
          Type type = AssemblyLoadContext.Default.LoadFromAssemblyPath(hook).GetType("StartupHook", true)!;
          type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, null);
          // The attach file is deleted only on success; a failure is written next to it with an
          // ".error" suffix instead.
          File.Delete(connection);
        }
        catch (Exception error)
        {
          System.Diagnostics.Trace.WriteLine(error);
          try { File.WriteAllText(connection + ".error", error.ToString()); }
          catch (IOException) { }
        }
      });
    };
    attachment.Start();
  }
  /// <summary>
  /// Sequential layouts match the Win32 POINT, WINDOWPLACEMENT and RECT structures field for field.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
  [StructLayout(LayoutKind.Sequential)]
  private struct Placement
  {
    public int Length, Flags, Show;
    public Point Min, Max;
    public Rect Normal;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct Rect { public int Left, Top, Right, Bottom; }
  [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint window, ref Placement placement);
}
