#pragma warning disable CS8765, CS0612, CS0618
namespace Galvato.Core
{
    file static class JsonParameterInfoInitProps
    {
        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues OnDemandCatalog_Titles = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Titles",
            ParameterType = typeof(global::Galvato.Core.OnDemandTitle[]),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues OnDemandCatalog_LoadedAtUtc = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "LoadedAtUtc",
            ParameterType = typeof(global::System.DateTimeOffset),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_Playlist = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Playlist",
            ParameterType = typeof(global::Galvato.Core.Playlist),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_Favorites = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Favorites",
            ParameterType = typeof(string[]),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_Volume = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Volume",
            ParameterType = typeof(int),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_CacheMs = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "CacheMs",
            ParameterType = typeof(int),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_Playlists = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Playlists",
            ParameterType = typeof(global::Galvato.Core.PlaylistEntry[]),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_ActiveId = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "ActiveId",
            ParameterType = typeof(string),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_LastAudibleVolume = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "LastAudibleVolume",
            ParameterType = typeof(int),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = 80,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_LightTheme = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "LightTheme",
            ParameterType = typeof(bool),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_HidePlaylistSeparators = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "HidePlaylistSeparators",
            ParameterType = typeof(bool),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = true,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_BundleChannels = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "BundleChannels",
            ParameterType = typeof(bool),
            Position = 9,
            HasDefaultValue = true,
            DefaultValue = true,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_AutomaticQuality = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "AutomaticQuality",
            ParameterType = typeof(bool),
            Position = 10,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_PreferredQuality = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "PreferredQuality",
            ParameterType = typeof(global::Galvato.Core.ChannelQuality),
            Position = 11,
            HasDefaultValue = true,
            DefaultValue = global::Galvato.Core.ChannelQuality.UHD,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_CountryAliases = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "CountryAliases",
            ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, string>),
            Position = 12,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_SidebarWidth = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "SidebarWidth",
            ParameterType = typeof(double),
            Position = 13,
            HasDefaultValue = true,
            DefaultValue = 360d,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_AudioMode = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "AudioMode",
            ParameterType = typeof(global::Galvato.Core.AudioMode),
            Position = 14,
            HasDefaultValue = true,
            DefaultValue = global::Galvato.Core.AudioMode.Original,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_History = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "History",
            ParameterType = typeof(global::Galvato.Core.WatchHistoryEntry[]),
            Position = 15,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_ExperimentalVolumeBoost = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "ExperimentalVolumeBoost",
            ParameterType = typeof(bool),
            Position = 16,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_MultiView = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "MultiView",
            ParameterType = typeof(global::Galvato.Core.MultiViewPreferences),
            Position = 17,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_ProgrammeInfoCollapsed = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "ProgrammeInfoCollapsed",
            ParameterType = typeof(bool),
            Position = 18,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_Language = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Language",
            ParameterType = typeof(string),
            Position = 19,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_ShareCountryFilter = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "ShareCountryFilter",
            ParameterType = typeof(bool),
            Position = 20,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_AudioDevice = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "AudioDevice",
            ParameterType = typeof(string),
            Position = 21,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_Appearance = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Appearance",
            ParameterType = typeof(global::Galvato.Core.AppearancePreferences),
            Position = 22,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues LibraryState_SearchCurrentProgrammes = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "SearchCurrentProgrammes",
            ParameterType = typeof(bool),
            Position = 23,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues MultiViewPreferences_SourceMode = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "SourceMode",
            ParameterType = typeof(global::Galvato.Core.MultiViewSourceMode),
            Position = 0,
            HasDefaultValue = true,
            DefaultValue = global::Galvato.Core.MultiViewSourceMode.Choose,
            IsNullable = false,
        };

        public static readonly global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues MultiViewPreferences_ConnectionLimits = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "ConnectionLimits",
            ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, int>),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        };
    }

    /// <summary>
    /// Provides a <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> instance that enables run-time reflection-free serialization and deserialization of Galvato.Core types.
    /// </summary>
    public sealed partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LibraryStateCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            JsonParameterInfoInitProps.LibraryState_Playlist,
            JsonParameterInfoInitProps.LibraryState_Favorites,
            JsonParameterInfoInitProps.LibraryState_Volume,
            JsonParameterInfoInitProps.LibraryState_CacheMs,
            JsonParameterInfoInitProps.LibraryState_Playlists,
            JsonParameterInfoInitProps.LibraryState_ActiveId,
            JsonParameterInfoInitProps.LibraryState_LastAudibleVolume,
            JsonParameterInfoInitProps.LibraryState_LightTheme,
            JsonParameterInfoInitProps.LibraryState_HidePlaylistSeparators,
            JsonParameterInfoInitProps.LibraryState_BundleChannels,
            JsonParameterInfoInitProps.LibraryState_AutomaticQuality,
            JsonParameterInfoInitProps.LibraryState_PreferredQuality,
            JsonParameterInfoInitProps.LibraryState_CountryAliases,
            JsonParameterInfoInitProps.LibraryState_SidebarWidth,
            JsonParameterInfoInitProps.LibraryState_AudioMode,
            JsonParameterInfoInitProps.LibraryState_History,
            JsonParameterInfoInitProps.LibraryState_ExperimentalVolumeBoost,
            JsonParameterInfoInitProps.LibraryState_MultiView,
            JsonParameterInfoInitProps.LibraryState_ProgrammeInfoCollapsed,
            JsonParameterInfoInitProps.LibraryState_Language,
            JsonParameterInfoInitProps.LibraryState_ShareCountryFilter,
            JsonParameterInfoInitProps.LibraryState_AudioDevice,
            JsonParameterInfoInitProps.LibraryState_Appearance,
            JsonParameterInfoInitProps.LibraryState_SearchCurrentProgrammes,
        };

        /// <summary>
        /// The JsonTypeInfo for Galvato.Core.MultiViewPreferences.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewPreferences> MultiViewPreferences
        {
            get => _MultiViewPreferences ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewPreferences>)Options.GetTypeInfo(typeof(global::Galvato.Core.MultiViewPreferences));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewPreferences> Create_MultiViewPreferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.MultiViewPreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewPreferences> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.MultiViewPreferences> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.MultiViewPreferences>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvato.Core.MultiViewPreferences((global::Galvato.Core.MultiViewSourceMode)args[0], (global::System.Collections.Generic.Dictionary<string, int>)args[1]),
                    PropertyMetadataInitializer = _ => MultiViewPreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = MultiViewPreferencesCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Galvato.Core.MultiViewPreferences).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::Galvato.Core.MultiViewSourceMode), typeof(global::System.Collections.Generic.Dictionary<string, int>)}, modifiers: null),
                    SerializeHandler = MultiViewPreferencesSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MultiViewPreferencesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[]
            {
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvato.Core.MultiViewSourceMode>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Galvato.Core.MultiViewPreferences),
                    Converter = null,
                    Getter = static obj => ((global::Galvato.Core.MultiViewPreferences)obj).SourceMode,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "SourceMode",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Galvato.Core.MultiViewPreferences).GetProperty("SourceMode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Galvato.Core.MultiViewSourceMode), global::System.Array.Empty<global::System.Type>(), null),
                }),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, int>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Galvato.Core.MultiViewPreferences),
                    Converter = null,
                    Getter = static obj => ((global::Galvato.Core.MultiViewPreferences)obj).ConnectionLimits,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ConnectionLimits",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Galvato.Core.MultiViewPreferences).GetProperty("ConnectionLimits", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, int>), global::System.Array.Empty<global::System.Type>(), null),
                }),
            };

            return properties;
        }

        private void MultiViewPreferencesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Galvato.Core.MultiViewPreferences? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_SourceMode);
            global::System.Text.Json.JsonSerializer.Serialize<global::Galvato.Core.MultiViewSourceMode>(writer, value.SourceMode, MultiViewSourceMode);
            writer.WritePropertyName(PropName_ConnectionLimits);
            DictionaryStringInt32SerializeHandler(writer, value.ConnectionLimits);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MultiViewPreferencesCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            JsonParameterInfoInitProps.MultiViewPreferences_SourceMode,
            JsonParameterInfoInitProps.MultiViewPreferences_ConnectionLimits,
        };

        /// <summary>
        /// The JsonTypeInfo for Galvato.Core.MultiViewSourceMode.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewSourceMode> MultiViewSourceMode
        {
            get => _MultiViewSourceMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewSourceMode>)Options.GetTypeInfo(typeof(global::Galvato.Core.MultiViewSourceMode));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewSourceMode> Create_MultiViewSourceMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.MultiViewSourceMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.MultiViewSourceMode> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Galvato.Core.MultiViewSourceMode>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Galvato.Core.MultiViewSourceMode>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The JsonTypeInfo for Galvato.Core.OnDemandCatalog.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandCatalog> OnDemandCatalog
        {
            get => _OnDemandCatalog ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandCatalog>)Options.GetTypeInfo(typeof(global::Galvato.Core.OnDemandCatalog));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandCatalog> Create_OnDemandCatalog(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.OnDemandCatalog>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandCatalog> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.OnDemandCatalog> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.OnDemandCatalog>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvato.Core.OnDemandCatalog((global::Galvato.Core.OnDemandTitle[])args[0], (global::System.DateTimeOffset)args[1]),
                    PropertyMetadataInitializer = _ => OnDemandCatalogPropInit(options),
                    ConstructorParameterMetadataInitializer = OnDemandCatalogCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Galvato.Core.OnDemandCatalog).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::Galvato.Core.OnDemandTitle[]), typeof(global::System.DateTimeOffset)}, modifiers: null),
                    SerializeHandler = OnDemandCatalogSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OnDemandCatalogPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[]
            {
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Galvato.Core.OnDemandTitle[]>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Galvato.Core.OnDemandCatalog),
                    Converter = null,
                    Getter = static obj => ((global::Galvato.Core.OnDemandCatalog)obj).Titles,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Titles",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Galvato.Core.OnDemandCatalog).GetProperty("Titles", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Galvato.Core.OnDemandTitle[]), global::System.Array.Empty<global::System.Type>(), null),
                }),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Galvato.Core.OnDemandCatalog),
                    Converter = null,
                    Getter = static obj => ((global::Galvato.Core.OnDemandCatalog)obj).LoadedAtUtc,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "LoadedAtUtc",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Galvato.Core.OnDemandCatalog).GetProperty("LoadedAtUtc", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
                }),
            };
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        private void OnDemandCatalogSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Galvato.Core.OnDemandCatalog? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Titles);
            OnDemandTitleArraySerializeHandler(writer, value.Titles);
            writer.WriteString(PropName_LoadedAtUtc, value.LoadedAtUtc);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OnDemandCatalogCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            JsonParameterInfoInitProps.OnDemandCatalog_Titles,
            JsonParameterInfoInitProps.OnDemandCatalog_LoadedAtUtc,
        };

        /// <summary>
        /// The JsonTypeInfo for Galvato.Core.OnDemandKind.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandKind> OnDemandKind
        {
            get => _OnDemandKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandKind>)Options.GetTypeInfo(typeof(global::Galvato.Core.OnDemandKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandKind> Create_OnDemandKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.OnDemandKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandKind> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Galvato.Core.OnDemandKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Galvato.Core.OnDemandKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The JsonTypeInfo for Galvato.Core.OnDemandTitle.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle> OnDemandTitle
        {
            get => _OnDemandTitle ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle>)Options.GetTypeInfo(typeof(global::Galvato.Core.OnDemandTitle));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle> Create_OnDemandTitle(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Galvato.Core.OnDemandTitle>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Galvato.Core.OnDemandTitle> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.OnDemandTitle> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Galvato.Core.OnDemandTitle>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Galvato.Core.OnDemandTitle((string)args[0], (global::Galvato.Core.OnDemandKind)args[1], (string)args[2], (string)args[3], (string)args[4], (string)args[5], (string)args[6], (double?)args[7], (string)args[8], (string)args[9], (string)args[10], (bool)args[11], (global::System.DateTimeOffset?)args[12], (string)args[13], (string)args[14], (string)args[15], (int)args[16], (string)args[17])
                    {
                        SourceCountry = (string)args[18],
                        ReleasedAtUtc = (global::System.DateTimeOffset?)args[19],
                    },
                    PropertyMetadataInitializer = _ => OnDemandTitlePropInit(options),
                    ConstructorParameterMetadataInitializer = OnDemandTitleCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Galvato.Core.OnDemandTitle).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(string), typeof(global::Galvato.Core.OnDemandKind), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(double?), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(global::System.DateTimeOffset?), typeof(string), typeof(string), typeof(string), typeof(int), typeof(string)}, modifiers: null),
                    SerializeHandler = OnDemandTitleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8765, CS0612, CS0618
