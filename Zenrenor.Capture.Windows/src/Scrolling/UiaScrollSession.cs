using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Scrolls an element through its UI Automation ScrollPattern, so the application moves its own view
/// and reports where it is. Positions are the pattern's scroll percentages as fractions of 0..1.
///
/// <para>
/// The pattern speaks in percent, the caller in pixels: the element's own box is taken as the
/// viewport and the view size (the visible share of the content) gives the content's length, so a
/// request in pixels becomes a percentage and the percentage actually reached becomes pixels again.
/// </para>
/// </summary>
internal sealed class UiaScrollSession : IScrollSession
{
    private readonly IUIAutomationElement _element;
    private readonly IUIAutomationScrollPattern _pattern;
    private readonly bool _scrollsHorizontally;
    private readonly double _originalHorizontal;
    private readonly double _originalVertical;
    private bool _disposed;

    private UiaScrollSession(
        IUIAutomationElement element,
        IUIAutomationScrollPattern pattern,
        bool scrollsHorizontally,
        double originalHorizontal,
        double originalVertical)
    {
        _element = element;
        _pattern = pattern;
        _scrollsHorizontally = scrollsHorizontally;
        _originalHorizontal = originalHorizontal;
        _originalVertical = originalVertical;
    }

    /// <summary>
    /// A session over <paramref name="pattern"/>, or null when the element does not scroll vertically or
    /// does not say where it is scrolled to.
    /// </summary>
    public static IScrollSession? TryCreate(IUIAutomationElement element, IUIAutomationScrollPattern pattern)
    {
        if (pattern.GetCurrentVerticallyScrollable(out var vertical) != 0 || !vertical) return null;
        if (pattern.GetCurrentVerticalScrollPercent(out var verticalPercent) != 0 || verticalPercent < 0) return null;

        // Horizontal scrolling is optional; an element that cannot report it is treated as unable to.
        var originalHorizontal = Uia.UIA_ScrollPatternNoScroll;
        var horizontal = pattern.GetCurrentHorizontallyScrollable(out var scrollsHorizontally) == 0 && scrollsHorizontally
            && pattern.GetCurrentHorizontalScrollPercent(out originalHorizontal) == 0 && originalHorizontal >= 0;

        return new UiaScrollSession(element, pattern, horizontal, originalHorizontal, verticalPercent);
    }

    /// <inheritdoc/>
    public bool HasDeterministicPosition => true;

    /// <inheritdoc/>
    public bool CanScrollHorizontally => _scrollsHorizontally;

    /// <inheritdoc/>
    public double? VerticalPosition => Percent(horizontal: false) / 100;

    /// <inheritdoc/>
    public double? HorizontalPosition => _scrollsHorizontally ? Percent(horizontal: true) / 100 : null;

    /// <inheritdoc/>
    public bool IsAtVerticalEnd => Percent(horizontal: false) is not { } percent || percent >= 100;

    /// <inheritdoc/>
    public bool IsAtHorizontalEnd => !_scrollsHorizontally || Percent(horizontal: true) is not { } percent || percent >= 100;

    /// <inheritdoc/>
    /// <remarks>
    /// The distance is derived from percentages and the element's box, which may include headers or
    /// scroll bars, so it is never offered as a measurement.
    /// </remarks>
    public bool LastScrollDistanceIsTrusted => false;

    /// <inheritdoc/>
    public int ScrollVertical(int requestedPixels) => Scroll(requestedPixels, horizontal: false);

    /// <inheritdoc/>
    public int ScrollHorizontal(int requestedPixels) => _scrollsHorizontally ? Scroll(requestedPixels, horizontal: true) : 0;

    /// <inheritdoc/>
    public void RestoreOriginalPosition()
    {
        // NoScroll leaves an axis where it is.
        _pattern.SetScrollPercent(_scrollsHorizontally ? _originalHorizontal : Uia.UIA_ScrollPatternNoScroll, _originalVertical);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Marshal.ReleaseComObject(_pattern);
        Marshal.ReleaseComObject(_element);
    }

    private int Scroll(int requestedPixels, bool horizontal)
    {
        if (requestedPixels == 0 || Percent(horizontal) is not { } before) return 0;

        var range = ScrollablePixels(horizontal);
        if (range <= 0) return 0;

        // Example: 300 pixels over a 3000-pixel scrollable range is 10 percent.
        var target = Math.Clamp(before + (requestedPixels * 100.0 / range), 0, 100);
        var result = horizontal
            ? _pattern.SetScrollPercent(target, Uia.UIA_ScrollPatternNoScroll)
            : _pattern.SetScrollPercent(Uia.UIA_ScrollPatternNoScroll, target);
        if (result != 0 || Percent(horizontal) is not { } after) return 0;

        return (int)Math.Round((after - before) * range / 100);
    }

    /// <summary>The current scroll percentage of one axis, or null when the element cannot say.</summary>
    private double? Percent(bool horizontal)
    {
        var result = horizontal
            ? _pattern.GetCurrentHorizontalScrollPercent(out var percent)
            : _pattern.GetCurrentVerticalScrollPercent(out percent);
        return result == 0 && percent >= 0 ? percent : null;
    }

    /// <summary>
    /// How far, in pixels, the content reaches past the viewport on one axis: the viewport divided by
    /// the visible share, less the viewport. Zero when the element does not say.
    /// </summary>
    private double ScrollablePixels(bool horizontal)
    {
        if (_element.GetCurrentBoundingRectangle(out var box) != 0) return 0;

        var result = horizontal
            ? _pattern.GetCurrentHorizontalViewSize(out var viewSize)
            : _pattern.GetCurrentVerticalViewSize(out viewSize);
        if (result != 0 || viewSize <= 0 || viewSize >= 100) return 0;

        var viewport = horizontal ? box.Width : box.Height;
        return viewport * ((100 / viewSize) - 1);
    }
}
