using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrenor.Core.Templates;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Round-trips a "guide" <see cref="CaptureTemplate"/> to a self-describing JSON file — the v1
/// project format.
/// </summary>
/// <remarks>
/// Deserializes into a DTO and rebuilds the template through <see cref="CaptureTemplate.Create"/> +
/// <see cref="CaptureTemplate.FillSlot"/> + <see cref="CaptureTemplate.Reflow"/> rather than
/// populating the slot collection directly, so the loaded value is always a normally
/// constructed template.
/// </remarks>
public static class GuideTemplateJson
{
    /// <summary>The on-disk schema version this class reads and writes.</summary>
    public const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Serializes <paramref name="template"/> to indented v1 project JSON.</summary>
    /// <param name="template">The template to serialize.</param>
    /// <returns>The JSON text.</returns>
    public static string Serialize(CaptureTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // Every slot is written, including empty ones (with a null path), so the step count
        // matches the slot count.
        var dto = new GuideProjectDto
        {
            SchemaVersion = SchemaVersion,
            Kind = template.Kind,
            Title = template.Title,
            Width = template.Width,
            Columns = template.Columns,
            SlotHeight = template.SlotHeight,
            Steps = template.Slots.Select(s => new GuideStepDto
            {
                ImagePath = s.ImagePath,
                Heading = s.Heading,
                Caption = s.Caption
            }).ToList()
        };

        return JsonSerializer.Serialize(dto, Options);
    }

    /// <summary>
    /// Deserializes v1 project JSON back into a filled, reflowed <see cref="CaptureTemplate"/>,
    /// rebuilding the slot collection through <see cref="CaptureTemplate.Create"/> +
    /// <see cref="CaptureTemplate.FillSlot"/>.
    /// </summary>
    /// <param name="json">The JSON text.</param>
    /// <returns>The rebuilt, reflowed template.</returns>
    /// <exception cref="InvalidDataException">The JSON could not be read as a project.</exception>
    public static CaptureTemplate Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        // A literal "null" document deserializes to null and is reported as InvalidDataException.
        // Malformed JSON throws JsonException instead.
        var dto = JsonSerializer.Deserialize<GuideProjectDto>(json, Options)
                  ?? throw new InvalidDataException("The guide file could not be read.");

        // Create the template with exactly as many slots as the guide has steps, then fill each one.
        var template = CaptureTemplate.Create(dto.Kind, dto.Steps.Count);
        template.Title = dto.Title;
        template.Width = dto.Width;
        template.Columns = dto.Columns;
        template.SlotHeight = dto.SlotHeight;

        // The bound on Slots.Count guards in case Create makes fewer slots than requested.
        for (int i = 0; i < dto.Steps.Count && i < template.Slots.Count; i++)
        {
            var step = dto.Steps[i];
            if (!string.IsNullOrWhiteSpace(step.ImagePath))
            {
                template.FillSlot(i, step.ImagePath!, step.Heading, step.Caption);
            }
        }

        // Reflow runs after layout properties and fills are set, so geometry reflects the loaded
        // values.
        template.Reflow();

        return template;
    }

    /// <summary>Serializes <paramref name="template"/> and writes it to <paramref name="path"/>.</summary>
    /// <param name="template">The template to save.</param>
    /// <param name="path">Destination file path.</param>
    public static void Save(CaptureTemplate template, string path) =>
        File.WriteAllText(path, Serialize(template));

    /// <summary>
    /// Reads a project file from <paramref name="path"/> and rebuilds it into a
    /// <see cref="CaptureTemplate"/> — the inverse of <see cref="Save"/>.
    /// </summary>
    /// <param name="path">Source file path.</param>
    /// <returns>The rebuilt, reflowed template.</returns>
    public static CaptureTemplate Load(string path) => Deserialize(File.ReadAllText(path));

    private sealed record GuideProjectDto
    {
        /// <summary>
        /// SchemaVersion is written but not checked on load. Missing properties take their
        /// defaults, e.g. an empty Steps list.
        /// </summary>
        public int SchemaVersion { get; init; }
        public TemplateKind Kind { get; init; }
        public string Title { get; init; } = string.Empty;
        public int Width { get; init; }
        public int Columns { get; init; }
        public float SlotHeight { get; init; }
        public List<GuideStepDto> Steps { get; init; } = new();
    }

    private sealed record GuideStepDto
    {
        public string? ImagePath { get; init; }
        public string? Heading { get; init; }
        public string? Caption { get; init; }
    }
}
