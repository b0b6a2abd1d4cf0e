using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Security;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Tests;

public class SettingsTests
{
    /// <summary>
    /// A reversible protector: XOR with one fixed byte undoes itself, so the same key seals and
    /// unseals the recent list.
    /// </summary>
    private sealed class XorKey : ILibraryKeyProtector
    {
        public byte[] Protect(byte[] key) => key.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] protectedKey) => Protect(protectedKey);
    }

    [Fact]
    public void SavedSettingsComeBackOnTheNextLoadWithRecentPathsSealed()
    {
        var path = Path.Combine(TestApp.Folder(), "settings.json");
        var store = new SettingsStore(path, new XorKey());
        AppSettings? announced = null;
        store.Changed += (_, s) => announced = s;

        var saved = store.Update(s => s with
        {
            StorageFolder = "/home/me/Shots",
            Theme = ThemePreference.Light,
            Recent = [new RecentCapture { Path = "/home/me/Shots/secret-plan.png", Taken = DateTimeOffset.UnixEpoch }],
        });

        Assert.True(saved.Success);
        Assert.Same(store.Current, announced);
        // The recent list is stored sealed, so the captured file's name must not appear in the
        // file's plain text.
        Assert.DoesNotContain("secret-plan", File.ReadAllText(path));
        // A second store over the same file with the same protector must read back every field,
        // sealed ones included.
        var again = new SettingsStore(path, new XorKey());
        Assert.Null(again.LoadMessage);
        Assert.Equal("/home/me/Shots", again.Current.StorageFolder);
        Assert.Equal(ThemePreference.Light, again.Current.Theme);
        Assert.Equal("/home/me/Shots/secret-plan.png", Assert.Single(again.Current.Recent).Path);
        // A copied-away file opens without the key: the rest is kept, the sealed list is empty.
        var elsewhere = new SettingsStore(path);
        Assert.Empty(elsewhere.Current.Recent);
        Assert.Equal("/home/me/Shots", elsewhere.Current.StorageFolder);
    }

    [Fact]
    public void ABrokenGroupAloneGoesBackToDefaultAndAnUnreadableFileIsSetAside()
    {
        var folder = TestApp.Folder();
        var partial = Path.Combine(folder, "partial.json");
        // Only the Bar group fails to parse. StorageFolder in the same file must survive, and the
        // load message must name the failing group.
        File.WriteAllText(partial, """{ "StorageFolder": "/kept", "Bar": { "EdgePosition": "not a number" } }""");
        var store = new SettingsStore(partial);
        Assert.Equal("/kept", store.Current.StorageFolder);
        Assert.Equal(new BarSettings().EdgePosition, store.Current.Bar.EdgePosition);
        Assert.Contains("Bar", store.LoadMessage);

        var broken = Path.Combine(folder, "broken.json");
        // Text that is not JSON at all is moved aside to ".broken" with its bytes intact, and the
        // store starts from defaults.
        File.WriteAllText(broken, "{ this is not json");
        var fresh = new SettingsStore(broken);
        Assert.Equal(string.Empty, fresh.Current.StorageFolder);
        Assert.False(File.Exists(broken));
        Assert.Equal("{ this is not json", File.ReadAllText(broken + ".broken"));
        Assert.Contains(".broken", fresh.LoadMessage);
    }

    [Fact]
    public void AnInvalidChangeIsRefusedAndPoisonedColoursAreHealedOnLoad()
    {
        var path = Path.Combine(TestApp.Folder(), "settings.json");
        var store = new SettingsStore(path);
        // A sliver thickness of 1 is refused, and a refused update writes nothing: the file must
        // still not exist.
        var refused = store.Update(s => s with { Bar = s.Bar with { SliverThickness = 1 } });
        Assert.False(refused.Success);
        Assert.Contains("sliver", refused.Message);
        Assert.False(File.Exists(path));

        var arrow = ToolDefaults.For(ToolKind.Arrow);
        // Every colour is set to default while StrokeWidth is 9. On load the colours must come
        // back from the tool defaults, StrokeWidth must stay 9, and the orange picked for
        // "Rectangle" must be kept.
        var poisoned = arrow with
        {
            Stroke = default, Fill = default, FillGradientTo = default, TextColour = default,
            TextBackground = default, TextOutline = default, Shadow = arrow.Shadow with { Colour = default }, StrokeWidth = 9,
        };
        var picked = arrow with { Stroke = SKColors.Orange };
        Assert.True(store.Update(s => s with
        {
            LastUsedToolStyles = new Dictionary<string, AnnotationStyle> { ["Arrow"] = poisoned, ["Rectangle"] = picked },
        }).Success);

        var loaded = new SettingsStore(path).Current.LastUsedToolStyles;
        Assert.Equal(arrow.Stroke, loaded["Arrow"].Stroke);
        Assert.Equal(9, loaded["Arrow"].StrokeWidth);
        Assert.Equal(SKColors.Orange, loaded["Rectangle"].Stroke);
    }

    [Fact]
    public void RebrandMigrationMovesStoredPathsUnderTheNewRootOnly()
    {
        var settings = new AppSettings
        {
            StorageFolder = "/old/Shots",
            Recent =
            [
                new RecentCapture { Path = "/old/Shots/a.png", Taken = DateTimeOffset.UnixEpoch },
                new RecentCapture { Path = "/old/Shots2/b.png", Taken = DateTimeOffset.UnixEpoch },
            ],
        };

        // Paths under "/old" are moved to "/new". "/old/Shots2" is also under "/old", so it moves
        // as well. A path elsewhere and an empty folder stay as they are.
        var moved = RebrandSettingsMigration.MoveStoredPaths(settings, "/old", "/new");

        Assert.Equal("/new/Shots", moved.StorageFolder);
        Assert.Equal(["/new/Shots/a.png", "/new/Shots2/b.png"], moved.Recent.Select(r => r.Path));
        Assert.Equal("/elsewhere/c.png", RebrandSettingsMigration.MoveStoredPaths(
            settings with { Recent = [new RecentCapture { Path = "/elsewhere/c.png", Taken = default }] }, "/old", "/new").Recent[0].Path);
        Assert.Equal(string.Empty, RebrandSettingsMigration.MoveStoredPaths(new AppSettings(), "/old", "/new").StorageFolder);
    }
}

