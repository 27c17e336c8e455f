namespace Galvato.App;

/// <summary>Holds verified update metadata for change-log presentation.</summary>
/// <param name="Version">The semantic release version without a leading v.</param>
/// <param name="Markdown">The verified Markdown release-note document.</param>
/// <param name="PublishedAt">The UTC or offset publication timestamp when supplied by verified release metadata.</param>
public sealed record UpdateReleaseNote(string Version, string Markdown, DateTimeOffset? PublishedAt = null);
