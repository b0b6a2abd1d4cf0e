using Zenrenor.Core.Geometry;
using Zenrenor.Core.Input;

namespace Zenrenor.Capture;

/// <summary>
/// Drives the target window's native scrolling so the caller can capture it frame by frame.
/// Acquire a session positioned over the point you want scrolled (target coordinates), then
/// scroll with it and capture the window between steps.
/// </summary>
public interface IScrollDriver
{
    string Name { get; }
    /// <summary>
    /// x and y are in target coordinates. The session then scrolls whatever sits under that point.
    /// </summary>
    IScrollSession? Acquire(int x, int y);
}
