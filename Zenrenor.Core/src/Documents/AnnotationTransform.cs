using System.Text.Json.Serialization;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>Rotation and scale of one annotation about the centre of its own bounds, then a
/// translation. A value: compared and replaced whole, so undo can hold the before and after.</summary>
public readonly record struct AnnotationTransform
{
    public AnnotationTransform()
    {
    }

    public static AnnotationTransform Identity => new();

    /// <summary>Clockwise, in degrees.</summary>
    public float Rotation { get; init; }

    public float ScaleX { get; init; } = 1f;

    public float ScaleY { get; init; } = 1f;

    public float TranslateX { get; init; }

    public float TranslateY { get; init; }

    [JsonIgnore]
    public bool IsIdentity => Rotation == 0f && ScaleX == 1f && ScaleY == 1f && TranslateX == 0f && TranslateY == 0f;

    public AnnotationTransform Translated(float dx, float dy)
        => this with { TranslateX = TranslateX + dx, TranslateY = TranslateY + dy };

    /// <summary>Scale, then rotation, both about <paramref name="pivot"/>, then the translation.</summary>
    public SKMatrix ToMatrix(SKPoint pivot)
    {
        if (IsIdentity) return SKMatrix.Identity;
        return SKMatrix.CreateScale(ScaleX, ScaleY, pivot.X, pivot.Y)
            .PostConcat(SKMatrix.CreateRotationDegrees(Rotation, pivot.X, pivot.Y))
            .PostConcat(SKMatrix.CreateTranslation(TranslateX, TranslateY));
    }
}
