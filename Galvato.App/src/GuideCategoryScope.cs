using System.Collections.Generic;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Restricts the Guide grid to the explicit member channels of one durable playlist/profile bundle.
/// Matching is by playable URL only, so country names or similarly named groups cannot leak across
/// source boundaries.
/// </summary>
public sealed record GuideCategoryScope(string PlaylistId, string Name, IReadOnlySet<string> Urls);
