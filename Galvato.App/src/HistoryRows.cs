/*
 * Immutable row records for a watch-history list: day rows supply a label and arrow rotation, and
 * channel rows derive visible names and country codes from the entry's channel group.
 */
using System.Windows;
using Galvato.Core;

namespace Galvato.App;

public sealed record HistoryDayRow(WatchHistoryDay Day, bool IsExpanded)
{
    public string Label => Day.RangeLabel;
    public double ArrowAngle => IsExpanded ? 0 : -90;
    public bool HasSeparator { get; init; }
}

public sealed record HistoryChannelRow(
    WatchHistoryEntry Entry,
    string DisplayName,
    string CountryCode,
    string Details)
{
    public MainWindow? Host { get; init; }
    /// <summary>
    /// Leading pipe and space characters are stripped only for display, so DisplayName keeps its
    /// original form.
    /// </summary>
    public string VisibleDisplayName => DisplayName.TrimStart('|', ' ');
    public string GroupDisplayName => ChannelCountries.Display(Entry.Channel.Group).Display;
    public string VisibleGroupDisplayName => GroupDisplayName.TrimStart('|', ' ');
    public string GroupCountryCode => ChannelCountries.Display(Entry.Channel.Group).Code;
}
