/*
 * Polls a XAML resource dictionary file every 350 ms and copies its values into a live
 * ResourceDictionary, then passes the Assets/Icons folder beside that file to
 * SvgIconExtension.ReloadDirectory. Start refreshes once at once and then starts the timer;
 * Dispose stops it. Reload skips unchanged text and parses with DTDs and external resolution
 * disabled. It applies the values only when they match the target's keys, count and value types,
 * and every double is finite and at least 10. Failures land in LastError and the optional log
 * file.
 */
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;

namespace Galvato.App;
public sealed class DevelopmentDesignReload : IDisposable
{
  public int Revision { get; private set; }
  public string? LastError { get; private set; }
  private readonly ResourceDictionary target;
  private readonly string source;
  private readonly string? log;
  /// <summary>
  /// The timer is created with the instance but ticks only after Start; each tick runs the same
  /// Refresh as the first call.
  /// </summary>
  private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
  private string? previous;

  public DevelopmentDesignReload(ResourceDictionary target, string source, string? log = null)
  {
    this.target = target;
    this.source = source;
    this.log = log;
    timer.Tick += (_, _) => Refresh();
  }

  public void Start()
  {
    Refresh();
    timer.Start();
  }

  private void Refresh()
  {
    Reload();
    SvgIconExtension.ReloadDirectory(Path.Combine(Path.GetDirectoryName(source)!, "Assets", "Icons"), WriteLog);
  }

  public bool Reload()
  {
    try
    {
      string xaml = File.ReadAllText(source);
      if (xaml == previous) return false;
      // Stored before parsing, so text that fails validation is not checked again until the file
      // changes.
      previous = xaml;
      using XmlReader xml = XmlReader.Create(new StringReader(xaml), new XmlReaderSettings
      {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null
      });
      // Equal counts plus the per-key Contains check mean no key can be added or dropped, e.g. a
      // target with 12 entries rejects a file with 11.
      if (XamlReader.Load(xml) is not ResourceDictionary updates ||
          updates.MergedDictionaries.Count != 0 || updates.Count != target.Count)
        throw new InvalidDataException("Designwerte sind unvollständig.");
      foreach (object key in updates.Keys)
        if (!target.Contains(key) || updates[key]?.GetType() != target[key]?.GetType())
          throw new InvalidDataException("Designwert hat einen unbekannten Namen oder Typ.");
        else if (updates[key] is double size && (!double.IsFinite(size) || size < 10))
          throw new InvalidDataException("Schriftgrößen müssen mindestens 10 px betragen.");
      // Values are written only after every key has passed, so a rejected file leaves the target
      // unchanged.
      foreach (object key in updates.Keys) target[key] = updates[key];
      LastError = null;
      Revision++;
      WriteLog("Designwerte ohne Neustart übernommen.");
      return true;
    }
    catch (Exception error) when (error is not OutOfMemoryException)
    {
      LastError = error.Message;
      WriteLog("Designänderung nicht übernommen: " + error.Message);
      return false;
    }
  }

  private void WriteLog(string message)
  {
    // Logging failures from I/O or access rights are swallowed so they never break a reload.
    if (log is not null) try
    {
      File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} PID {Environment.ProcessId} · {message}{Environment.NewLine}");
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }
  public void Dispose() => timer.Stop();
}
