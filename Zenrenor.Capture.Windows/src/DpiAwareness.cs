namespace Zenrenor.Capture.Windows;

/// <summary>The DPI awareness in effect on a thread (DPI_AWARENESS), as <see cref="WindowsCapturePlatform.CurrentDpiAwareness"/> reads it.</summary>
public enum DpiAwareness
{
    Unknown,
    Unaware,
    System,
    PerMonitor,

    /// <summary>
    /// Per Monitor v2 is a context, not an awareness of its own: under it a thread reads
    /// DPI_AWARENESS_PER_MONITOR_AWARE, so the two are the same value.
    /// </summary>
    PerMonitorV2 = PerMonitor,
}
