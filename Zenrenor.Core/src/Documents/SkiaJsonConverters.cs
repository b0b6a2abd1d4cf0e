using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>A colour as "#aarrggbb".</summary>
public sealed class SKColorConverter : JsonConverter<SKColor>
{
    public override SKColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        return SKColor.TryParse(text, out var colour)
            ? colour
            : throw new JsonException($"'{text}' is not a colour.");
    }

    public override void Write(Utf8JsonWriter writer, SKColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>A point as [x, y].</summary>
public sealed class SKPointConverter : JsonConverter<SKPoint>
{
    public override SKPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var v = SkiaJson.ReadFloats(ref reader, 2);
        return new SKPoint(v[0], v[1]);
    }

    public override void Write(Utf8JsonWriter writer, SKPoint value, JsonSerializerOptions options)
        => SkiaJson.WriteFloats(writer, value.X, value.Y);
}

/// <summary>A rectangle as [left, top, right, bottom].</summary>
public sealed class SKRectConverter : JsonConverter<SKRect>
{
    public override SKRect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var v = SkiaJson.ReadFloats(ref reader, 4);
        return new SKRect(v[0], v[1], v[2], v[3]);
    }

    public override void Write(Utf8JsonWriter writer, SKRect value, JsonSerializerOptions options)
        => SkiaJson.WriteFloats(writer, value.Left, value.Top, value.Right, value.Bottom);
}

/// <summary>A size as [width, height].</summary>
public sealed class SKSizeConverter : JsonConverter<SKSize>
{
    public override SKSize Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var v = SkiaJson.ReadFloats(ref reader, 2);
        return new SKSize(v[0], v[1]);
    }

    public override void Write(Utf8JsonWriter writer, SKSize value, JsonSerializerOptions options)
        => SkiaJson.WriteFloats(writer, value.Width, value.Height);
}

internal static class SkiaJson
{
    public static float[] ReadFloats(ref Utf8JsonReader reader, int count)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected an array of numbers.");
        var values = new float[count];
        for (int i = 0; i < count; i++)
        {
            if (!reader.Read() || reader.TokenType != JsonTokenType.Number) throw new JsonException($"Expected {count} numbers.");
            values[i] = reader.GetSingle();
        }
        if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray) throw new JsonException($"Expected {count} numbers.");
        return values;
    }

    public static void WriteFloats(Utf8JsonWriter writer, params float[] values)
    {
        writer.WriteStartArray();
        foreach (var value in values) writer.WriteNumberValue(value);
        writer.WriteEndArray();
    }
}
