/*
 * Flattens channels into one list of category headers, each followed by its channels when open;
 * pinned categories sort first, and pinned channels lead their category.
 */
using System.Runtime.CompilerServices;

namespace Galvato.Core;

public static class ChannelCategories
{
	/// <summary>
	/// Keeps the first of each non-null name, in order; null input gives an empty array.
	/// </summary>
	public static string[] NormalizePins(IEnumerable<string> names) => (names ?? []).Where(name => name is not null).Distinct(StringComparer.Ordinal).ToArray();

	public static object[] Build(Channel[] channels, bool expanded, IReadOnlySet<string> exceptions, CancellationToken token, Func<Channel, string>? groupName = null, IReadOnlyList<string>? pinnedCategories = null, IReadOnlyList<CategoryChannelPin>? pinnedChannels = null)
	{
		List<object> items = [];
		// Duplicate names would make ToDictionary throw; unpinned groups get int.MaxValue and sort
		// after every pinned one.
		var pins = NormalizePins(pinnedCategories).Select((name, index) => (name, index)).ToDictionary(p => p.name, p => p.index, StringComparer.Ordinal);
		var channelPins = (pinnedChannels ?? []).GroupBy(pin => pin.Category).ToDictionary(group => group.Key, group => group.SelectMany(pin => pin.Urls).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
		foreach (var category in channels.GroupBy(groupName ?? (c => c.Group)).OrderBy(g => pins.GetValueOrDefault(g.Key, int.MaxValue)).ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
		{
			token.ThrowIfCancellationRequested();
			// Exceptions invert the expanded default for their categories.
			var show = expanded != exceptions.Contains(category.Key);
			items.Add(new ChannelCategory(category.Key, category.Count(), show, pins.ContainsKey(category.Key), ChannelCountries.CommonCode(category)));
			if (!show) continue;
			// OrderBy is stable, so pinned and other channels each keep their order.
			items.AddRange(channelPins.TryGetValue(category.Key, out var pinned) && pinned.Count > 0
				? category.OrderBy(channel => ChannelBundles.Expand(channel).Any(variant => pinned.Contains(variant.Url)) ? 0 : 1)
				: category);
		}
		return [.. items];
	}
}
