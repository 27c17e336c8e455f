/*
 * Maps channel and group names to two-letter country codes or region keys such as EU, and builds
 * display text with the leading code stripped. Lookup tables come from .NET culture regions plus
 * fixed aliases, and user aliases from SetAliases are checked before them. GroupCode caches
 * results per group name, and SetAliases empties that cache because cached results depend on the
 * aliases.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Galvato.Core;

public static partial class ChannelCountries
{
	/// <summary>
	/// Must stay declared before Codes: static initializers run in textual order, and CreateCodes
	/// fills this table.
	/// </summary>
	private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase);
	private static readonly Dictionary<string, string> Codes = CreateCodes();
	private static readonly Dictionary<string, string> Regions = new(StringComparer.OrdinalIgnoreCase)
	{
		["AFR"] = "Africa", ["CRB"] = "Caribbean", ["ASIA"] = "Asia", ["EU"] = "Europe", ["EXYU"] = "Balkan",
		["KU"] = "Kurdistan", ["LAT"] = "Latin America", ["WORLD"] = "International", ["BEE"] = "BEE · Provider groups",
		["ARAB"] = "Arab region", ["NORTHAM"] = "North America"
	};
	/// <summary>
	/// Code holds the alias text and Name the two-letter code; only aliases longer than three
	/// characters are kept, longest first.
	/// </summary>
	private static readonly (string Code, string Name)[] CountryNames = [.. Codes.Where(x => x.Key.Length > 3).OrderByDescending(x => x.Key.Length).Select(x => (x.Key, x.Value))];
	private static readonly ConcurrentDictionary<string, string> GroupCodes = new(StringComparer.Ordinal);
	private static IReadOnlyDictionary<string, string> aliases = new Dictionary<string, string>();
	private static int groupCodeEntries;
	private static readonly char[] StationSeparators = [' ', '|', ':', '-', ']'];
	private static readonly char[] ContinuousSeparators = [' ', '|', ':', '-'];

	private static Dictionary<string, string> CreateCodes()
	{
		Dictionary<string, string> codes = new(StringComparer.OrdinalIgnoreCase);
		foreach (var region in new[] { CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => new RegionInfo(c.Name)), new[] { "AQ", "BV", "GS", "HM", "TF" }.Select(code => new RegionInfo(code)) }.SelectMany(items => items))
		{
			var code = region.TwoLetterISORegionName;
			if (code.Length != 2 || !code.All(char.IsLetter)) continue;
			Names.TryAdd(code, region.EnglishName);
			// TryAdd keeps the first culture that claims an alias; the fixed aliases below use the
			// indexer and overwrite.
			foreach (var alias in new[] { code, region.ThreeLetterISORegionName, region.EnglishName, region.NativeName, region.DisplayName }) codes.TryAdd(alias, code);
		}
		codes["UK"] = "GB";
		codes["GER"] = "DE";
		codes["DEUTSCH"] = "DE";
		codes["TUR"] = "TR";
		foreach (var (alias, code) in new[] { ("BAN", "BD"), ("KA", "KZ"), ("KO", "XK"), ("SU", "SR"), ("TAI", "TW"), ("VT", "VN"), ("UAE", "AE"), ("KSA", "SA"),
			("PALASTINA", "PS"), ("SAUDIA ARABIA", "SA"), ("ETHOPIA", "ET"), ("SOMALI", "SO"), ("KAZACHSTAN", "KZ"), ("R. DOMINICANA", "DO") })
			codes[alias] = code;
		Names["XK"] = "Kosovo";
		Names["US"] = "United States";
		Names["GB"] = "United Kingdom";
		return codes;
	}

	public static bool IsRegion(string code) => Regions.ContainsKey(code);

	public static string Name(string code) => Regions.GetValueOrDefault(code) ?? Names.GetValueOrDefault(code, "Ohne Länderkennung");

	public static string GetCode(Channel channel)
	{
		var group = GroupCode(channel.Group);
		var name = ReadCode(channel.Name);
		// The group code wins unless it is a region and the name gives a two-letter code other
		// than AR or NA, e.g. group 'EU| Sports' with name 'FR | Canal' gives FR; without a group
		// code the name's code, else the empty string.
		return group.Length > 0 && !(IsRegion(group) && name is { Length: 2 } && name is not ("AR" or "NA")) ? group : name ?? group;
	}

	public static string CommonCode(IEnumerable<Channel> channels)
	{
		string? common = null;
		foreach (var channel in channels)
		{
			var code = GetCode(channel);
			// A code that is not two letters, is a region, or differs from the previous one gives
			// ''; DE, DE gives DE but DE, AT gives '', as does no channel.
			if (code.Length != 2 || IsRegion(code) || (common is not null && common != code)) return "";
			common = code;
		}
		return common ?? "";
	}

	public static int AliasVersion { get; private set; }

	public static Dictionary<string, string> ParseAliases(string text)
	{
		Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
		// Each non-empty line must be KEY=VALUE with a 1 to 24 letter key and a value TryCode
		// resolves against the aliases already set; one bad line throws, and a repeated key keeps
		// its last value.
		foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
			if (parts.Length != 2 || parts[0].Length is < 1 or > 24 || !parts[0].All(char.IsLetter) || !TryCode(parts[1], out var code))
				throw new InvalidDataException("Länderkennung im Format DACH=DE eingeben, eine Zuordnung je Zeile.");
			values[parts[0]] = code;
		}
		return values;
	}

	public static void SetAliases(IReadOnlyDictionary<string, string>? values)
	{
		aliases = values is null ? new Dictionary<string, string>() : new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
		GroupCodes.Clear();
		Interlocked.Exchange(ref groupCodeEntries, 0);
		AliasVersion++;
	}

	/// <summary>
	/// Order: user alias, then region key upper-cased, then built-in codes; the assignment only
	/// sets code and is never null.
	/// </summary>
	private static bool TryCode(string prefix, out string code) =>
		aliases.TryGetValue(prefix, out code!) || Regions.ContainsKey(prefix) && (code = prefix.ToUpperInvariant()) is not null || Codes.TryGetValue(prefix, out code!);

	private static string GroupCode(string name)
	{
		if (GroupCodes.TryGetValue(name, out var code)) return code;
		var value = ReadGroupCode(name) ?? "";
		// Counts inserts; beyond 4096 the whole cache and counter are reset rather than single
		// entries evicted.
		if (Interlocked.Increment(ref groupCodeEntries) > 4096)
		{
			GroupCodes.Clear();
			Interlocked.Exchange(ref groupCodeEntries, 0);
		}
		GroupCodes.TryAdd(name, value);
		return value;
	}

	private static string? ReadGroupCode(string name)
	{
		var text = name.Trim();
		// With no prefix, or a prefix the user aliased, the whole name is resolved as a channel
		// name would be.
		if (!TryReadPrefix(text, out var letters, out var length) || aliases.ContainsKey(StringPool.Get(text[letters]))) return ReadCode(name);
		var prefix = text[letters].ToUpperInvariant();
		if (ReadCode(name) is not { } pairCode) return null;
		var station = text[length..].TrimStart(StationSeparators);
		// For a region or ambiguous prefix, a country name opening the station text and ending at
		// a non-letter decides, e.g. 'EU | Germany Sports' gives DE.
		if (IsRegion(pairCode) || prefix is "AR" or "CG" or "LA" or "SL" or "NA")
		{
			foreach (var country in CountryNames)
				if (station.StartsWith(country.Code, StringComparison.OrdinalIgnoreCase) && (station.Length == country.Code.Length || !char.IsLetter(station[country.Code.Length]))) return country.Name;
		}
		// Some AR and NA station names map to the ARAB or NORTHAM regions instead.
		return prefix switch
		{
			"AR" when station.StartsWith("BEIN", StringComparison.OrdinalIgnoreCase) || station.StartsWith("SHAHID", StringComparison.OrdinalIgnoreCase)
				|| station.StartsWith("MBC", StringComparison.OrdinalIgnoreCase) || station.StartsWith("OSN", StringComparison.OrdinalIgnoreCase) => "ARAB",
			"NA" when station.StartsWith("HOCKEY", StringComparison.OrdinalIgnoreCase) || station.StartsWith("PPV", StringComparison.OrdinalIgnoreCase) => "NORTHAM",
			_ => pairCode
		};
	}

	/// <summary>Formatiert den Sendernamen und entfernt irreführende Ländercodes aus Sendernamen.</summary>
	public static (string Code, string Display) Display(string name, string? group = null)
	{
		var (code, text) = RawDisplay(name, group);
		return (code, ReadableTags.Apply(text));
	}

	private static (string Code, string Display) RawDisplay(string name, string? group)
	{
		var text = name.Trim();
		// A leading 24/7 becomes '24/7 | rest' with no code, e.g. '24 / 7 - Movies' gives '24/7 |
		// Movies'.
		var continuous = ContinuousPrefix().Match(text);
		if (continuous.Success)
		{
			var rest = text[continuous.Length..].TrimStart(ContinuousSeparators);
			return ("", rest.Length == 0 ? "24/7" : "24/7 | " + rest);
		}
		var prefix = TryReadPrefix(text, out var letters, out _) ? StringPool.Get(text[letters]) : "";
		if (!TryReadPrefix(text, out letters, out var end) || !TryCode(prefix, out var code))
		{
			return ("", group is not null && GroupCode(group) == "DE" && ChannelBundles.IsRtlUhd(name) ? "RTL UHD (Events)" : name);
		}
		var groupCode = GroupCode(group ?? name);
		// The group's code replaces the prefix code when no group is given (the name stands in),
		// the prefix is a region, or it is an ambiguous two-letter prefix.
		if (groupCode.Length > 0 && (group is null || IsRegion(code) || prefix.Length == 2 && prefix.ToUpperInvariant() is "AR" or "CG" or "LA" or "SL" or "NA"))
			code = groupCode;
		// Region prefixes stay in the text, country prefixes do not: 'DE: Das Erste' in group 'DE|
		// Main' gives (DE, '| Das Erste').
		var region = IsRegion(code) ? prefix.ToUpperInvariant() + " " : "";
		var station = text[end..].TrimStart(StationSeparators);
		if (group is not null && code == "DE" && ChannelBundles.IsRtlUhd(station)) station = "RTL UHD (Events)";
		return (code, region + "| " + station);
	}

	/// <summary>Anzeigename für Gruppen; bei Gruppen mit Länderkennung wird ein Qualitätspräfix (4K | HD) ohne Trennzeichen angezeigt.</summary>
	public static string GroupDisplayName(string name, string countryCode)
	{
		var (code, text) = Display(name);
		// The bar is added only when a country code is given and the name carried none; text '4K |
		// Sports' becomes '| 4K Sports'.
		if (countryCode.Length == 0 || code.Length > 0) return text;
		return "| " + QualityGroupPrefix().Replace(text.Trim(), "$1 ");
	}
	[GeneratedRegex(@"^(8K|4K|UHD|FHD|HD|SD)\s*\|\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex QualityGroupPrefix();
	private static string? ReadCode(string name)
	{
		var text = name.Trim();
		if (TryCode(text, out var code)) return code;
		return TryReadPrefix(text, out var letters, out _) && TryCode(StringPool.Get(text[letters]), out code) ? code : null;
	}
	// "DE |", "US-", "[de]"
	public static bool TryReadPrefix(ReadOnlySpan<char> text, out Range letters, out int length)
	{
		letters = default;
		length = 0;
		// An opening bracket is skipped, so '[de]' gives letters 1..3 and length 4; 'DE' alone
		// fails for lack of a separator.
		var start = text.Length > 0 && text[0] == '[' ? 1 : 0;
		var end = start;
		while (end < text.Length && char.IsLetter(text[end])) end++;
		if (end - start is < 2 or > 24) return false;
		var separator = end;
		while (separator < text.Length && char.IsWhiteSpace(text[separator])) separator++;
		// A word like 'Das Erste' also passes here, leaving it to TryCode to reject.
		if (separator < text.Length && text[separator] is '-' or '/' or ':' or ']' or '|')
		{
			length = separator + 1;
		}
		else if (separator > end)
		{
			length = separator;
		}
		else return false;
		letters = new Range(start, end);
		return true;
	}

	[GeneratedRegex(@"^24\s*/\s*7(?=$|[\s|:\-])", RegexOptions.CultureInvariant)]
	private static partial Regex ContinuousPrefix();
}
