using Galvato.Core;

namespace Galvato.App;

/// <summary>Provides XAML access to runtime translations without external dependencies.</summary>
public static class UiText
{
    /// <summary>
    /// Non-string values such as elements or numbers pass through untranslated.
    /// </summary>
    public static object O(object value) => value is string text ? Loc.T(text) : value;
}
