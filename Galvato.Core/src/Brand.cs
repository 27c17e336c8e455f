namespace Galvato.Core;

/// <summary>The product version sent in the User-Agent.</summary>
internal static class Brand
{
    public static string Version { get; } = typeof(Brand).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