/// <summary>Stands in for the platform's global hotkey registrar: refuses the keys in <see cref="Taken"/>.</summary>
internal sealed class HotkeysStandIn : IHotkeyService
{
    public Dictionary<string, (Hotkey Key, Action Run)> Live { get; } = [];
    public HashSet<Hotkey> Taken { get; } = [];
    public List<string> Unregistered { get; } = [];

    public IReadOnlyCollection<HotkeyRegistration> Registrations => [];

    public HotkeyRegistration Register(string actionId, Hotkey hotkey, Action callback)
    {
        // A refused key never enters Live, so Live holds only registrations that would be active.
        var refused = Taken.Contains(hotkey);
        if (!refused) Live[actionId] = (hotkey, callback);
        return new HotkeyRegistration
        {
            ActionId = actionId, Hotkey = hotkey,
            Status = refused ? HotkeyStatus.AlreadyTaken : HotkeyStatus.Active,
            Detail = refused ? "held by another program" : null,
        };
    }

    public void Unregister(string actionId)
    {
        Live.Remove(actionId);
        // Every call is logged, even for an id absent from Live, so a test can count unregisters
        // after a refused registration.
        Unregistered.Add(actionId);
    }

    public void Dispose() { }
}

public class ShortcutTests
{
    private static readonly Hotkey CtrlShift7 = new(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.D7);
    private static readonly Hotkey PrintScreen = new(HotkeyModifiers.None, HotkeyKey.PrintScreen);

    [AvaloniaFact]
    public void SavedPresetsAndActionsAreBoundAndTheirKeysRunThem()
    {
        var hotkeys = new HotkeysStandIn();
        var binder = new ShortcutBinder(hotkeys);
        var ran = new List<string>();
        binder.AddAction("open-gallery", "Open the gallery", CtrlShift7, () => ran.Add("gallery"));

        var bound = binder.BindAll(new AppSettings().EffectivePresets, p => ran.Add(p.Id));

        Assert.All(bound, b => Assert.True(b.IsActive));
        // There is one binding for each default preset that has a hotkey, plus the one added
        // action.
        Assert.Equal(CapturePreset.Defaults.Count(p => p.Hotkey is not null) + 1, bound.Count);
        // Invoking the stored callbacks stands in for key presses. The order in ran shows each key
        // reached its own handler.
        hotkeys.Live["region-clipboard"].Run();
        hotkeys.Live["open-gallery"].Run();
        Assert.Equal(["region-clipboard", "gallery"], ran);
    }

    [AvaloniaFact]
    public void OverridesReplaceOrSwitchOffKeysAndRebindingLeavesNothingStale()
    {
        var hotkeys = new HotkeysStandIn();
        var binder = new ShortcutBinder(hotkeys);
        var presets = CapturePreset.Defaults;
        binder.BindAll(presets, _ => { });
        var remapped = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Alt, HotkeyKey.R);

        // A remap replaces the preset's key. A default Hotkey switches the preset off, which must
        // also release the registration left by the first BindAll.
        var bound = binder.BindAll(presets, _ => { }, new Dictionary<string, Hotkey>
        {
            ["region-clipboard"] = remapped,
            ["all-in-one"] = default,
        });

        Assert.Equal(remapped, bound.Single(b => b.Id == "region-clipboard").Hotkey);
        Assert.DoesNotContain(bound, b => b.Id == "all-in-one");
        Assert.False(hotkeys.Live.ContainsKey("all-in-one"));
        Assert.Contains("all-in-one", hotkeys.Unregistered);
        // Live and bound match in size, so the rebind left no stale registration behind.
        Assert.Equal(bound.Count, hotkeys.Live.Count);

