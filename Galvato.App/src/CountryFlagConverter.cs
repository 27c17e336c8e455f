using System;
using System.Globalization;
using System.Windows.Data;

namespace Galvato.App;

/// <summary>
/// Binds a <see cref="Galvato.Core.ChannelCountries" /> code to its flag <see cref="System.Windows.Media.ImageSource" /> from Assets/Flags (null
/// when absent or unrecognised).
/// </summary>
public sealed class CountryFlagConverter : IValueConverter
{
    /// <summary>
    /// Non-string values become null and get no flag.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => CountryFlags.Get(value as string);

    /// <summary>
    /// One-way binding only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
