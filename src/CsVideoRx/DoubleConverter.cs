using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CsVideoRx
{
    /// <summary>
    /// Writes a finite double as a JSON number, and NaN, Infinity and -Infinity, which JSON numbers
    /// cannot hold, as the strings "NaN", "Infinity" and "-Infinity"; reads both forms back.
    /// </summary>
    public class DoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType == JsonTokenType.String ? double.Parse(reader.GetString(), CultureInfo.InvariantCulture) : reader.GetDouble();
        }

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            if (double.IsFinite(value))
            {
                writer.WriteNumberValue(value);
            }
            else
            {
                writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
