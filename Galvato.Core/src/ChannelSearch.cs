/*
 * Filters channels for the search box: a given group must match exactly and a given favorites set
 * must contain the channel URL, then every space-separated query word must appear, ignoring case,
 * in the name, group, extra group text or a variant name.
 */
namespace Galvato.Core;

/// <summary>Shared filtering for the search box: channel name, playlist group, extra group metadata (EPG categories), alternate channel names and favorites.</summary>
public static class ChannelSearch
{
    public static Channel[] Filter(Channel[] channels, string query, string group, HashSet<string> favorites,
        CancellationToken token, Func<Channel, string> extraGroup = null, Func<Channel, string[], bool> extraMatch = null)
    {
        string[] words = query.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        List<Channel> list = [];

        for (int i = 0; i < channels.Length; i++)
        {
            // Cancellation is checked only at indexes 0, 256, 512 and so on, which keeps the check
            // cheap inside a long loop.
            if ((i & 255) == 0) token.ThrowIfCancellationRequested();

            Channel channel = channels[i];

            if (group is not null && channel.Group != group) continue;
            if (favorites is not null && !favorites.Contains(channel.Url)) continue;

            // An empty or blank query gives no words, so All returns true and each channel that
            // passed the group and favorites checks matches.
            bool match = words.All(word => channel.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                || channel.Group.Contains(word, StringComparison.OrdinalIgnoreCase)
                || (extraGroup?.Invoke(channel).Contains(word, StringComparison.OrdinalIgnoreCase) ?? false)
                || (channel.Variants?.Any(v => v.Name.Contains(word, StringComparison.OrdinalIgnoreCase)) ?? false));

            // extraMatch can admit a channel that the words missed, but never one the group or
            // favorites checks already skipped.
            if (match || (extraMatch?.Invoke(channel, words) ?? false)) list.Add(channel);
        }

        return [.. list];
    }
}
