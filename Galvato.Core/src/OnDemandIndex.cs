/*
 * Builds, once, lookup tables of on-demand titles keyed by country, by category and by
 * country-category pair, plus per-country category counts. Filter and Categories then answer from
 * these tables. Instances are only created through Build. A comma in the country string marks a
 * list of codes, which no single key covers, so those calls merge or scan instead of looking up.
 */
namespace Galvato.Core;

// Immutable catalog grouped by country and category for filtering.
public sealed class OnDemandIndex
{
	private readonly OnDemandTitle[] all;
	private readonly Dictionary<string, OnDemandTitle[]> countries;
	private readonly Dictionary<string, OnDemandTitle[]> categories;
	private readonly Dictionary<(string Country, string Category), OnDemandTitle[]> combined;
	private readonly Dictionary<string, OnDemandCategory[]> summaries;
	public string[] CountryCodes { get; }

	private OnDemandIndex(
		OnDemandTitle[] titles,
		Dictionary<string, OnDemandTitle[]> byCountry,
		Dictionary<string, OnDemandTitle[]> byCategory,
		Dictionary<(string Country, string Category), OnDemandTitle[]> byBoth,
		Dictionary<string, OnDemandCategory[]> counts)
	{
		all = titles; countries = byCountry; categories = byCategory; combined = byBoth; summaries = counts;
		// Codes are ordered by the value OnDemandCountries.Name returns for each one, not by the
		// code itself.
		CountryCodes = [.. countries.Keys.OrderBy(OnDemandCountries.Name)];
	}

	public static OnDemandIndex Build(OnDemandTitle[] titles, CancellationToken token)
	{
		var countryGroups = new Dictionary<string, List<OnDemandTitle>>();
		var categoryGroups = new Dictionary<string, List<OnDemandTitle>>();
		var combinedGroups = new Dictionary<(string, string), List<OnDemandTitle>>();
		foreach (var title in titles)
		{
			token.ThrowIfCancellationRequested();
			var country = title.CountryCode;
			AddToGroup(countryGroups, country, title);
			AddToGroup(categoryGroups, title.Category, title);
			AddToGroup(combinedGroups, (country, title.Category), title);
		}
		// Each country's summary comes from the pair groups whose country part matches. For
		// example, 3 titles split 2 in A and 1 in B give [(null,3),(A,2),(B,1)].
		var counts = countryGroups.ToDictionary(pair => pair.Key, pair =>
			SortedWithTotal([.. combinedGroups.Where(group => group.Key.Item1 == pair.Key)
				.Select(group => new OnDemandCategory(group.Key.Item2, group.Value.Count))], pair.Value.Count));
		// The "*" entry covers every country, and its total is the full title count.
		counts["*"] = SortedWithTotal([.. categoryGroups.Select(pair => new OnDemandCategory(pair.Key, pair.Value.Count))], titles.Length);
		return new OnDemandIndex(
			titles,
			countryGroups.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray()),
			categoryGroups.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray()),
			combinedGroups.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray()),
			counts);
	}

	public OnDemandCategory[] Categories(string? country)
	{
		if (country?.Contains(',') != true)
			return summaries.GetValueOrDefault(country ?? "*") ?? [new(null, 0)];
		// The null-named totals are dropped before grouping, so they are not merged as a category.
		// The total is then recomputed from the merged counts. For example, [(null,3),(A,2),(B,1)]
		// and [(null,2),(A,2)] merge to [(null,5),(A,4),(B,1)].
		var groups = CountrySelection.Codes(country).SelectMany(code => summaries.GetValueOrDefault(code) ?? [])
			.Where(item => item.Name is not null).GroupBy(item => item.Name!)
			.Select(group => new OnDemandCategory(group.Key, group.Sum(item => item.Count)))
			.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
		var everything = new OnDemandCategory(null, groups.Sum(item => item.Count));
		return [everything, .. groups];
	}

	public OnDemandTitle[] Filter(string query, string? country, string? category, CancellationToken token)
	{
		// Picks the narrowest prebuilt group. A missing key gives an empty array instead of null.
		var source = country is null
			? category is null ? all : categories.GetValueOrDefault(category) ?? []
			: category is null ? countries.GetValueOrDefault(country) ?? [] : combined.GetValueOrDefault((country, category)) ?? [];
		// A comma list is never a key, so the lookup above found nothing. Instead, all titles, or
		// one category's titles, are scanned for any selected code.
		if (country?.Contains(',') == true)
		{
			var selected = CountrySelection.Codes(country);
			var pool = category is null ? all : categories.GetValueOrDefault(category) ?? [];
			source = [.. pool.Where(title => selected.Contains(title.CountryCode))];
		}
		var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		// A query that is empty or only spaces applies no text filter.
		if (words.Length == 0) return source;
		var matches = new List<OnDemandTitle>();
		foreach (var title in source)
		{
			token.ThrowIfCancellationRequested();
			// Every word must occur somewhere, but different words may match different fields. For
			// example, "war 1917" matches a war-genre title whose name contains 1917.
			if (words.All(word => title.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase)
				|| title.Category.Contains(word, StringComparison.CurrentCultureIgnoreCase)
				|| (title.Genre?.Contains(word, StringComparison.CurrentCultureIgnoreCase) == true)))
				matches.Add(title);
		}
		return [.. matches];
	}

	internal static void AddToGroup<TKey>(Dictionary<TKey, List<OnDemandTitle>> groups, TKey key, OnDemandTitle title)
	{
		// The first title for a key creates that key's list.
		if (!groups.TryGetValue(key, out var items))
			groups[key] = items = [];
		items.Add(title);
	}

	internal static OnDemandCategory[] SortedWithTotal(IEnumerable<OnDemandCategory> groups, int count) =>
		[new(null, count), .. groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)];
}
