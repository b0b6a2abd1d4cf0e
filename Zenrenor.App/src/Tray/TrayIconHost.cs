using Avalonia.Controls;
using Avalonia.Threading;
using Zenrenor.App.Settings;
using Zenrenor.Core.Presets;
using SkiaSharp;

namespace Zenrenor.App.Tray;

/// <summary>
/// Owns the tray icon and refills its one menu whenever settings, the update notice, the crash line
/// or the said line change. Menu work happens on the UI thread.
/// </summary>
public sealed class TrayIconHost : IDisposable
{
    private readonly SettingsStore _settings;

    private readonly Func<IReadOnlyList<CapturePreset>> _presets;

    private readonly TrayCommands _commands;

    /// <summary>
    /// This same NativeMenu stays attached to the icon. Fill clears and refills it.
    /// </summary>
    private readonly NativeMenu _menu = new();

    private TrayIcon? _icon;

    private TrayUpdateNotice? _update;
    private string? _crash;
    private string? _said;

    private bool _disposed;

    public TrayIconHost(
        SettingsStore settings,
        Func<IReadOnlyList<CapturePreset>> presets,
        TrayCommands commands)
    {
        _settings = settings;
        _presets = presets;
        _commands = commands;
        // Unsubscribed in Dispose, because the store's event would otherwise keep this host
        // reachable.
        _settings.Changed += OnSettingsChanged;
    }

    public void Show()
    {
        _icon = new TrayIcon
        {
            Icon = BuildIcon(),
            ToolTipText = "ScreenSnip",
            IsVisible = true,
            Menu = _menu,
        };
        _icon.Clicked += (_, _) => _commands.ShowBar();
        Rebuild();
    }

    private void OnSettingsChanged(object? sender, AppSettings e)
    {
        // Posted because Changed may be raised off the UI thread, and Rebuild touches native menu
        // items.
        Dispatcher.UIThread.Post(Rebuild);
    }

