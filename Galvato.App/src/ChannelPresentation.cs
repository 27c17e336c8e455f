using Galvato.Core;

namespace Galvato.App;

/// <summary>Teilt die außerhalb von `PlaylistInspector` gebauten kanalnahen Projektionen über Fenstergrenzen hinweg.</summary>
public static class ChannelPresentation
{
    public static event Action? Changed;
    /// <summary>Wird nur bei Quell-/Parser-Neuaufstellung aufgerufen, nicht bei jeder Zwischenauflösung des Anzeigebilds.</summary>
    public static event Action? SourcesChanged;
    public static EpgIndex? Epg { get; private set; }
    public static IReadOnlyDictionary<string, string>? Mappings { get; private set; }

    /// <summary>
    /// The EPG and mappings are both assigned before either event fires, so handlers always see a
    /// matching pair.
    /// </summary>
    public static void Set(EpgIndex? epg, IReadOnlyDictionary<string, string>? mappings = null)
    {
        Epg = epg;
        Mappings = mappings;
        SourcesChanged?.Invoke();
        Changed?.Invoke();
    }

    public static void Refresh() => Changed?.Invoke();
}
