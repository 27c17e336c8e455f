/*
 * A channel whose trimmed name begins and ends with ### counts as a separator rather than a
 * stream.
 */
namespace Galvato.Core;

public static class PlaylistSeparators
{
    public static bool IsSeparator(Channel channel)
    {
        var name = channel.Name.AsSpan().Trim();
        return name.StartsWith("###", StringComparison.Ordinal) && name.EndsWith("###", StringComparison.Ordinal);
    }
}
