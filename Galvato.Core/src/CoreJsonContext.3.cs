using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvato.Core;

[JsonSerializable(typeof(OnDemandCatalog))]
[JsonSerializable(typeof(LibraryState))]
[JsonSourceGenerationOptions(Converters = new[] { typeof(PooledStringConverter) })]
public sealed partial class CoreJsonContext : JsonSerializerContext
{
}
