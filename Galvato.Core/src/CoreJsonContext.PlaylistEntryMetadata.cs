/*
 * Describes to System.Text.Json how to read and write PlaylistEntry objects and arrays of them, as
 * one part of the CoreJsonContext class. PlaylistEntryPropInit builds one property description for
 * each serialized member, with getters for writing and setters that throw, and
 * PlaylistEntryCtorParamInit lists the constructor parameters the serializer fills when reading,
 * so objects are only ever built through that constructor. The names and types in the two lists
 * must agree with each other and with PlaylistEntry itself. PlaylistEntryArray hands out a cached
 * array description, and Create_PlaylistEntryArray builds it, writing each element with the
 * single-entry description.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Galvato.Core
{
    public sealed partial class CoreJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the property descriptions for PlaylistEntry in a fixed order, each built against
        /// the supplied options so that naming policy and other option settings apply to it.
        /// Indices 0 to 13 line up with constructor positions 0 to 13 below, and index 14 holds a
        /// member that is never serialized. Changing the type of a property means changing its
        /// generic argument, its getter, its GetProperty type and the matching constructor
        /// parameter together.
        /// </summary>
        private static JsonPropertyInfo[] PlaylistEntryPropInit(JsonSerializerOptions options)
        {
            // The length is 15: fourteen serialized members plus the ignored
            // UseGermanEpgSupplement. Adding a member without growing this array throws
            // IndexOutOfRangeException on the first serializer use.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[15];
            // Id: the getter is used only when writing. The setter always throws, so reading works
            // only because Id is also constructor parameter 0 and is passed in there.
            JsonPropertyInfoValues<string> values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
            };
            // CreatePropertyInfo ties the description to these options, so a naming policy in the
            // options can change the JSON name, since JsonPropertyName is null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, values);
            // Marking both directions as not nullable makes the serializer reject null for Id when
            // writing and reading, but only when the options turn on nullable-annotation checks;
            // otherwise these flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Name, set up like Id: read through the getter, filled only through constructor
            // parameter 1.
            JsonPropertyInfoValues<string> values1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, values1);
            // Same not-nullable marking as Id, so with nullable checks on, a null Name fails
            // serialization.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // Playlist is an object-valued member; with Converter left null, its converter comes
            // from whatever the options resolve for the Playlist type.
            JsonPropertyInfoValues<Playlist> values2 = new JsonPropertyInfoValues<Playlist>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).Playlist,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Playlist",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("Playlist", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Playlist), [], null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, values2);
            // With nullable checks on, a JSON null for Playlist is rejected instead of reaching
            // the constructor.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Favorites is the only non-nullable array here with its own converter: a
            // PrivateStringArrayConverter instance passed through ExpandConverter, and the cast
            // requires that call to give back a JsonConverter of string[].
            JsonPropertyInfoValues<string[]> values3 = new JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = (JsonConverter<string[]>)ExpandConverter(typeof(string[]), new PrivateStringArrayConverter(), options, true),
                Getter = static obj => ((PlaylistEntry)obj).Favorites,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Favorites",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("Favorites", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string[]), [], null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, values3);
            // Favorites is the last of the four members marked not nullable; indices 4 to 13 keep
            // the default nullability flags.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // EpgUrl uses a PrivateStringConverter passed through ExpandConverter, unlike Id and
            // Name, which use the converter the options pick for string.
            JsonPropertyInfoValues<string> values4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = (JsonConverter<string>)ExpandConverter(typeof(string), new PrivateStringConverter(), options, true),
                Getter = static obj => ((PlaylistEntry)obj).EpgUrl,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EpgUrl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("EpgUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
            };
            // No nullability flags follow, matching constructor parameter 4, which is nullable and
            // defaults to null.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, values4);
            // EpgMappings is a nullable string-to-string dictionary; with Converter null, the
            // options choose how its keys and values are written.
            JsonPropertyInfoValues<Dictionary<string, string>?> values5 = new JsonPropertyInfoValues<Dictionary<string, string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).EpgMappings,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EpgMappings",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("EpgMappings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Dictionary<string, string>), [], null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, values5);
            // EpgUrls shares the converter setup of Favorites, but the generic argument is the
            // nullable array, so the cast targets JsonConverter of string[]? and null stays
            // allowed.
            JsonPropertyInfoValues<string[]?> values6 = new JsonPropertyInfoValues<string[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = (JsonConverter<string[]?>)ExpandConverter(typeof(string[]), new PrivateStringArrayConverter(), options, true),
                Getter = static obj => ((PlaylistEntry)obj).EpgUrls,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EpgUrls",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("EpgUrls", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string[]), [], null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, values6);
            // AutoRefresh is a plain bool and is always written, so false appears in output rather
            // than being left out.
            JsonPropertyInfoValues<bool> values7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).AutoRefresh,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AutoRefresh",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("AutoRefresh", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, values7);
            // LastRefreshedUtc is a nullable DateTimeOffset; a missing value is written as JSON
            // null unless the options ignore null values.
            JsonPropertyInfoValues<DateTimeOffset?> values8 = new JsonPropertyInfoValues<DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).LastRefreshedUtc,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastRefreshedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("LastRefreshedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DateTimeOffset?), [], null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, values8);
            // FavoriteGroups has the same shape and handling as EpgMappings at index 5.
            JsonPropertyInfoValues<Dictionary<string, string>?> values9 = new JsonPropertyInfoValues<Dictionary<string, string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).FavoriteGroups,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FavoriteGroups",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("FavoriteGroups", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Dictionary<string, string>), [], null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, values9);
            // GermanEpgSupplement is the bool that is serialized; the similarly named property at
            // index 14 is not.
            JsonPropertyInfoValues<bool> values10 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).GermanEpgSupplement,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GermanEpgSupplement",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("GermanEpgSupplement", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null)
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, values10);
            // PinnedCategories is a nullable string array with no converter of its own, so, unlike
            // Favorites and EpgUrls, it is written with the converter the options resolve for
            // string[].
            JsonPropertyInfoValues<string[]?> values11 = new JsonPropertyInfoValues<string[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).PinnedCategories,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PinnedCategories",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("PinnedCategories", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string[]), [], null)
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, values11);
            // PinnedChannels holds CategoryChannelPin elements; each element is written with the
            // type description the options resolve for that type.
            JsonPropertyInfoValues<CategoryChannelPin[]?> values12 = new JsonPropertyInfoValues<CategoryChannelPin[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).PinnedChannels,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PinnedChannels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("PinnedChannels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(CategoryChannelPin[]), [], null)
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, values12);
            // CategoryNames has the same shape and handling as EpgMappings and FavoriteGroups.
            JsonPropertyInfoValues<Dictionary<string, string>?> values13 = new JsonPropertyInfoValues<Dictionary<string, string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = static obj => ((PlaylistEntry)obj).CategoryNames,
                Setter = static (obj, value) => throw new InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CategoryNames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("CategoryNames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Dictionary<string, string>), [], null)
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo(options, values13);
            // UseGermanEpgSupplement is listed only to be skipped: IgnoreCondition Always with no
            // getter or setter means it is never written and any matching JSON key is not bound to
            // it.
            JsonPropertyInfoValues<bool> values14 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PlaylistEntry),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UseGermanEpgSupplement",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PlaylistEntry).GetProperty("UseGermanEpgSupplement", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null)
            };
            // This ignored member has no constructor parameter, which is why the parameter list
            // below has 14 entries against 15 properties.
            properties[14] = JsonMetadataServices.CreatePropertyInfo(options, values14);
            // The array order is the order in which properties are written.
            return properties;
        }

        /// <summary>
        /// Describes the PlaylistEntry constructor so the serializer can collect values while
        /// reading and then call it once. Each Name must match a property name from the list above,
        /// or the parameter cannot be bound. Each Position must match the real parameter order.
        /// </summary>
        private static JsonParameterInfoValues[] PlaylistEntryCtorParamInit() =>
        [
            new JsonParameterInfoValues
            {
                // The first four parameters have no default. When their key is missing from the
                // JSON, the serializer passes the type default, such as null for Id, or throws if
                // the options require constructor parameters.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Playlist",
                ParameterType = typeof(Playlist),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Favorites",
                ParameterType = typeof(string[]),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "EpgUrl",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "EpgMappings",
                ParameterType = typeof(Dictionary<string, string>),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "EpgUrls",
                ParameterType = typeof(string[]),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "AutoRefresh",
                ParameterType = typeof(bool),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "LastRefreshedUtc",
                ParameterType = typeof(DateTimeOffset?),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "FavoriteGroups",
                ParameterType = typeof(Dictionary<string, string>),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "GermanEpgSupplement",
                ParameterType = typeof(bool),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "PinnedCategories",
                ParameterType = typeof(string[]),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "PinnedChannels",
                ParameterType = typeof(CategoryChannelPin[]),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "CategoryNames",
                ParameterType = typeof(Dictionary<string, string>),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        ];
        /// <summary>
        /// On the first read, the ??= resolves the array description through Options and stores it
        /// in _PlaylistEntryArray; later reads return the stored value. The cast and the ! assume
        /// Options always returns a non-null description of this exact type.
        /// </summary>
        public JsonTypeInfo<PlaylistEntry[]> PlaylistEntryArray => _PlaylistEntryArray ??= (JsonTypeInfo<PlaylistEntry[]>)Options.GetTypeInfo(typeof(PlaylistEntry[]))!;

        /// <summary>
        /// Builds the description for PlaylistEntry[] against the given options. It is used when a
        /// PlaylistEntry array is resolved through this context.
        /// </summary>
        private JsonTypeInfo<PlaylistEntry[]> Create_PlaylistEntryArray(JsonSerializerOptions options)
        {
            // If TryGetTypeInfoForRuntimeCustomConverter supplies a description for the array
            // type, it is used as is and the default array setup below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<PlaylistEntry[]>(options, out JsonTypeInfo<PlaylistEntry[]> jsonTypeInfo))
            {
                // ObjectCreator is null because the array description builds the array itself from
                // the elements it reads. SerializeHandler points at the method below for writing.
                JsonCollectionInfoValues<PlaylistEntry[]> objectInfo = new JsonCollectionInfoValues<PlaylistEntry[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = PlaylistEntryArraySerializeHandler
                };
                // CreateArrayInfo resolves the element description from the same options for
                // reading.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                // Null NumberHandling leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set in both branches, so the description always records this context as its source,
            // including one supplied by a custom converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes an array of entries straight to the writer, without a converter per call. Each
        /// element is written with the PlaylistEntry description of this context.
        /// </summary>
        private void PlaylistEntryArraySerializeHandler(Utf8JsonWriter writer, PlaylistEntry[]? value)
        {
            // A null array is written as a JSON null, not as an empty array, so reading it back
            // gives null and not a zero-length array.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // An empty array falls through to this start and the end below with no elements,
            // giving [].
            writer.WriteStartArray();
            // Elements are written in index order, so the JSON order matches the array order.
            for (int i = 0; i < value.Length; i++)
            {
                // Each element, including a null one, which is written as JSON null, goes through
                // this.PlaylistEntry, so the property order and converters set up in
                // PlaylistEntryPropInit apply to every entry.
                JsonSerializer.Serialize(writer, value[i], this.PlaylistEntry);
            }
            // Closes the array opened above; the writer needs the start and end calls to pair up.
            writer.WriteEndArray();
        }
    }
}
