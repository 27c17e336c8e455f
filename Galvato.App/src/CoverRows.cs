using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// A virtual <see cref="IList"/> of <see cref="CoverRow"/> strips, each up to <see cref="Columns"/> titles wide, built lazily
/// and cached per index so a virtualizing items control realises only the strips it asks for. Read-only: every write throws.
/// </summary>
public sealed class CoverRows : IList
{
    private OnDemandTitle[] items;
    private int perRow;
    private Button? moreButton;
    private readonly Dictionary<int, CoverRow> realized;
    private readonly Dictionary<CoverRow, int> indexes;

    public CoverRows(OnDemandTitle[] titles, int columns, Button? more = null)
    {
        items = titles;
        perRow = columns;
        moreButton = more;
        realized = new Dictionary<int, CoverRow>();
        indexes = new Dictionary<CoverRow, int>(ReferenceEqualityComparer.Instance);
    }

    /// <summary>Cells per strip.</summary>
    public int Columns => perRow;

    /// <summary>The titles behind this list.</summary>
    public OnDemandTitle[] Titles => items;

    /// <summary>
    /// Swaps in a fresh result in place when it has the same count and the same kind and id in every slot, handing each
    /// realised strip whose titles changed its new slice; returns false otherwise.
    /// </summary>
    public bool TryUpdate(OnDemandTitle[] next)
    {
        if (next.Length != items.Length)
            return false;
        for (var index = 0; index < next.Length; index++)
        {
            // Any difference in kind or id at any slot means a different list, and the caller must
            // rebuild instead.
            if (next[index].Kind != items[index].Kind || next[index].Id != items[index].Id)
                return false;
        }
        items = next;
        foreach (var (index, row) in realized)
        {
            var strip = next.Skip(index * perRow).Take(perRow).ToArray();
            // Only strips whose titles changed are touched, so unchanged strips keep their
            // visuals.
            if (!strip.SequenceEqual(row.Titles))
                row.Replace(strip);
        }
        return true;
    }

    /// <summary>
    /// The optional more button takes one extra cell, which can add a strip: 10 titles at 5 per row
    /// give 2 strips, or 3 with the button.
    /// </summary>
    public int Count => (items.Length + (moreButton is null ? 0 : 1) + perRow - 1) / perRow;

    public object? this[int index]
    {
        get
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (!realized.TryGetValue(index, out var row))
            {
                // Only the last strip gets the more button; strips are cached, so an index always
                // returns the same instance.
                realized[index] = row = new CoverRow(items.Skip(index * perRow).Take(perRow).ToArray(), perRow, index == Count - 1 ? moreButton : null);
                indexes[row] = index;
            }
            return row;
        }
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Reference equality means only the instances handed out by this list are found.
    /// </summary>
    public int IndexOf(object? value) => value is CoverRow row && indexes.TryGetValue(row, out var index) ? index : -1;

    public bool Contains(object? value) => IndexOf(value) >= 0;

    public bool IsReadOnly => true;

    public bool IsFixedSize => true;

    public bool IsSynchronized => false;

    public object SyncRoot => this;

    public IEnumerator GetEnumerator()
    {
        for (var i = 0; i < Count; i++)
            yield return this[i];
    }

    public void CopyTo(Array array, int index)
    {
        for (var i = 0; i < Count; i++)
            array.SetValue(this[i], index + i);
    }

    public int Add(object? value) => throw new NotSupportedException();

    public void Clear() => throw new NotSupportedException();

    public void Insert(int index, object? value) => throw new NotSupportedException();

    public void Remove(object? value) => throw new NotSupportedException();

    public void RemoveAt(int index) => throw new NotSupportedException();
}
