/*
 * Reads and writes OnDemandTitle as a flat JSON object whose property names match the title's
 * members. Writing leaves out nulls, a false IsImdbRating and a zero DurationSeconds. Reading
 * treats an absent property as that same default, so an omitted field reads back unchanged.
 * Property names are compared as raw UTF-8 bytes, choosing a case by name length first, and
 * unknown properties are skipped. Short string values go through StringPool.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvato.Core;

/// <summary>Compact title JSON: omits empty fields and pools short strings.</summary>
public sealed class OnDemandTitleJsonConverter : JsonConverter<OnDemandTitle>
{
	private static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

	public override OnDemandTitle Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		if (reader.TokenType != JsonTokenType.StartObject)
			throw new JsonException("Expected a title object.");
		// Defaults for absent properties are null text, Movie kind, no rating, a false flag, no
		// dates and zero duration.
		string? Id = null, Name = null, Category = null, Cover = null, Year = null, Genre = null, Plot = null,
			Extension = null, ImdbId = null, Backdrop = null, Cast = null, Director = null, Logo = null, SourceCountry = null;
		OnDemandKind Kind = OnDemandKind.Movie;
		double? Rating = null;
		var IsImdbRating = false;
		DateTimeOffset? AddedAtUtc = null, ReleasedAtUtc = null;
		var DurationSeconds = 0;
		// Unescape buffer for property names; 64 bytes covers the longest known name,
		// DurationSeconds, at 15.
		Span<byte> propertyStorage = stackalloc byte[64];
		// Stops at the first token that is not a property name; a well-formed object stops on
		// EndObject, which is checked below.
		while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
		{
			scoped ReadOnlySpan<byte> property = reader.ValueSpan;
			// Escaped or segmented names are copied out unescaped. A name longer than the buffer
			// becomes empty, so it falls to the default case and its value is skipped.
			if (reader.ValueIsEscaped || reader.HasValueSequence)
			{
				var nameLength = reader.HasValueSequence ? reader.ValueSequence.Length : reader.ValueSpan.Length;
				property = nameLength <= propertyStorage.Length
					? propertyStorage[..reader.CopyString(propertyStorage)]
					: Span<byte>.Empty;
			}
			// Moves from the name to its value token, which each case then consumes.
			reader.Read();
			// Matching is exact and case-sensitive, so "name" does not match and is skipped.
			switch (property.Length)
			{
				case 2 when property.SequenceEqual("Id"u8): Id = Text(ref reader); break;
				case 4 when property.SequenceEqual("Kind"u8): Kind = (OnDemandKind)reader.GetInt32(); break;
				case 4 when property.SequenceEqual("Name"u8): Name = Text(ref reader); break;
				case 4 when property.SequenceEqual("Year"u8): Year = Text(ref reader); break;
				case 4 when property.SequenceEqual("Plot"u8): Plot = Text(ref reader); break;
				case 4 when property.SequenceEqual("Cast"u8): Cast = Text(ref reader); break;
				case 4 when property.SequenceEqual("Logo"u8): Logo = Text(ref reader); break;
				case 5 when property.SequenceEqual("Cover"u8): Cover = Text(ref reader); break;
				case 5 when property.SequenceEqual("Genre"u8): Genre = Text(ref reader); break;
				case 6 when property.SequenceEqual("Rating"u8): Rating = reader.TokenType == JsonTokenType.Null ? null : reader.GetDouble(); break;
				case 6 when property.SequenceEqual("ImdbId"u8): ImdbId = Text(ref reader); break;
				case 8 when property.SequenceEqual("Category"u8): Category = Text(ref reader); break;
				case 8 when property.SequenceEqual("Backdrop"u8): Backdrop = Text(ref reader); break;
				case 8 when property.SequenceEqual("Director"u8): Director = Text(ref reader); break;
				case 9 when property.SequenceEqual("Extension"u8): Extension = Text(ref reader); break;
				case 10 when property.SequenceEqual("AddedAtUtc"u8): AddedAtUtc = Time(ref reader); break;
				case 12 when property.SequenceEqual("IsImdbRating"u8): IsImdbRating = reader.GetBoolean(); break;
				case 13 when property.SequenceEqual("SourceCountry"u8): SourceCountry = Text(ref reader); break;
				case 13 when property.SequenceEqual("ReleasedAtUtc"u8): ReleasedAtUtc = Time(ref reader); break;
				case 15 when property.SequenceEqual("DurationSeconds"u8): DurationSeconds = reader.GetInt32(); break;
				// Skip consumes the whole value, including nested objects or arrays, so the loop
				// resumes at the next property.
				default: reader.Skip(); break;
			}
		}
		// Reached when input ended or a non-name token appeared where a property was expected.
		if (reader.TokenType != JsonTokenType.EndObject)
			throw new JsonException("Unterminated title object.");
		return new(Id, Kind, Name, Category, Cover, Year, Genre, Rating, Plot, Extension, ImdbId,
			IsImdbRating, AddedAtUtc, Backdrop, Cast, Director, DurationSeconds, Logo)
		{ SourceCountry = SourceCountry, ReleasedAtUtc = ReleasedAtUtc };
	}

	public override void Write(Utf8JsonWriter writer, OnDemandTitle value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		Put(writer, "Id"u8, value.Id);
		// Kind is always written as its integer value, even for Movie.
		writer.WriteNumber("Kind"u8, (int)value.Kind);
		Put(writer, "Name"u8, value.Name);
		Put(writer, "Category"u8, value.Category);
		Put(writer, "Cover"u8, value.Cover);
		Put(writer, "Year"u8, value.Year);
		Put(writer, "Genre"u8, value.Genre);
		if (value.Rating is { } rating) writer.WriteNumber("Rating"u8, rating);
		Put(writer, "Plot"u8, value.Plot);
		Put(writer, "Extension"u8, value.Extension);
		Put(writer, "ImdbId"u8, value.ImdbId);
		if (value.IsImdbRating) writer.WriteBoolean("IsImdbRating"u8, true);
		if (value.AddedAtUtc is { } added) writer.WriteString("AddedAtUtc"u8, added);
		Put(writer, "Backdrop"u8, value.Backdrop);
		Put(writer, "Cast"u8, value.Cast);
		Put(writer, "Director"u8, value.Director);
		if (value.DurationSeconds != 0) writer.WriteNumber("DurationSeconds"u8, value.DurationSeconds);
		Put(writer, "Logo"u8, value.Logo);
		Put(writer, "SourceCountry"u8, value.SourceCountry);
		if (value.ReleasedAtUtc is { } released) writer.WriteString("ReleasedAtUtc"u8, released);
		writer.WriteEndObject();
	}

	/// <summary>
	/// Returns null for JSON null and throws for numbers, booleans or other non-string tokens.
	/// </summary>
	private static string? Text(ref Utf8JsonReader reader)
	{
		if (reader.TokenType == JsonTokenType.Null) return null;
		if (reader.TokenType != JsonTokenType.String) throw new JsonException("Expected a string.");
		var length = reader.HasValueSequence ? reader.ValueSequence.Length : reader.ValueSpan.Length;
		// A UTF-8 value never decodes to more UTF-16 chars than it has bytes, so values of up to
		// 768 bytes always fit the stack buffer; longer ones are allocated directly and not
		// pooled.
		if (length > 768) return reader.GetString();
		Span<char> storage = stackalloc char[768];
		return StringPool.Get(storage[..reader.CopyString(storage)]);
	}

	private static DateTimeOffset? Time(ref Utf8JsonReader reader) =>
		reader.TokenType == JsonTokenType.Null ? null : reader.GetDateTimeOffset();

	private static void Put(Utf8JsonWriter writer, ReadOnlySpan<byte> name, string? value)
	{
		// Null skips the property entirely, while an empty string is still written.
		if (value is not null) writer.WriteString(name, JsonEncodedText.Encode(value, Encoder));
	}
}
