/*
 * Immutable records hold the user's view preferences: the current page, plus an optional saved
 * state for each page, such as filters, expanded sections and scroll offset.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text.Json;

namespace Galvato.Core;

/// <summary>
/// Any page state left out stays null, so a value can carry only some pages.
/// </summary>
public sealed record ViewPreferences(
    bool Enabled = true,
    string Page = "live",
    LiveViewState? Live = null,
    GuideViewState? Guide = null,
    MediaViewState? Media = null,
    ListViewState? Downloads = null,
    ListViewState? Recordings = null,
    SettingsViewState? Settings = null);

/// <summary>
/// Record equality compares the two exception arrays by reference, not by content.
/// </summary>
public sealed record LiveViewState(
    string Tab,
    string Query,
    bool AllExpanded,
    bool FavoritesExpanded,
    string[] AllExceptions,
    string[] FavoriteExceptions,
    double Offset,
    string SelectedUrl);

/// <summary>
/// ExpandedGroups is an array too, so equality compares it by reference.
/// </summary>
public sealed record GuideViewState(
    string PlaylistId,
    DateOnly Day,
    double Minutes,
    int Duration,
    string Query,
    bool AllDays,
    bool Favorites,
    string[] ExpandedGroups,
    string Category,
    string Country,
    double Offset);