    public void ShowUpdateReady(TrayUpdateNotice? notice)
    {
        // May be called from any thread; one marshal point serves every caller.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyUpdateNotice(notice);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyUpdateNotice(notice));
        }
    }

    /// <summary>
    /// Removes the notice only when it is still <i>that</i> notice, so a newer notice is not
    /// taken down by an older one.
    /// </summary>
    public void ClearUpdateNoticeIf(string expected)
    {
        // A match goes through ShowUpdateReady, so the removal is still applied on the UI thread.
        if (_update?.MenuText == expected)
        {
            ShowUpdateReady(null);
        }
    }

    public void ShowCrashNotice(string sentence)
    {
        // Same marshalling as ShowUpdateReady: fatal-exception handlers run wherever the crash was.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _crash = sentence;
            Rebuild();
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                _crash = sentence;
                Rebuild();
            });
        }
    }

    /// <summary>
    /// A sentence shown as a disabled line at the top of the tray menu until it is replaced or
    /// cleared.
    /// </summary>
    public void Say(string sentence)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            _said = sentence;
            Rebuild();
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                _said = sentence;
                Rebuild();
            });
        }
    }

    /// <summary>Clears <paramref name="expected"/> only if it is still the line on display —
    /// a later sentence must not be taken down by an earlier one.</summary>
    public void ClearSaidIf(string expected)
    {
        if (_said == expected)
        {
            Say(null!);
        }
    }

    private void ApplyUpdateNotice(TrayUpdateNotice? notice)
    {
        _update = notice;
        // The tooltip carries the notice too, so it is seen without opening the menu.
        if (_icon is not null && !_disposed)
        {
            _icon.ToolTipText = notice is null ? "ScreenSnip" : $"ScreenSnip - {notice.MenuText}";
        }
        Rebuild();
    }

    private void Rebuild()
    {
        // Before Show or after Dispose, state is still recorded but nothing is drawn. The Rebuild
        // in Show picks the state up later.
        if (_icon is null || _disposed)
        {
            return;
        }
        Fill(_menu);
    }

    /// <summary>
    /// Builds the menu as native items. The tray's menu is attached once, so its tree is filled
    /// in place rather than swapped out.
    /// </summary>
    internal NativeMenu BuildMenu() => Fill(new NativeMenu());

    private NativeMenu Fill(NativeMenu menu)
    {
        menu.Items.Clear();
        var settings = _settings.Current;
        var presets = _presets();

        // Above everything else, because it is the one thing a user is waiting for.
        var update = _update;
        if (update is not null)
        {
            menu.Add(Item(update.MenuText, () => _commands.ApplyUpdate?.Invoke()));
            menu.Add(new NativeMenuItemSeparator());
        }

        // Also above the action list: a fault must be said here, because this is the menu the
        // user is looking at.
        var crash = _crash;
        // This line is clickable and runs the support-file command, so it appears only when that
        // command exists.
        if (crash is not null && _commands.SaveSupportFile is not null)
        {
            menu.Add(Item(crash, _commands.SaveSupportFile));
            menu.Add(new NativeMenuItemSeparator());
        }

        // Shown here until the next sentence replaces or clears it.
        var said = _said;
        // Null or empty means no line and no separator.
        if (said is { Length: > 0 })
        {
            menu.Add(new NativeMenuItem(said) { IsEnabled = false });
            menu.Add(new NativeMenuItemSeparator());
        }

        // Primary runs when the item is clicked, over the presets read when the menu was built.
        menu.Add(Item("Capture now", () => _commands.Capture(Primary(presets))));
        menu.Add(new NativeMenuItemSeparator());

        var all = new NativeMenu();
        foreach (var preset in presets)
        {
            // Captured per entry.
            var captured = preset;
            // An empty binding is absent, not a trailing tab.
            var label = preset.Hotkey is { IsEmpty: false } key ? $"{preset.Name}\t{key}" : preset.Name;
            all.Add(Item(label, () => _commands.Capture(captured)));
        }
        menu.Add(new NativeMenuItem("Presets") { Menu = all });

        menu.Add(Item("Repeat last region", _commands.RepeatLastRegion));
        menu.Add(new NativeMenuItemSeparator());

        menu.Add(new NativeMenuItem("Recent captures") { Menu = BuildRecentMenu(settings) });
        menu.Add(new NativeMenuItemSeparator());

        // Each only when it is wired, so the number of things here is real rather than aspirational.
        if (_commands.OpenEditor is not null)
        {
            menu.Add(Item("Open the editor", _commands.OpenEditor));
        }
        if (_commands.OpenGallery is not null)
        {
            menu.Add(Item("Open the library\tCtrl+Shift+G", _commands.OpenGallery));
        }
        menu.Add(Item("Make a guide from captures…", _commands.MakeGuide));
        menu.Add(Item("Batch process captures…", _commands.BatchProcess));
        if (_commands.GrabText is not null)
        {
            menu.Add(Item("Grab the text from a capture…", _commands.GrabText));
        }
        if (_commands.RecoverRollingBuffer is not null)
        {
            menu.Add(Item("Recover the rolling buffer\tCtrl+Shift+B", _commands.RecoverRollingBuffer));
        }
        if (_commands.RecordScreen is not null)
        {
            menu.Add(Item("Record the screen", _commands.RecordScreen));
        }
        if (_commands.RecoverRecordings is not null)
        {
            menu.Add(Item("Recover interrupted recordings", _commands.RecoverRecordings));
        }
        if (_commands.ShowRecordingControls is not null)
        {
            menu.Add(Item("Show recording controls", _commands.ShowRecordingControls));
        }
        if (_commands.StopRecording is not null)
        {
            menu.Add(Item("Stop recording\tShift+F10", _commands.StopRecording));
        }

        menu.Add(new NativeMenuItemSeparator());

        if (_commands.CheckForUpdate is not null)
        {
            menu.Add(Item("Check for updates…", _commands.CheckForUpdate));
        }
        if (_commands.DeveloperShot is not null)
        {
            menu.Add(Item("Photograph every window\tCtrl+Alt+Shift+F12", _commands.DeveloperShot));
        }
        if (_commands.SaveSupportFile is not null)
        {
            menu.Add(Item("Save a support file for MITERIO", _commands.SaveSupportFile));
        }
        if (_commands.SendFeedback is not null)
        {
            menu.Add(Item("Tell us what is wrong...", _commands.SendFeedback));
        }
        menu.Add(Item("Settings…", _commands.OpenSettings));
        menu.Add(Item("Quit ScreenSnip", _commands.Quit));
        return menu;
    }

    private NativeMenu BuildRecentMenu(AppSettings settings)
    {
        var menu = new NativeMenu();
        if (settings.Recent.Count == 0)
        {
            menu.Add(new NativeMenuItem("Nothing captured yet") { IsEnabled = false });
        }
        else
        {
            // Only the first ten entries, in the order the settings keep them.
            foreach (var recent in settings.Recent.Take(10))
            {
                // Copied to a local so each item opens its own file.
                var path = recent.Path;
                menu.Add(Item($"{recent.FileName}\t{Ago(recent.Taken)}", () => _commands.OpenCapture(path)));
            }
        }
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Open captures folder", _commands.OpenCapturesFolder));
        return menu;
    }

    private static NativeMenuItem Item(string header, Action run)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>
    /// The preset the tray's obvious action uses: the one with the id "all-in-one", else the first.
    /// </summary>
    private static CapturePreset Primary(IReadOnlyList<CapturePreset> presets) =>
        presets.FirstOrDefault(p => p.Id == "all-in-one") ?? presets[0];

    private static string Ago(DateTimeOffset when)
    {
        var span = DateTimeOffset.UtcNow - when;
        // Under 60 s gives "just now". Under an hour gives whole minutes, truncated, so 119 s is
        // "1 min ago". Under a day gives whole hours. Older entries show the local date, such as
        // "3 Mar".
        return span.TotalSeconds < 60 ? "just now"
            : span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalHours < 24 ? $"{(int)span.TotalHours} h ago"
            : when.ToLocalTime().ToString("d MMM");
    }

    /// <summary>
    /// The brand mark, 64×64: the embedded resource, else a mark drawn in code rather than throwing.
    /// </summary>
    private static WindowIcon BuildIcon()
    {
        // The name must match the manifest resource exactly. A mismatch falls back to the drawn
        // mark without any error.
        if (typeof(TrayIconHost).Assembly.GetManifestResourceStream("Zenrenor.App.Assets.brand-mark-64.png") is { } stream)
        {
            return new WindowIcon(stream);
        }
        return new WindowIcon(DrawFallbackMark());
    }

    /// <summary>A dark rounded square with a red dot, the size the tray draws.</summary>
    private static Stream DrawFallbackMark()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Premul));
        // The canvas is disposed before the snapshot so the drawing is complete in the bitmap.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using var surface = new SKPaint { Color = new SKColor(0x1B, 0x1D, 0x22), IsAntialias = true };
            canvas.DrawRoundRect(SKRect.Create(2, 2, 60, 60), 14, 14, surface);
            using var dot = new SKPaint { Color = new SKColor(0xE5, 0x48, 0x4A), IsAntialias = true, Style = SKPaintStyle.Fill };
            canvas.DrawCircle(32, 32, 16, dot);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        // Copied out because the encoded data is disposed when the method returns. Position is
        // reset so WindowIcon reads from the start.
        var copy = new MemoryStream();
        encoded.SaveTo(copy);
        copy.Position = 0;
        return copy;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _settings.Changed -= OnSettingsChanged;
        if (_icon is not null)
        {
            _icon.IsVisible = false;
            _icon.Dispose();
            // Cleared so that Rebuild and ApplyUpdateNotice skip the icon from now on.
            _icon = null;
        }
    }
}
