/*
 * Deduplicates short strings through a fixed table of 32,768 slots indexed by ordinal hash. Each
 * slot keeps only the last string seen, so memory stays bounded and colliding strings evict each
 * other.
 */
namespace Galvato.Core;

/// <summary>Interns tiny repeated source strings while bounding distinct content.</summary>
public static class StringPool
{
    public const int MaximumLength = 256;
    private const int Size = 32_768;
    private static readonly string?[] Slots = new string[Size];

    public static string Get(ReadOnlySpan<char> value)
    {
        if (value.IsEmpty) return "";
        if (value.Length > MaximumLength) return value.ToString();
        // Size is a power of two, so the mask selects a slot; volatile access shares the table
        // without locks, and a lost race only loses an entry.
        ref var slot = ref Slots[string.GetHashCode(value, StringComparison.Ordinal) & (Size - 1)];
        var old = Volatile.Read(ref slot);
        if (old is not null && value.SequenceEqual(old.AsSpan())) return old;
        var result = value.ToString();
        Volatile.Write(ref slot, result);
        return result;
    }

    public static string Get(string value)
    {
        if (value.Length is 0 or > MaximumLength) return value;
        ref var slot = ref Slots[string.GetHashCode(value.AsSpan(), StringComparison.Ordinal) & (Size - 1)];
        var old = Volatile.Read(ref slot);
        if (old is not null && string.Equals(old, value, StringComparison.Ordinal)) return old;
        // On a miss the caller's instance is cached, whereas the span overload must allocate.
        Volatile.Write(ref slot, value);
        return value;
    }

    public static string? GetOptional(string? value) => value is null ? null : Get(value);
}
