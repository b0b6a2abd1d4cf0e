using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop;

/// <summary>
/// What the recording edits need to cross into the worker process and back.
/// </summary>
internal static class CaptureActions
{
    /// <summary>
    /// Writes a <see cref="VideoEditPlan"/> as its source length and kept ranges, in ticks, and reads
    /// it back through the plan's own trim and cut, so a plan the worker receives is one the plan
    /// itself would accept.
    /// </summary>
    internal sealed class EditPlanConverter : JsonConverter<VideoEditPlan>
    {
        private sealed record Shape(long SourceTicks, long[][] Kept);

        public override VideoEditPlan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var shape = JsonSerializer.Deserialize<Shape>(ref reader)
                ?? throw new JsonException("An edit plan was empty.");
            if (shape.Kept is not { Length: > 0 } kept || kept.Any(k => k is not { Length: 2 }))
            {
                throw new JsonException("An edit plan must keep at least one range.");
            }

            try
            {
                var plan = VideoEditPlan.Whole(TimeSpan.FromTicks(shape.SourceTicks))
                    .Trim(TimeSpan.FromTicks(kept[0][0]), TimeSpan.FromTicks(kept[^1][1]));
                // Every gap between two kept ranges is a cut.
                for (var i = 1; i < kept.Length; i++)
                {
                    plan = plan.Cut(TimeSpan.FromTicks(kept[i - 1][1]), TimeSpan.FromTicks(kept[i][0]));
                }
                return plan;
            }
            catch (ArgumentException ex)
            {
                throw new JsonException("An edit plan could not be rebuilt: " + ex.Message, ex);
            }
        }

        public override void Write(Utf8JsonWriter writer, VideoEditPlan value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, new Shape(
                value.SourceDuration.Ticks,
                value.Kept.Select(k => new[] { k.Start.Ticks, k.End.Ticks }).ToArray()));
    }
}