        // Without a hotkey service, each preset with a key is still listed but reported
        // Unavailable.
        var none = new ShortcutBinder(null).BindAll(presets, _ => { });
        Assert.All(none, b => Assert.Equal(HotkeyStatus.Unavailable, b.Status));
        Assert.Equal(presets.Count(p => p.Hotkey is not null), none.Count);
    }

    [AvaloniaFact]
    public void ATakenKeyFallsBackToItsAlternateAndIsNamedWhenNoneIsFree()
    {
        // PrintScreen is refused, so the binder moves on to the next free key in the alternates.
        // The detail still names the taken key.
        var hotkeys = new HotkeysStandIn { Taken = { PrintScreen } };
        var binder = new ShortcutBinder(hotkeys);
        var alternate = new Hotkey(HotkeyModifiers.Control, HotkeyKey.PrintScreen);
        var also = new Hotkey(HotkeyModifiers.Alt, HotkeyKey.PrintScreen);
        binder.AddAction("snip", "Snip", PrintScreen, () => { }, [PrintScreen, alternate]);

        var moved = Assert.Single(binder.BindAll([], _ => { }));
        Assert.True(moved.IsActive);
        Assert.Equal(alternate, moved.Hotkey);
        Assert.Contains("PrintScreen is taken by another program", moved.Detail);

        // Re-adding "snip" replaces it. With every alternate taken, the binding reports the
        // requested key and flags the PrintScreen refusal.
        hotkeys.Taken.Add(alternate);
        hotkeys.Taken.Add(also);
        binder.AddAction("snip", "Snip", PrintScreen, () => { }, [alternate, also]);
        var refused = Assert.Single(binder.BindAll([], _ => { }));
        Assert.Equal(PrintScreen, refused.Hotkey);
        Assert.True(refused.IsPrintScreenRefused);

        // A remap is honoured exactly: no alternate stands in for it.
        var kept = Assert.Single(binder.BindAll([], _ => { }, new Dictionary<string, Hotkey> { ["snip"] = also }));
        Assert.Equal(also, kept.Hotkey);
        Assert.False(kept.IsActive);
    }

    [AvaloniaFact]
    public void CheckNamesAClashAndRefusesABareKey()
    {
        var binder = new ShortcutBinder(new HotkeysStandIn());
        binder.AddAction("open-gallery", "Open the gallery", CtrlShift7, () => { });
        binder.BindAll([], _ => { });

        // A key already held by another action is refused, and the reason names that action. The
        // holder re-checking its own key passes. A bare letter is refused, while a modified
        // letter, a bare function key and the empty key are allowed.
        var clash = binder.Check("record", CtrlShift7);
        Assert.False(clash.IsAllowed);
        Assert.Contains("Open the gallery", clash.Reason);
        Assert.True(binder.Check("open-gallery", CtrlShift7).IsAllowed);
        Assert.False(binder.Check("record", new Hotkey(HotkeyModifiers.None, HotkeyKey.G)).IsAllowed);
        Assert.True(binder.Check("record", new Hotkey(HotkeyModifiers.Alt, HotkeyKey.G)).IsAllowed);
        Assert.True(binder.Check("record", new Hotkey(HotkeyModifiers.None, HotkeyKey.F9)).IsAllowed);
        Assert.True(binder.Check("record", default).IsAllowed);
    }

    [AvaloniaFact]
    public void EscapeIsHeldOnlyForTheCountdownAndLetGoOnce()
    {
        var hotkeys = new HotkeysStandIn();
        var pressed = 0;
        // Registers a single Escape hotkey and returns a handle that releases it.
        var hold = new ShortcutBinder(hotkeys).WatchEscapeBriefly(() => pressed++);

        var (key, run) = Assert.Single(hotkeys.Live.Values);
        Assert.Equal(HotkeyKey.Escape, key.Key);
        run();
        // Disposing twice must release only once, so Unregistered holds one entry.
        hold!.Dispose();
        hold.Dispose();
        Assert.Equal(1, pressed);
        Assert.Empty(hotkeys.Live);
        Assert.Single(hotkeys.Unregistered);

        // With Escape taken the call returns null, yet still unregisters, taking the count to 2.
        hotkeys.Taken.Add(key);
        Assert.Null(new ShortcutBinder(hotkeys).WatchEscapeBriefly(() => { }));
        Assert.Equal(2, hotkeys.Unregistered.Count);
    }

    [AvaloniaFact]
    public void ALoneRegionOverlayClosedByTheSystemEndsTheSelectionWithNoRegion()
    {
        using var desktop = new Bitmap(TestApp.Png(TestApp.Folder(), "desktop.png"));
        var overlay = new OverlayWindow(desktop, new PhysicalRect(0, 0, 200, 100), windowProbe: null);
        overlay.Show();

        overlay.Close();
        // Runs the queued dispatcher work so the close handlers finish before Outcome is checked.
        // A system close must complete Outcome with a null region, not leave it pending.
        Dispatcher.UIThread.RunJobs();

        Assert.True(overlay.Outcome.IsCompleted);
        Assert.Null(overlay.Outcome.Result);
    }
}
