/*
 * Positional record for a logo entry; Aliases and Countries default to null.
 */
namespace Galvato.App;

public sealed record ChannelLogo(
    string Id,
    string Name,
    string Country,
    string Url,
    bool Bundled,
    string[]? Aliases = null,
    string[]? Countries = null);
