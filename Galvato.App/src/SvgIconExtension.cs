namespace Galvato.App;

/// <summary>
/// Development reload of the SVG icon folder. The app's icons are drawn in code (MenuIcons,
/// VideoIcon) and no SVG icon is loaded from files, so there is nothing to reload.
/// </summary>
internal static class SvgIconExtension
{
    public static void ReloadDirectory(string directory, Action<string> log) { }
}
