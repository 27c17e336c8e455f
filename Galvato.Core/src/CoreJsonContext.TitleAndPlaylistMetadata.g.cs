#nullable enable
#pragma warning disable CS0618 // Suppress warnings about obsolete properties (JsonSourceGenerationOptionsAttribute.Namespace etc.)
namespace Galvato.Core
{
    /// <summary>
    /// Auto generated source generator type to assist with serialization by providing type info (metadata) for improved support with native AOT and trimming.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(Converters = new global::System.Type[] { typeof(global::Galvato.Core.CoreJsonContext.PooledStringConverter) })]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Galvato.Core.OnDemandCatalog))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Galvato.Core.LibraryState))]
    public sealed partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
        , global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void OnDemandTitleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Galvato.Core.OnDemandTitle? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_Id, value.Id);
            writer.WritePropertyName(PropName_Kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, this.OnDemandKind);
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_Category, value.Category);
            writer.WriteString(PropName_Cover, value.Cover);
            writer.WriteString(PropName_Year, value.Year);
            writer.WriteString(PropName_Genre, value.Genre);
            writer.WritePropertyName(PropName_Rating);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Rating, NullableDouble);
            writer.WriteString(PropName_Plot, value.Plot);
            writer.WriteString(PropName_Extension, value.Extension);
            writer.WriteString(PropName_ImdbId, value.ImdbId);
            writer.WriteBoolean(PropName_IsImdbRating, value.IsImdbRating);
            writer.WritePropertyName(PropName_AddedAtUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AddedAtUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_Backdrop, value.Backdrop);
            writer.WriteString(PropName_Cast, value.Cast);
            writer.WriteString(PropName_Director, value.Director);
            writer.WriteNumber(PropName_DurationSeconds, value.DurationSeconds);
            writer.WriteString(PropName_Logo, value.Logo);
            writer.WriteString(PropName_SourceCountry, value.SourceCountry);
            writer.WritePropertyName(PropName_ReleasedAtUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ReleasedAtUtc, NullableDateTimeOffset);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OnDemandTitleCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Kind",
                    ParameterType = typeof(global::Galvato.Core.OnDemandKind),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Category",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Cover",
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Year",
                    ParameterType = typeof(string),
                    Position = 5,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Genre",
                    ParameterType = typeof(string),
                    Position = 6,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Rating",
                    ParameterType = typeof(double?),
                    Position = 7,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Plot",
                    ParameterType = typeof(string),
                    Position = 8,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Extension",
                    ParameterType = typeof(string),
                    Position = 9,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ImdbId",
                    ParameterType = typeof(string),
                    Position = 10,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsImdbRating",
                    ParameterType = typeof(bool),
                    Position = 11,
                    HasDefaultValue = true,
                    DefaultValue = false,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "AddedAtUtc",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 12,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Backdrop",
                    ParameterType = typeof(string),
                    Position = 13,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Cast",
                    ParameterType = typeof(string),
                    Position = 14,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Director",
                    ParameterType = typeof(string),
                    Position = 15,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "DurationSeconds",
                    ParameterType = typeof(int),
                    Position = 16,
                    HasDefaultValue = true,
                    DefaultValue = 0,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Logo",
                    ParameterType = typeof(string),
                    Position = 17,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "SourceCountry",
                    ParameterType = typeof(string),
                    Position = 18,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ReleasedAtUtc",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 19,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
            };

        /// <summary>
        /// The source-generation serializer state for type 'Galvato.Core.OnDemandTitle[]'.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle[]> OnDemandTitleArray
        {
            get => _OnDemandTitleArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle[]>)Options.GetTypeInfo(typeof(global::Galvato.Core.OnDemandTitle[]));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle[]> Create_OnDemandTitleArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.OnDemandTitle[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Galvato.Core.OnDemandTitle[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = OnDemandTitleArraySerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Galvato.Core.OnDemandTitle>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void OnDemandTitleArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Galvato.Core.OnDemandTitle[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                OnDemandTitleSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The source-generation serializer state for type 'Galvato.Core.Playlist'.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.Playlist> Playlist
        {
            get => _Playlist ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.Playlist>)Options.GetTypeInfo(typeof(global::Galvato.Core.Playlist));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.Playlist> Create_Playlist(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.Playlist>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.Playlist> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.Playlist> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvato.Core.Playlist((global::Galvato.Core.Channel[])args[0], (string)args[1], (int)args[2], (global::Galvato.Core.PlaylistSource)args[3], (string)args[4]),
                    PropertyMetadataInitializer = _ => PlaylistPropInit(options),
                    ConstructorParameterMetadataInitializer = PlaylistCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Galvato.Core.Playlist).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::Galvato.Core.Channel[]), typeof(string), typeof(int), typeof(global::Galvato.Core.PlaylistSource), typeof(string)}, modifiers: null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PlaylistPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvato.Core.Channel[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvato.Core.Playlist),
                Converter = null,
                Getter = static obj => ((global::Galvato.Core.Playlist)obj).Channels,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Channels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Galvato.Core.Playlist).GetProperty("Channels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Galvato.Core.Channel[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvato.Core.Playlist),
                Converter = null,
                Getter = static obj => ((global::Galvato.Core.Playlist)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Galvato.Core.Playlist).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvato.Core.Playlist),
                Converter = null,
                Getter = static obj => ((global::Galvato.Core.Playlist)obj).Skipped,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Skipped",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Galvato.Core.Playlist).GetProperty("Skipped", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2] = property2;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvato.Core.PlaylistSource>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvato.Core.Playlist),
                Converter = null,
                Getter = static obj => ((global::Galvato.Core.Playlist)obj).Source,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Galvato.Core.Playlist).GetProperty("Source", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Galvato.Core.PlaylistSource), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3] = property3;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Galvato.Core.Playlist),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<string>)ExpandConverter(typeof(string), new global::Galvato.Core.CoreJsonContext.PrivateStringConverter(), options, true),
                Getter = static obj => ((global::Galvato.Core.Playlist)obj).EpgUrl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EpgUrl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Galvato.Core.Playlist).GetProperty("EpgUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var property4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4] = property4;

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlaylistCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Channels",
                    ParameterType = typeof(global::Galvato.Core.Channel[]),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Skipped",
                    ParameterType = typeof(int),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Source",
                    ParameterType = typeof(global::Galvato.Core.PlaylistSource),
                    Position = 3,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "EpgUrl",
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };

        /// <summary>
        /// The source-generation serializer state for type 'Galvato.Core.PlaylistEntry'.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.PlaylistEntry> PlaylistEntry
        {
            get => _PlaylistEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.PlaylistEntry>)Options.GetTypeInfo(typeof(global::Galvato.Core.PlaylistEntry));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.PlaylistEntry> Create_PlaylistEntry(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.PlaylistEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.PlaylistEntry> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.PlaylistEntry> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvato.Core.PlaylistEntry((string)args[0], (string)args[1], (global::Galvato.Core.Playlist)args[2], (string[])args[3], (string)args[4], (global::System.Collections.Generic.Dictionary<string, string>)args[5], (string[])args[6], (bool)args[7], (global::System.DateTimeOffset?)args[8], (global::System.Collections.Generic.Dictionary<string, string>)args[9], (bool)args[10], (string[])args[11], (global::Galvato.Core.Playlist.CategoryChannelPin[])args[12], (global::System.Collections.Generic.Dictionary<string, string>)args[13]),
                    PropertyMetadataInitializer = _ => PlaylistEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = PlaylistEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Galvato.Core.PlaylistEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string), typeof(string), typeof(global::Galvato.Core.Playlist), typeof(string[]), typeof(string), typeof(global::System.Collections.Generic.Dictionary<string, string>), typeof(string[]), typeof(bool), typeof(global::System.DateTimeOffset?), typeof(global::System.Collections.Generic.Dictionary<string, string>), typeof(bool), typeof(string[]), typeof(global::Galvato.Core.Playlist.CategoryChannelPin[]), typeof(global::System.Collections.Generic.Dictionary<string, string>)}, modifiers: null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
#nullable restore
