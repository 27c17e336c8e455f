using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Galvato.Core;

/// <summary>
/// Source-generated JSON context for the Core data model, so serialization works without the
/// reflection-based path. Its shared options read and write strings through
/// <see cref="PooledStringConverter"/>.
/// </summary>
[JsonSourceGenerationOptions(Converters = [typeof(PooledStringConverter)])]
[JsonSerializable(typeof(OnDemandCatalog))]
[JsonSerializable(typeof(LibraryState))]
public sealed partial class CoreJsonContext : JsonSerializerContext
{
}
