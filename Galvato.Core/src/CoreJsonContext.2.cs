using System.Text.Json.Serialization;

namespace Galvato.Core;

[JsonSerializable(typeof(LibraryState))]
[JsonSerializable(typeof(OnDemandCatalog))]
[JsonSourceGenerationOptions(Converters = [typeof(PooledStringConverter)])]
public sealed partial class CoreJsonContext : JsonSerializerContext
{
}
