using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>Strings, not numbers, for every enum: a file or store entry written today
/// must still read after another member is inserted or renamed. The converters
/// are configured once here so that every reader and writer shares one
/// definition of the format.</summary>
public static class DocumentJson
{
    /// <summary>Bumped only when document fields cannot be read by an older
    /// build. Additive field changes do not bump it, because unknown members
    /// are ignored on read.</summary>
    public const int SchemaVersion = 1;

    private static JsonSerializerOptions Build(bool indented) => new()
    {
        WriteIndented = indented,
        // Absent rather than null, so a field added later does not churn
        // every document it is not relevant to.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(),
            new SKColorConverter(),
            new SKPointConverter(),
            new SKRectConverter(),
            new SKSizeConverter(),
        },
    };

    /// <summary>
    /// Serialises the annotation list in stacking order.
    /// </summary>
    public static string SerialiseAnnotations(IEnumerable<AnnotationObject> annotations)
    {
        // Materialised to a list so the serialiser sees the declared element type and the lazy
        // enumeration runs only once.
        return JsonSerializer.Serialize(annotations.ToList(), Options);
    }

    public static List<AnnotationObject> DeserialiseAnnotations(string json)
    {
        // A literal "null" document reads as an empty list, not null; malformed JSON still throws.
        return JsonSerializer.Deserialize<List<AnnotationObject>>(json, Options) ?? [];
    }

    public static string SerialiseEffects(IEnumerable<ImageEffect> effects)
    {
        return JsonSerializer.Serialize(effects.ToList(), Options);
    }

    public static List<ImageEffect> DeserialiseEffects(string json)
    {
        return JsonSerializer.Deserialize<List<ImageEffect>>(json, Options) ?? [];
    }

    /// <summary>
    /// Declared after Build but initialised in textual order with the other statics, so both option
    /// sets exist before any call.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Build(indented: true);

    /// <summary>Without indentation, for storage where whitespace would only
    /// add size.</summary>
    public static JsonSerializerOptions Compact { get; } = Build(indented: false);
}
