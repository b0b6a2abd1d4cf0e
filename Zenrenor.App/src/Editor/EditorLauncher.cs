using Avalonia.Controls;
using Avalonia.Threading;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.App.Editor;

/// <summary>Opens and tracks the editor windows and the tool styles they share.</summary>
public static class EditorLauncher
{
    /// <summary>
    /// The tool defaults and last-used "sticky" sizes. Seeded from settings the
    /// first time the shell is available.
    /// </summary>
    public static StyleLibrary Styles
    {
        get
        {
            // Seeding is deferred to the first read because the shell may not exist yet when the
            // static fields initialise.
            LoadToolDefaults();
            return SharedStyles;
        }
    }

    /// <summary>
    /// Builds the process-wide library from the saved styles. Every change
    /// saves the library and schedules a save of the last-used tool styles.
    /// </summary>
    private static StyleLibrary LoadSharedStyles()
    {
        StyleLibrary styles = StyleLibrary.CreateDefault();
        try
        {
            StyleSerialisation.LoadLibraryInto(styles, StylesPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { /* no saved styles yet */ }
        // Both handlers are attached after loading, so reading the saved file neither re-saves it
        // nor schedules a save.
        styles.Changed += (_, _) => SaveSharedStyles();
        styles.Changed += (_, _) => ScheduleLastUsedSave();
        return styles;
    }

    /// <summary>
    /// Where the shared styles are kept between sessions. Static initialisers run in file order,
    /// so this stands before SharedStyles, which reads it.
    /// </summary>
    public static string StylesPath { get; set; } =
        Zenrenor.Core.AppPaths.Roaming("styles.json");

    /// <summary>The one place the "last used" style library gets used.</summary>
    private static readonly StyleLibrary SharedStyles = LoadSharedStyles();

    /// <summary>The shared library's quiet window, as a TimeSpan for the debounce timer.</summary>
    internal static TimeSpan LastUsedSaveQuiet = TimeSpan.FromSeconds(1.5);

    /// <summary>Pending "last used tool styles" save (reset on each mutation while coalescing).</summary>
    private static DispatcherTimer? _lastUsedSaveDebounce;

    /// <summary>
    /// Debounces "last used tool styles" writes: each mutation restarts the
    /// quiet window, and the save runs once it has passed.
    /// </summary>
    private static void ScheduleLastUsedSave()
    {
        // Each mutation discards the previous timer and starts a fresh one, so five changes 0.5 s
        // apart produce one save, 1.5 s after the last change.
        _lastUsedSaveDebounce?.Stop();
        var timer = new DispatcherTimer { Interval = LastUsedSaveQuiet };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // A Tick from a timer that has since been replaced must not clear the newer pending
            // one, so the field is only cleared when it still points at this timer.
            if (ReferenceEquals(_lastUsedSaveDebounce, timer))
                _lastUsedSaveDebounce = null;
            RememberLastUsedStyles();
        };
        _lastUsedSaveDebounce = timer;
        timer.Start();
    }

    /// <summary>
    /// Writes any pending "last used tool styles" immediately and stops the
    /// debounce timer.
    /// </summary>
    internal static void FlushLastUsedSave()
    {
        // The field is cleared only after a tick, so a timer that was stopped but not yet replaced
        // can still be held here; IsEnabled tells a pending save apart from one that already ran.
        DispatcherTimer? pending = _lastUsedSaveDebounce;
        if (pending is null || !pending.IsEnabled)
            return;
        // Stopping before writing keeps the timer from firing later and writing the same styles a
        // second time.
        pending.Stop();
        RememberLastUsedStyles();
    }
    private static Core.Captures.WatermarkTemplateBook LoadWatermarkTemplates()
    {
        IReadOnlyList<Core.Captures.WatermarkTemplate> saved =
            SnapApplication.Shell?.Settings.Current.WatermarkTemplates ?? Array.Empty<Core.Captures.WatermarkTemplate>();
        var book = new Core.Captures.WatermarkTemplateBook(saved);
        book.Changed += (_, _) =>
        {
            try
            {
                // Update runs inside the Changed handler, so each template change writes the whole
                // list; a copy is stored rather than the live book.
                SnapApplication.Shell?.Settings.Update(current => current with
                {
                    WatermarkTemplates = new System.Collections.Generic.List<Core.Captures.WatermarkTemplate>(book.All),
                });
            }
            catch (IOException) { /* a locked settings file must not cost the editor the template */ }
        };
        return book;
    }
    /// <summary>
    /// Saved watermark templates, kept across sessions. Loaded on first use rather than with the
    /// static fields, which may run before the shell exists and would then find no saved list.
    /// </summary>
    public static Core.Captures.WatermarkTemplateBook WatermarkTemplates => _watermarkTemplates ??= LoadWatermarkTemplates();
    private static Core.Captures.WatermarkTemplateBook? _watermarkTemplates;

    /// <summary>Colours picked with the eyedropper, kept across sessions. Loaded on first use, as the templates are.</summary>
    public static PickedColourBook PickedColours => _pickedColours ??= LoadPickedColours();
    private static PickedColourBook? _pickedColours;

    private static PickedColourBook LoadPickedColours()
    {
        IReadOnlyList<Core.Styles.PickedColour> saved =
            SnapApplication.Shell?.Settings.Current.PickedColours ?? Array.Empty<Core.Styles.PickedColour>();
        var book = new PickedColourBook(saved);
        book.Changed += (_, _) =>
        {
            // As with templates, each palette change rewrites the full list as a copy.
            try { SnapApplication.Shell?.Settings.Update(current => current with { PickedColours = new List<Core.Styles.PickedColour>(book.All) }); }
            catch (IOException) { /* a locked settings file must not cost the editor the palette */ }
        };
        return book;
    }

    /// <summary>
    /// Seeds the tool defaults from settings, once; every window created from
    /// here afterwards shares one library and one set of last-used sizes.
    /// </summary>
    internal static bool _defaultsLoaded;

    private static void LoadToolDefaults()
    {
        if (_defaultsLoaded) return;
        SnapShell? shellRef = SnapApplication.Shell;
        // Without a shell the flag stays false, so a later access retries once settings exist
        // instead of leaving the defaults unseeded for the whole run.
        if (shellRef is null) return;
        // The flag is set before seeding, so a re-entrant call from a Changed handler raised
        // during seeding returns at once.
        _defaultsLoaded = true;
        var defaults = new Dictionary<Core.Tools.ToolKind, Core.Styles.AnnotationStyle>();
        foreach (KeyValuePair<string, Core.Styles.AnnotationStyle> stored in shellRef.Settings.Current.ToolDefaults)
        {
            // Keys that no longer name a ToolKind are skipped rather than failing the whole load;
            // matching ignores case.
            if (Enum.TryParse<Core.Tools.ToolKind>(stored.Key, ignoreCase: true, out Core.Tools.ToolKind tool))
                defaults[tool] = stored.Value;
        }
        // Defaults already loaded from styles.json (where the quick-style tray saves them) are kept
        // over those in settings, so seeding does not wipe them.
        foreach ((Core.Tools.ToolKind tool, Core.Styles.AnnotationStyle style) in SharedStyles.Defaults)
            defaults[tool] = style;
        SharedStyles.SeedDefaults(defaults);

        var lastUsed = new Dictionary<Core.Tools.ToolKind, Core.Styles.AnnotationStyle>();
        foreach (KeyValuePair<string, Core.Styles.AnnotationStyle> stored in shellRef.Settings.Current.LastUsedToolStyles)
        {
            if (Enum.TryParse<Core.Tools.ToolKind>(stored.Key, ignoreCase: true, out Core.Tools.ToolKind tool))
                lastUsed[tool] = stored.Value;
        }
        SharedStyles.SeedLastUsed(lastUsed);
    }

    /// <summary>
    /// Persists the last-used style of every tool to settings, keyed by the
    /// tool's name.
    /// </summary>
    public static void RememberLastUsedStyles()
    {
        SnapShell? shellRef = SnapApplication.Shell;
        if (shellRef is null) return;
        // An empty map is never written, so a run that used no tool keeps the styles saved by
        // earlier runs.
        if (SharedStyles.LastUsed.Count == 0) return;
        Dictionary<string, Core.Styles.AnnotationStyle> map =
            SharedStyles.LastUsed.ToDictionary(p => p.Key.ToString(), p => p.Value);
        shellRef.Settings.Update(current => current with { LastUsedToolStyles = map });
    }

    /// <summary>
    /// Saves an edited default in the shared library and persists the tool
    /// defaults to settings.
    /// </summary>
    public static void SaveToolDefault(Zenrenor.Core.Tools.ToolKind tool, Zenrenor.Core.Styles.AnnotationStyle style, float sizedAt = 0)
    {
        LoadToolDefaults();
        SharedStyles.SetDefault(tool, style, sizedAt);
        PersistToolDefaults();
    }

    /// <summary>
    /// Restores a tool's default to its factory value, for every open window.
    /// </summary>
    public static void ResetToolDefault(ToolKind tool)
    {
        LoadToolDefaults();
        SharedStyles.ClearDefault(tool);
        PersistToolDefaults();
    }

    private static void PersistToolDefaults()
    {
        SnapShell? shellRef = SnapApplication.Shell;
        if (shellRef is null) return;
        Dictionary<string, Core.Styles.AnnotationStyle> map =
            SharedStyles.Defaults.ToDictionary(p => p.Key.ToString(), p => p.Value);
        shellRef.Settings.Update(current => current with { ToolDefaults = map });
    }

    private static void SaveSharedStyles()
    {
        try { StyleSerialisation.SaveLibrary(SharedStyles, StylesPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { /* unsaved styles are a nuisance, not a failure */ }
    }

    private static readonly List<EditorWindow> Windows = new();

    /// <summary>
    /// Subscribes once to newly recorded captures, so every open window's
    /// filmstrip is re-listed on the UI thread when one lands.
    /// </summary>
    private static void WatchForNewCaptures()
    {
        // The flag keeps later windows from adding further handlers, which would refresh every
        // strip once per handler.
        if (_watchingForNewCaptures) return;
        var shellRef = SnapApplication.Shell; if (shellRef is null) return;
        _watchingForNewCaptures = true;
        // The event can be raised off the UI thread, so the refresh is posted to it.
        shellRef.CaptureRecorded += (_, _) => Dispatcher.UIThread.Post(RefreshEveryStrip);
    }
    private static bool _watchingForNewCaptures;

    /// <summary>Re-lists the recent captures in every open window.</summary>
    public static void RefreshEveryStrip()
    {
        IReadOnlyList<FilmstripEntry> entries = RecentEntries();
        // A copy is iterated because a refresh can close a window, and its Closed handler removes
        // it from Windows.
        foreach (EditorWindow w in Windows.ToList())
        {
            try { w.RefreshRecent(entries); } catch (Exception) { /* a closing window has no strip left */ }
        }
    }

    /// <summary>Every window that is currently open, in creation order.</summary>
    public static IReadOnlyList<EditorWindow> OpenWindows => Windows;

    /// <summary>
    /// Opens the editor for a capture that already exists on disk.
    /// </summary>
    public static EditorWindow? Open(string imagePath, CaptureMetadata? metadata)
    {
        CaptureDocument? document = LoadDocumentOrSidecar(imagePath, metadata);
        return document is null ? null : Show(document);
    }

    /// <summary>
    /// Opens a .snapx project directly, keeping its annotations, tags and
    /// share history.
    /// </summary>
    public static EditorWindow? OpenProject(string projectPath)
    {
        try
        {
            return Show(SnapxFormat.Load(projectPath));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Opens the editor for an already-loaded document.</summary>
    public static EditorWindow Show(CaptureDocument document)
    {
        // The filmstrip callback needs the window, but the window needs the callback to be
        // constructed; the callback reads created only after construction, when it is set.
        EditorWindow? created = null;
        var window = new EditorWindow(document, Styles, RecentEntries(),
                                      entry => OpenFromFilmstrip(created!, entry), TagServices.Tags);
        created = window;
        window.Closed += (_, _) =>
        {
            // Removing first keeps strip refreshes from reaching a window whose document is about
            // to be disposed.
            Windows.Remove(window);
            RememberLastUsedStyles();
            // Detaching before disposing the document stops a later shared-style change from
            // reaching a closed window.
            window.DetachFromSharedStyles();
            window.Session.Document.Dispose();
        };
        Windows.Add(window);
        WatchForNewCaptures();
        window.Show();
        return window;
    }

    /// <summary>
    /// Opens a capture in an existing editor window rather than a new one,
    /// when there is one. The preferred window wins when it may be replaced,
    /// else the most recently opened one that can; only with no window able
    /// to take the document at all does this open a new one.
    /// </summary>
    public static EditorWindow? OpenInExistingWindow(string imagePath, Core.Captures.CaptureMetadata? metadata = null)
        => OpenInExistingWindow(imagePath, out _, metadata, preferred: null);

    /// <summary>
    /// As <see cref="OpenInExistingWindow(string, Core.Captures.CaptureMetadata?)"/>,
    /// reporting whether the take <i>replaced</i> a window's document or opened
    /// its own window, and honouring a preferred window.
    /// </summary>
    public static EditorWindow? OpenInExistingWindow(string imagePath, out ReuseOutcome outcome,
                                                     Core.Captures.CaptureMetadata? metadata = null,
                                                     EditorWindow? preferred = null)
    {
        // A preferred window that cannot take the document is ignored, not opened in; the fallback
        // is the most recently opened window that can.
        EditorWindow? target = preferred is not null && preferred.CanReplaceDocument
            ? preferred
            : Windows.LastOrDefault(w => w.CanReplaceDocument);
        if (target is null)
        {
            // The outcome is chosen before Open runs, because Open adds the new window to Windows
            // and the count would no longer tell first from later.
            outcome = Windows.Count == 0 ? ReuseOutcome.OpenedFirst : ReuseOutcome.OpenedWindow;
            EditorWindow? created = Open(imagePath, metadata);
            // A load failure overrides the outcome picked above.
            if (created is null) outcome = ReuseOutcome.Failed;
            return created;
        }
        // The synchronous form loads only once a target exists, so a failed load leaves the
        // target's current document in place.
        CaptureDocument? document = LoadDocumentOrSidecar(imagePath, metadata);
        if (document is null) { outcome = ReuseOutcome.Failed; return null; }
        target.LoadDocument(document);
        if (target.WindowState == Avalonia.Controls.WindowState.Minimized)
            target.WindowState = Avalonia.Controls.WindowState.Normal;
        target.Activate();
        outcome = ReuseOutcome.Replaced;
        return target;
    }

    /// <summary>Thread-safe form of <see cref="OpenInExistingWindow(string, Core.Captures.CaptureMetadata?)"/>.</summary>
    public static void OpenInExistingWindowOnUiThread(string imagePath, Core.Captures.CaptureMetadata? metadata = null,
                                                      EditorWindow? preferred = null)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenInExistingWindowAsync(imagePath, metadata, preferred));

    private static SkiaSharp.SKBitmap? DecodeOrNull(string imagePath)
    {
        try { return File.Exists(imagePath) ? SkiaSharp.SKBitmap.Decode(imagePath) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static CaptureDocument? LoadDocumentOrSidecar(string imagePath, CaptureMetadata? metadata)
    {
        // A .snapx path is loaded as a project and never decoded as an image; a failed load
        // returns null with no image fallback.
        if (string.Equals(Path.GetExtension(imagePath), ".snapx", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                CaptureDocument project = SnapxFormat.Load(imagePath);
                // Metadata stored in the project wins; the caller's metadata only fills a gap.
                if (project.Metadata is null) project.Metadata = metadata;
                return project;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                                             or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                return null;
            }
        }

        string sidecarPath = Path.ChangeExtension(imagePath, ".snapx");
        if (File.Exists(sidecarPath))
        {
            try
            {
                CaptureDocument annotated = SnapxFormat.Load(sidecarPath);
                // The sidecar may hold another source path; the document is pointed at the image
                // actually opened.
                annotated.SourcePath = imagePath;
                if (annotated.Metadata is null) annotated.Metadata = metadata;
                return annotated;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                                             or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                /* an unreadable sidecar falls back to the bare image */
            }
        }

        // Reached for plain images and also when the sidecar could not be read.
        var decoded = DecodeOrNull(imagePath);
        if (decoded is null) return null;
        return new CaptureDocument(decoded, metadata) { SourcePath = imagePath };
    }

    /// <summary>
    /// Loads the capture behind an editor open --- the .snapx project or the
    /// loose image plus its .snapx sidecar, whichever exists --- on the thread
    /// pool, without creating the window.
    /// </summary>
    public static Task<CaptureDocument?> LoadDocumentOrSidecarAsync(string imagePath, CaptureMetadata? metadata)
        => Task.Run(() => LoadDocumentOrSidecar(imagePath, metadata));

    /// <summary>
    /// Opens the editor for a capture that already exists on disk, without
    /// blocking the calling thread on the decode. Only the load runs off the
    /// calling thread; the window is created and shown after it.
    /// </summary>
    public static async Task<EditorWindow?> OpenAsync(string imagePath, CaptureMetadata? metadata)
    {
        CaptureDocument? document = await LoadDocumentOrSidecarAsync(imagePath, metadata).ConfigureAwait(true);
        return document is null ? null : Show(document);
    }

    /// <summary>
    /// Loads the capture into an existing editor window rather than opening a new
    /// one, without blocking the calling thread on the decode
    /// (<see cref="OpenInExistingWindow(string, Core.Captures.CaptureMetadata?)"/>
    /// is the synchronous form).
    /// </summary>
    public static async Task<EditorWindow?> OpenInExistingWindowAsync(string imagePath,
                                                                      CaptureMetadata? metadata = null,
                                                                      EditorWindow? preferred = null)
    {
        // Unlike the synchronous form, this loads first and picks the target after the await, so
        // the choice reflects windows opened or closed during the decode.
        CaptureDocument? document = await LoadDocumentOrSidecarAsync(imagePath, metadata).ConfigureAwait(true);
        if (document is null) return null;
        EditorWindow? target = preferred is not null && preferred.CanReplaceDocument
            ? preferred
            : Windows.LastOrDefault(w => w.CanReplaceDocument);
        if (target is null) return Show(document);
        target.LoadDocument(document);
        if (target.WindowState == Avalonia.Controls.WindowState.Minimized)
            target.WindowState = Avalonia.Controls.WindowState.Normal;
        target.Activate();
        return target;
    }

    /// <summary>Thread-safe form of <see cref="OpenAsync"/>.</summary>
    public static void OpenOnUiThread(string imagePath, CaptureMetadata? metadata)
        => Dispatcher.UIThread.Post(() => OpenAsync(imagePath, metadata));

    /// <summary>
    /// Opens the home window: a restored draft if there is one, else the most
    /// recent capture that still opens, else the welcome document.
    /// </summary>
    public static EditorWindow OpenHome()
    {
        EditorWindow? working = RestoreDrafts();
        if (working is not null) return working;

        foreach (FilmstripEntry entry in RecentEntries())
        {
            // Entries that no longer open are skipped; the welcome document shows only when none
            // opens.
            EditorWindow? opened = Open(entry.Path, null);
            if (opened is not null) return opened;
        }
        return Show(WelcomeDocument.Create());
    }

    /// <summary>Drafts still waiting to be restored in this run (tests).</summary>
    public static int PendingDraftCount => PendingDraftPaths.Count;

    /// <summary>
    /// Drafts a previous run left behind that have not been reopened yet.
    /// </summary>
    private static readonly List<string> PendingDraftPaths = new();

    /// <summary>
    /// Opens the last of the abandoned drafts in the home window and keeps the
    /// rest pending for <see cref="RestoreNextDraft"/>.
    /// </summary>
    private static EditorWindow? RestoreDrafts()
    {
        var drafts = DraftStore.Abandoned();
        if (drafts.Count == 0) return null;

        // Clearing first keeps a second call from restoring drafts queued by an earlier one twice.
        PendingDraftPaths.Clear();
        // Every draft but the last is kept pending; the last is opened now, and RestoreNextDraft
        // takes pending drafts from the end of the list.
        PendingDraftPaths.AddRange(drafts.Take(drafts.Count - 1));
        // If the last draft cannot be opened, the next pending one is tried so the home window
        // still shows a draft when any opens.
        return OpenDraft(drafts[drafts.Count - 1]) ?? RestoreNextDraft();
    }

    /// <summary>
    /// Opens the next pending draft in its own window. A draft that cannot be
    /// opened is skipped and the one after it is tried.
    /// </summary>
    public static EditorWindow? RestoreNextDraft()
    {
        while (PendingDraftPaths.Count > 0)
        {
            string draft = PendingDraftPaths[^1];
            // The path is removed before opening, so a draft that fails is dropped rather than
            // retried forever by the loop.
            PendingDraftPaths.RemoveAt(PendingDraftPaths.Count - 1);
            EditorWindow? opened = OpenDraft(draft);
            if (opened is not null) return opened;
        }
        return null;
    }

    private static EditorWindow? OpenDraft(string draftPath)
    {
        CaptureDocument document;
        try { document = SnapxFormat.Load(draftPath); }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                         or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
        // The draft reopens unsaved, with the draft store owning its file.
        document.ProjectPath = null;
        document.MarkUnsaved();
        DraftStore.Adopt(document, draftPath);
        EditorWindow window = Show(document);
        // The count is read after removal, so it is the number of drafts still waiting.
        window.AnnounceRestoredDraft(PendingDraftPaths.Count);
        Console.Error.WriteLine(
            $"Restored draft: {Path.GetFileName(draftPath)} " +
            $"({document.Annotations.Count} annotation(s), {PendingDraftPaths.Count} more waiting)");
        return window;
    }

    private static IReadOnlyList<FilmstripEntry> RecentEntries()
    {
        var shellRef = SnapApplication.Shell; if (shellRef is null) return Array.Empty<FilmstripEntry>();
        // Pruning first keeps entries removed from the recent list out of the strip.
        shellRef.PruneRecent();
        return shellRef.Settings.Current.Recent
            .Select(r => new FilmstripEntry(r.Path, Path.GetFileName(r.Path)))
            .ToList();
    }

    /// <summary>
    /// Opens another capture from the recent filmstrip, into the window the
    /// user asked from; a window whose document cannot be replaced keeps it,
    /// and the capture opens in a new window instead.
    /// </summary>
    private static async Task OpenFromFilmstrip(EditorWindow owner, FilmstripEntry entry)
    {
        // Null is allowed for owner so an invoke before the window is assigned still opens in a
        // new window.
        if (owner is null || !owner.CanReplaceDocument)
        {
            await OpenAsync(entry.Path, null);
            return;
        }
        CaptureDocument? document = await LoadDocumentOrSidecarAsync(entry.Path, null).ConfigureAwait(true);
        if (document is null) return;
        // The load awaited a pool decode: the user may have meanwhile started
        // work in this window, and swapping the document then would throw
        // that work away.
        if (!owner.CanReplaceDocument) { Show(document); return; }
        owner.LoadDocument(document);
    }
}
