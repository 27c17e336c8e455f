/*
 * Immutable records hold each view's state: page or query, filters, ordering and an offset.
 */
using System.Text.Json;

namespace Galvato.Core;

/// <summary>
/// Years is an array, so record equality compares its reference, not its contents.
/// </summary>
public sealed record MediaViewState(string Page, OnDemandKind? Kind, string Query, string Country, string Genre, int[] Years, bool Recent, int RatingOrder, string PersonalOrder, double Offset);

public sealed record ListViewState(string Query, string Filter, string Type, string Sort, double Offset);

public sealed record SettingsViewState(string Page, double Offset);
