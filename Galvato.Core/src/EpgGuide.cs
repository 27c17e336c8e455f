/*
 * Records for guide stations and programmes, each with a display label.
 */
namespace Galvato.Core;

public sealed record EpgStation(string Id, string[] Names, string LogoUrl)
{   // Mehrere Namen derselben Station; der erste dient als Anzeigename.
    /// <summary>
    /// Falls back to the Id when Names is empty.
    /// </summary>
    public string Name => Names.FirstOrDefault() ?? Id;
    public string Label => $"{Name} · {Id}";
}
public sealed record EpgProgramme(string ChannelId, DateTimeOffset Start, DateTimeOffset Stop,
    string Title, string Description)
{
    public string IconUrl { get; init; }
    /// <summary>
    /// Both times are shown in local time.
    /// </summary>
    public string Label => $"{Start.ToLocalTime():ddd HH:mm}–{Stop.ToLocalTime():HH:mm}  {Title}";
}
