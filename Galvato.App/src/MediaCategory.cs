using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>A country with its live count; label and flag resolve at read time (<see cref="Loc"/>'s contract).</summary>
public sealed record MediaCategory(string? Name, int Count)
{
    /// <summary>The pill label — translated display name with the count.</summary>
    public string Label => Loc.T(Name is null ? $"Alle ({Count:N0})" : $"{OnDemandCountries.Name(OnDemandCountries.Display(Name).Code)} ({Count:N0})");

    /// <summary>The country's flag, or none for the "all" entry.</summary>
    public ImageSource? Flag => Name is null ? null : CountryFlags.Get(OnDemandCountries.Display(Name).Code);
}
