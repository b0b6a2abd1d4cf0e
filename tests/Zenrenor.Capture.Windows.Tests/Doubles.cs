using System.Reflection;
using SkiaSharp;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Windows.Tests;

/// <summary>
/// Test double for a capture backend. It counts captures, availability probes and discards so tests
/// can check how often the code under test used it. Answer and Probe decide what each call returns.
/// </summary>
internal sealed class StubBackend(string name, int priority) : ICaptureBackend, IBackendCapabilities, ICapturePreparer
{
    public Func<CaptureResult> Answer { get; set; } = () => Ok(new SKBitmap(4, 4));
    public Func<bool> Probe { get; set; } = () => true;
    public bool CanCaptureWindows { get; set; } = true;
    public bool LastFailureWasTransient { get; set; }
    public int Calls { get; private set; }
    public int Probes { get; private set; }
    public int Discards { get; private set; }

    public static CaptureResult Ok(SKBitmap bitmap) => CaptureResult.Ok(bitmap, new CaptureMetadata
    {
        CreatedUtc = DateTimeOffset.UtcNow, Mode = CaptureMode.Region, Width = bitmap.Width, Height = bitmap.Height,
    });

    public static CaptureResult Fail(CaptureFailure failure) => CaptureResult.Fail(failure, failure.ToString());

    public string Name => name;
    public int Priority => priority;
    /// <summary>
    /// Every read of IsAvailable counts as a probe, including reads that only check availability.
    /// </summary>
    public bool IsAvailable { get { Probes++; return Probe(); } }
    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options) { Calls++; return Answer(); }
    public CaptureResult CaptureWindow(nint windowHandle, CaptureOptions options) { Calls++; return Answer(); }
    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options) { Calls++; return Answer(); }
    public void PrepareRegion(PhysicalRect region, CaptureOptions options) { }
    public void PrepareWhereTheNextCaptureIsLikelyToLand(CaptureOptions options) { }
    public void DiscardPrepared() => Discards++;
}

internal sealed class Page
{
    private readonly SKBitmap _content = new(48, 600);

    public Page()
    {
        for (var y = 0; y < _content.Height; y++)
            for (var x = 0; x < _content.Width; x++)
            {
                // Each pixel's colour is mixed from both x and y, so rows differ from one another
                // and scroll overlap can be matched by content.
                var h = (uint)((x * 73856093) ^ (y * 19349663)) * 2654435761u;
                _content.SetPixel(x, y, new SKColor((byte)h, (byte)(h >> 8), (byte)(h >> 16)));
            }
    }

    public int ViewHeight { get; } = 120;
    public int Offset { get; set; }
    /// <summary>
    /// With 600 content rows and a 120-row view, the offset runs 0..480.
    /// </summary>
    public int MaxOffset => _content.Height - ViewHeight;

    public SKBitmap Grab()
    {
        // ExtractSubset shares the page's pixels. The copy returned below is independent, so later
        // Offset changes cannot alter a frame already handed out.
        using var view = new SKBitmap();
        _content.ExtractSubset(view, new SKRectI(0, Offset, _content.Width, Offset + ViewHeight));
        return view.Copy();
    }
}

/// <summary>
/// Routes every call on a proxied interface to Handler, passing the method name and arguments. Out
/// values are set by writing into args, and the int returned is the call's result code, 0 by
/// default.
/// </summary>
public class ComFake : DispatchProxy
{
    public Func<string, object?[], int> Handler { get; set; } = (_, _) => 0;

    public static T Create<T>(Func<string, object?[], int> handler)
    {
        var proxy = DispatchProxy.Create<T, ComFake>();
        ((ComFake)(object)proxy!).Handler = handler;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => Handler(method!.Name, args!);
}
