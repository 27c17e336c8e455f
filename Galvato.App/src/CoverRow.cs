using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Galvato.Core;

namespace Galvato.App;

/// <summary>One cover row: its titles, the column count and an optional "more" button.</summary>
public sealed class CoverRow
{
    int cols;
    Button? more;

    public CoverRow(OnDemandTitle[] titles, int columns, Button? more = null)
    {
        cols = columns;
        this.more = more;
        Titles = titles;
    }

    /// <summary>The full set; the view consumes it when the strip's width is known.</summary>
    public OnDemandTitle[] Titles { get; private set; }
    public int Columns => cols;
    public Button? More => more;
    public event Action? Changed;

    /// <summary>Replace everything; subscribers rebuild.</summary>
    internal void Replace(OnDemandTitle[] values)
    {
        // The array is taken whole and not copied; subscribers to Changed rebuild from it.
        Titles = values;
        Changed?.Invoke();
    }
}
