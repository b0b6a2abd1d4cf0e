using SkiaSharp;
using Zenrenor.App.Settings;
using Zenrenor.Capture;
using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Library;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Security;

namespace Zenrenor.StandInHost.Tests;

/// <summary>The app as the stand-in host wires it, with in-test seams in place of X11, xclip and the Trash.</summary>
public sealed class RegionCaptureTests
{
    /// <summary>
    /// This preset goes to both the clipboard and the folder, so one capture exercises both.
    /// </summary>
    static readonly CapturePreset Preset = CapturePreset.Defaults.Single(p => p.Destination == (CaptureDestination.Clipboard | CaptureDestination.Folder));

    static (string Root, SettingsStore Settings, Zenrenor.App.Services.SnapStartup Startup, FakeClipboard Clipboard) Start()
    {
        // Each test gets a fresh root. HOME, the XDG folders and the data root all point inside
        // it, so settings, the library and usage counters never touch real ones.
        string root = Path.Combine(Path.GetTempPath(), "zenrenor-standinhost-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, ".local", "share"));
        Environment.SetEnvironmentVariable(AppPaths.DataRootVariable, root);

        var screen = new FakeScreen();
        var clipboard = new FakeClipboard();
        var settings = new SettingsStore(Path.Combine(root, "settings.json"), new PlainProtector());
        // The fake screen acts as capture backend, display topology and window enumerator.
        // Recognition always returns empty text.
        return (root, settings, Program.Wire(settings,
            new Seams(screen, screen, screen, clipboard, clipboard, new FakeShell(), new PlainProtector(),
            (_, _) => Task.FromResult(RecognisedText.Empty)), null), clipboard);
    }

    [Fact]
    public async Task A_region_capture_lands_in_the_store_the_clipboard_the_library_and_the_usage_counts()
    {
        var (root, _, startup, clipboard) = Start();
        var routed = await startup.Session.CaptureRegionAsync(new PhysicalRect(10, 20, 64, 48), Preset);

        var stored = routed?.Stored;
        Assert.NotNull(stored);
        Assert.StartsWith(root, stored.Path);
        using (var file = SKBitmap.Decode(stored.Path))
        {
            Assert.Equal((64, 48), (file.Width, file.Height));
            // The fill colour shows the pixels came from the fake backend.
            Assert.Equal(FakeScreen.Colour, file.GetPixel(5, 5));
        }
        Assert.True(routed!.CopiedToClipboard);
        var copied = Assert.Single(clipboard.Images);
        Assert.Equal((64, 48), copied);
        var row = Program.Library?.GetByPath(stored.Path);
        Assert.NotNull(row);
        Assert.Equal((64, 48), (row.Width, row.Height));
        // Exactly one capture is counted under today's UTC date.
        Assert.Equal(1, UsageCounters.Read().ByDay[DateTime.UtcNow.ToString("yyyy-MM-dd")]);
    }

    [Fact]
    public async Task The_watermark_switched_on_in_settings_stamps_the_next_capture()
    {
        var (_, settings, startup, _) = Start();
        settings.Update(s => s with { Watermark = new WatermarkPreset { Enabled = true, Text = "DRAFT" } });

        var routed = await startup.Session.CaptureRegionAsync(new PhysicalRect(0, 0, 200, 100), Preset);

        using var file = SKBitmap.Decode(routed!.Stored!.Path);
        // The watermark leaves at least one pixel differing from the fill colour.
        Assert.Contains(file.Pixels, p => p != FakeScreen.Colour);
    }

    [Fact]
    public async Task An_automatic_tagging_rule_tags_the_next_matching_capture()
    {
        var (_, _, startup, _) = Start();
        // Recognition returns empty text here, so the only "invoice" available is the fake
        // backend's window title.
        AutoTagSettings.BesideDatabase(Program.Library!.DatabasePath).Save([new AutoTagRule { WhenTextContains = "invoice", ApplyTag = "Billing" }]);

        var routed = await startup.Session.CaptureRegionAsync(new PhysicalRect(0, 0, 20, 10), Preset);

        Assert.Contains("Billing", Program.Library.GetByPath(routed!.Stored!.Path)!.Tags);
    }

    [Fact]
    public async Task A_capture_taken_while_this_program_is_in_front_does_not_name_it_as_the_source()
    {
        var (_, _, startup, _) = Start();
        // Foreground is static, so it is reset in finally to keep it from leaking into other
        // tests.
        FakeScreen.Foreground = new CapturableWindow { Title = "Overlay", ProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName };
        try
        {
            var routed = await startup.Session.CaptureRegionAsync(new PhysicalRect(0, 0, 20, 10), Preset);

            Assert.Null(routed!.Stored!.Metadata.SourceApplication);
        }
        finally
        {
            FakeScreen.Foreground = null;
        }
    }

    sealed class FakeScreen : ICaptureBackend, IDisplayTopology, IWindowEnumerator
    {
        public static CapturableWindow? Foreground;
        public static readonly SKColor Colour = new(30, 120, 200);
        /// <summary>
        /// A single 800×600 primary monitor, with the work area equal to the bounds.
        /// </summary>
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
            // The bitmap is the region's size filled with Colour, so the stored file's size equals
            // the region.
            var bitmap = new SKBitmap(region.Width, region.Height);
            bitmap.Erase(Colour);
            return CaptureResult.Ok(bitmap, new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow, Mode = options.Mode, Width = region.Width, Height = region.Height, MonitorId = Screen.Id, CaptureBackend = Name,
                WindowTitle = "Quarterly invoice"
            });
        }

        public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options) => CaptureResult.Fail(CaptureFailure.WindowGone, "none");
        public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options) => CaptureRegion(Screen.Bounds, options);
        public IReadOnlyList<CapturableWindow> GetTopLevelWindows() => [];
        public IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner) => [];
        public CapturableWindow? WindowAt(int x, int y) => null;
        public CapturableWindow? ElementAt(int x, int y) => null;
        public CapturableWindow? GetForegroundWindow() => Foreground;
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
        /// <summary>
        /// Returns the key unchanged, so settings and library keys are stored as they are.
        /// </summary>
        public byte[] Protect(byte[] key) => key;
        public byte[] Unprotect(byte[] protectedKey) => protectedKey;
    }
}
