namespace Galvato.Core
{
    /// <summary>
    /// Theme colour overrides (hex strings, e.g. "#aabbcc"), kept separately
    /// for dark and light mode.
    /// </summary>
    public sealed record AppearancePreferences(
        Dictionary<string, string>? Dark = null,
        Dictionary<string, string>? Light = null)
    {
        /// <summary>The override map for the given mode (never null).</summary>
        public IReadOnlyDictionary<string, string> Colors(bool light) =>
            (light ? Light : Dark) ?? new Dictionary<string, string>();

        /// <summary>
        /// Sets or clears a single override for one mode (<paramref name="color"/>
        /// null removes it).  A fresh record per call.
        /// </summary>
        public AppearancePreferences WithColor(bool light, string key, string? color)
        {
            Dictionary<string, string> copy = new(Colors(light));
            if (color is null) copy.Remove(key); else copy[key] = color;
            return light ? this with { Light = copy } : this with { Dark = copy };
        }
    }
}
