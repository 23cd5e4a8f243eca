/*
 * Reads and writes DayOfWeek arrays as JSON arrays of day names, such as ["Monday","Friday"], in
 * System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLia.Common.Converters
{
	public class DayOfWeekArrayConverter : JsonConverter<DayOfWeek[]>
	{
		public override DayOfWeek[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			if (reader.TokenType != JsonTokenType.StartArray)
				throw new JsonException();

			var days = new List<DayOfWeek>();
			while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
			{
				// Parsing ignores case, so "monday" and "MONDAY" both give DayOfWeek.Monday;
				// writing always emits the enum name.
				days.Add(Enum.Parse<DayOfWeek>(reader.GetString(), true));
			}
			return days.ToArray();
		}

		public override void Write(Utf8JsonWriter writer, DayOfWeek[] value, JsonSerializerOptions options)
		{
			writer.WriteStartArray();
			foreach (var day in value)
			{
				writer.WriteStringValue(day.ToString());
			}
			writer.WriteEndArray();
		}
	}
}
