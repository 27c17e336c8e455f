/*
 * Holds one named shelf of on-demand titles whose name, kind and flags are fixed at construction,
 * while the title array can be swapped through Update. Listeners learn of a swap through
 * PropertyChanged, which is raised only when the new array's contents differ.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using Galvato.Core;

namespace Galvato.App;

public sealed class HubShelf : INotifyPropertyChanged
{
    public HubShelf(string name, OnDemandKind kind, bool recent, OnDemandTitle[] titles, bool @continue = false)
    {
        Name = name;
        Kind = kind;
        Recent = recent;
        Continue = @continue;
        Titles = titles;
    }

    public string Name { get; }

    public OnDemandKind Kind { get; }

    public bool Recent { get; }

    public bool Continue { get; }

    public OnDemandTitle[] Titles { get; private set; }

    public event PropertyChangedEventHandler PropertyChanged;

    public void Update(OnDemandTitle[] values)
    {
        // Compares element by element, so a new array with the same titles in the same order keeps
        // the old reference and raises no PropertyChanged.
        if (new ReadOnlySpan<OnDemandTitle>(Titles).SequenceEqual(values))
            return;

        Titles = values;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Titles)));
    }
}
