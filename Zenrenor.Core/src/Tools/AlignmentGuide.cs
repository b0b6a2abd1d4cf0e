namespace Zenrenor.Core.Tools;

/// <summary>
/// One alignment guide, in canvas coordinates: the position of a snap line and the span along which it
/// is drawn.
///
/// <para>
/// For a <see cref="Vertical"/> guide the position is an x and the span runs along y; for a horizontal one
/// it is a y and the span runs along x.
/// </para>
/// </summary>
public readonly record struct AlignmentGuide(bool Vertical, float Position, float From, float To);
