using Galvato.Core;
using Galvato.Core.Domain;
using Galvato.Core.Services;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvato.Core;

[JsonSourceGenerationOptions(Converters = new[] { typeof(PooledStringConverter) })]
[JsonSerializable(typeof(OnDemandCatalog))]
[JsonSerializable(typeof(LibraryState))]
public sealed partial class CoreJsonContext : JsonSerializerContext
{
}
