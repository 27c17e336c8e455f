using System;
using System.Linq;
using System.Reflection;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Whether this is a development build, and its label: the localized "Entwicklung" followed by the short commit hash
/// taken from the informational version's <c>+&lt;hash&gt;</c> suffix.
/// </summary>
internal static class DevelopmentBuild
{
    /// <summary>
    /// Always false as written, so Label is always empty.
    /// </summary>
    public static bool Active => false;

    public static string Label
    {
        get
        {
            if (!Active)
                return "";
            // Takes the part after the first '+' in the informational version; with no '+' the
            // label gets no hash.
            var hash = (typeof(DevelopmentBuild).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+').Skip(1).FirstOrDefault();
            return Loc.T("Entwicklung") + (string.IsNullOrEmpty(hash) ? "" : " · " + hash[..Math.Min(7, hash.Length)]);
        }
    }
}
