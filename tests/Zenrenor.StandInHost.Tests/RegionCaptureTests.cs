using SkiaSharp;
using Zenrenor.App.Settings;
using Zenrenor.Capture;
using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Library;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Security;

namespace Zenrenor.StandInHost.Tests;

/// <summary>The app as the stand-in host wires it, with in-test seams in place of X11, xclip and the Trash.</summary>
public sealed class RegionCaptureTests
{
    [Fact]
    public async Task A_region_capture_lands_in_the_store_the_clipboard_and_the_library()
    {
        string root = Path.Combine(Path.GetTempPath(), "zenrenor-standinhost-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, ".local", "share"));
        Environment.SetEnvironmentVariable(AppPaths.DataRootVariable, root);

        var screen = new FakeScreen();
        var clipboard = new FakeClipboard();
        var settings = new SettingsStore(Path.Combine(root, "settings.json"), new PlainProtector());
        var startup = Program.Wire(settings,
            new Seams(screen, screen, screen, clipboard, clipboard, new FakeShell(), new PlainProtector(),
            (_, _) => Task.FromResult(RecognisedText.Empty)), null);

        var preset = CapturePreset.Defaults.Single(p => p.Destination == (CaptureDestination.Clipboard | CaptureDestination.Folder));
        var routed = await startup.Session.CaptureRegionAsync(new PhysicalRect(10, 20, 64, 48), preset);

        var stored = routed?.Stored;
        Assert.NotNull(stored);
        Assert.StartsWith(root, stored.Path);
        using (var file = SKBitmap.Decode(stored.Path))
        {
            Assert.Equal((64, 48), (file.Width, file.Height));
            Assert.Equal(FakeScreen.Colour, file.GetPixel(5, 5));
        }
        Assert.True(routed!.CopiedToClipboard);
        var copied = Assert.Single(clipboard.Images);
        Assert.Equal((64, 48), copied);
        var row = Program.Library?.GetByPath(stored.Path);
        Assert.NotNull(row);
        Assert.Equal((64, 48), (row.Width, row.Height));
    }

    sealed class FakeScreen : ICaptureBackend, IDisplayTopology, IWindowEnumerator
    {
        public static readonly SKColor Colour = new(30, 120, 200);
        static readonly MonitorInfo Screen = new() { Id = "test", Bounds = new PhysicalRect(0, 0, 800, 600), WorkArea = new PhysicalRect(0, 0, 800, 600), IsPrimary = true };

        public string Name => "test";
        public bool IsAvailable => true;
        public int Priority => 0;
        public IReadOnlyList<MonitorInfo> Monitors => [Screen];
        public PhysicalRect VirtualDesktop => Screen.Bounds;
        public MonitorInfo Primary => Screen;
        public event EventHandler? Changed { add { } remove { } }
        public MonitorInfo? MonitorAt(int x, int y) => Screen;
        public void Refresh() { }

        public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options)
        {
            var bitmap = new SKBitmap(region.Width, region.Height);
            bitmap.Erase(Colour);
            return CaptureResult.Ok(bitmap, new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow, Mode = options.Mode, Width = region.Width, Height = region.Height, MonitorId = Screen.Id, CaptureBackend = Name
            });
        }

        public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options) => CaptureResult.Fail(CaptureFailure.WindowGone, "none");
        public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options) => CaptureRegion(Screen.Bounds, options);
        public IReadOnlyList<CapturableWindow> GetTopLevelWindows() => [];
        public IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner) => [];
        public CapturableWindow? WindowAt(int x, int y) => null;
        public CapturableWindow? ElementAt(int x, int y) => null;
        public CapturableWindow? GetForegroundWindow() => null;
        public bool BlocksCapture(nint window) => false;
    }

    sealed class FakeClipboard : IClipboardService, IImageClipboard
    {
        public List<(int, int)> Images { get; } = [];
        public void SetText(string text) { }
        public ClipboardResult SetImage(SKBitmap bitmap, string? filePath = null)
        {
            Images.Add((bitmap.Width, bitmap.Height));
            return ClipboardResult.Ok("image/png");
        }
        ClipboardOutcome IImageClipboard.SetImage(SKBitmap bitmap, string? filePath) => SetImage(bitmap, filePath).Outcome;
        public SKBitmap? GetImage() => null;
    }

    sealed class FakeShell : IShellIntegration
    {
        public RecycleResult SendToRecycleBin(string path) => RecycleResult.Recycled;
        public void RevealInFileManager(string path) { }
        public void OpenWithDefaultApplication(string path) { }
    }

    sealed class PlainProtector : ILibraryKeyProtector
    {
        public byte[] Protect(byte[] key) => key;
        public byte[] Unprotect(byte[] protectedKey) => protectedKey;
    }
}
