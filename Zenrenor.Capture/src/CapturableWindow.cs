using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture;

/// <summary>A window (or, from <see cref="IWindowEnumerator.ElementAt"/>, a control inside one) that can be captured.</summary>
public sealed record CapturableWindow
{
    public nint Handle { get; init; }

    /// <summary>The window's frame as the platform reports it.</summary>
    public PhysicalRect Bounds { get; init; }

    /// <summary>What is drawn on screen, without invisible resize borders; empty when unknown.</summary>
    public PhysicalRect VisibleBounds { get; init; }

    public string? Title { get; init; }

    public string? ProcessName { get; init; }

    public string? ExecutablePath { get; init; }

    /// <summary>True for a control found by <see cref="IWindowEnumerator.ElementAt"/> rather than a top-level window.</summary>
    public bool IsUiElement { get; init; }

    /// <summary>The platform's name for the kind of control, when <see cref="IsUiElement"/>.</summary>
    public string? ElementType { get; init; }
}
