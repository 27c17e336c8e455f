using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvato.Core;

[JsonSourceGenerationOptions(Converters = [typeof(PooledStringConverter)])]
[JsonSerializable(typeof(OnDemandCatalog))]
[JsonSerializable(typeof(LibraryState))]
public sealed partial class CoreJsonContext : JsonSerializerContext { }
