using System.Runtime.Versioning;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Still captures: ScreenCaptureKit first, CoreGraphics beneath it. Only a ScreenCaptureKit
/// result of <see cref="CaptureFailure.Unsupported"/> (what its fallback outcome reports) goes on
/// to CoreGraphics; a refusal or a fail-closed result is returned as it is. Every fallback is logged.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacStillsBackend : ICaptureBackend
{
    private readonly ScreenCaptureKitBackend _primary;
    private readonly CoreGraphicsCaptureBackend _fallback;
    private readonly Action<string> _log;

    public MacStillsBackend(ScreenCaptureKitBackend primary, CoreGraphicsCaptureBackend fallback, Action<string> log)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public string Name => _primary.IsAvailable ? _primary.Name : _fallback.Name;

    public bool IsAvailable => _primary.IsAvailable || _fallback.IsAvailable;

    public int Priority => Math.Max(_primary.Priority, _fallback.Priority);

    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options)
        => Attempt(backend => backend.CaptureRegion(region, options), "region");

    public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options)
        => Attempt(backend => backend.CaptureWindow(windowHandle, options), "window");

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options)
        => Attempt(backend => backend.CaptureDisplay(monitorId, options), "display");

    private CaptureResult Attempt(Func<ICaptureBackend, CaptureResult> capture, string what)
    {
        if (!_primary.IsAvailable)
        {
            _log($"ScreenCaptureKit is not available, so the {what} capture uses CoreGraphics.");
            return capture(_fallback);
        }

        var result = capture(_primary);
        if (result.Success || result.Failure != CaptureFailure.Unsupported) return result;

        _log($"ScreenCaptureKit could not take the {what} capture ({result.Message}); CoreGraphics takes it instead.");
        result.Dispose();
        return capture(_fallback);
    }
}
