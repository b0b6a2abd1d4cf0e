/*
 * Lets the viewer review a finished recording: play it, cut ranges out, trim its ends, transcribe
 * it, draw marks on a frame and write edited copies beside it, without writing to the recording
 * file itself. Each edit is a VideoEditPlan rebuilt from the whole recording by replaying a head
 * trim, a tail trim and the sorted cuts, and ShowRange pushes that plan into the scrubber,
 * readout, chips and cue list. Frame reads, playback opening and re-encoding run on worker
 * threads, and their completions check _closed so late results are disposed. The _running flag,
 * applied through SetBusy, keeps the two saves from overlapping.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Zenrenor.App.Design;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.App.Services;
using Zenrenor.App.Views;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;
using SkiaSharp;

namespace Zenrenor.App.Recording;

public sealed class RecordingReviewWindow : Window
{
    /// <summary>
    /// Number of grab points LoadPreviewAsync asks the current plan for. ShowNearestFrame chooses
    /// only among these, so if they are evenly spread over a two-minute recording they sit ten
    /// seconds apart, and the still preview can be up to about five seconds away from the playhead.
    /// </summary>
    private const int PreviewFrameCount = 12;

    private readonly SnapShell _shell;
    private readonly RecordingEditing _editing;
    private readonly FinishedRecording _recording;
    private readonly Action<string>? _announce;
    /// <summary>
    /// The unedited plan covering the full duration. TryBuildPlan always starts from it and replays
    /// every trim and cut, so an edit that is later removed leaves no trace, and ResetTrim simply
    /// assigns it back.
    /// </summary>
    private readonly VideoEditPlan _whole;

    private readonly IBrush _page;
    private readonly IBrush _surface;
    private readonly IBrush _text;
    private readonly IBrush _textMuted;
    private readonly IBrush _textFaint;
    private readonly IBrush _good;
    private readonly IBrush _bad;
    private readonly IBrush _border;
    private readonly BoxShadows _cardShadow;

    /// <summary>
    /// The three preview images each hold a Bitmap that Replace disposes when a new one is set, so
    /// each image owns what it currently shows.
    /// </summary>
    private readonly Image _preview;
    private readonly TextBlock _previewCaption;
    private readonly Image _previewStart;
    private readonly Image _previewEnd;
    private readonly TextBlock _previewStartCaption;
    private readonly TextBlock _previewEndCaption;
    private readonly VideoScrubber _scrubber;
    private readonly TextBlock _rangeReadout;
    private readonly TextBlock _status;
    private readonly Button _setStart;
    private readonly Button _setEnd;
    private readonly Button _resetTrim;
    private readonly WrapPanel _cutChips;
    private readonly TextBlock _noCutsLabel;
    private readonly Button _trimAndSave;
    private readonly Button _exportGif;
    private readonly Button _copyToClipboard;
    private readonly Button _saveAsIs;
    private readonly Button _play;
    private readonly Button _mute;
    private readonly Button _annotateToggle;
    private readonly StackPanel _annotateTools;
    private readonly Panel _annotateHost;
    private readonly Button _annotateUndo;
    private readonly Button _burnIn;
    private readonly TextBlock _annotateCaption;
    /// <summary>
    /// One button per VideoAnnotateTool value, filled in the constructor; SelectAnnotateTool uses
    /// it to give only the chosen tool the primary style, and SetBusy to disable them all during a
    /// save.
    /// </summary>
    private readonly Dictionary<VideoAnnotateTool, Button> _annotateToolButtons = new();

    /// <summary>
    /// Assigned inside BuildLayout, which the constructor calls before anything reads these; the
    /// null-forgiving initialiser only covers the time before that call.
    /// </summary>
    private Control _annotateSection = null!;
    private Border _annotateFrame = null!;
    /// <summary>
    /// Created on the first Annotate press and kept for the window's life, so later presses only
    /// show the section again and earlier marks survive hiding it. The overlay above the canvas
    /// holds the text box for typing into a Text mark, and _editingText is the mark that box
    /// belongs to.
    /// </summary>
    private VideoAnnotateCanvas? _annotateCanvas;
    private Canvas? _annotateTextOverlay;
    private TextBox? _textEditor;
    private TextObject? _editingText;
    private bool _annotating;
    private readonly Button _captionsToggle;
    private readonly TextBlock _captionsStatus;
    private readonly ProgressBar _captionsProgress;
    private readonly Border _draftNotice;
    private readonly StackPanel _cueList;
    private readonly ScrollViewer _cueScroller;
    private readonly Button _transcribe;
    private readonly Button _deleteTranscript;
    private readonly Button _saveSubtitles;
    private readonly CheckBox _optOut;
    private Control _captionsSection = null!;
    /// <summary>
    /// Null means no transcript has been loaded or made yet, which is what lets ShowCaptionsSection
    /// try the stored one. An empty list is shown like no transcript but stops that reload from
    /// happening.
    /// </summary>
    private IReadOnlyList<TranscriptCue>? _cues;
    private bool _transcribing;
    /// <summary>
    /// Message from the last failed transcription. It is shown as the captions status until a new
    /// run starts, the transcript is deleted, or opt-out is turned on.
    /// </summary>
    private string? _transcribeFailure;
    /// <summary>
    /// Set while code changes the opt-out box itself, so ApplyOptOut ignores the change it raises
    /// instead of writing the setting a second time.
    /// </summary>
    private bool _syncingOptOut;

    /// <summary>
    /// Preview frames from the last completed LoadPreviewAsync, stamped in source time. Each holds
    /// an image that must be disposed when the list is replaced or the window closes.
    /// </summary>
    private readonly List<RecordingFrame> _frames = new();
    /// <summary>
    /// The current edit: ranges of source time that are kept, with ToOutput and ToSource converting
    /// between source time and time in the edited result. It is only ever assigned _whole, a plan
    /// TryBuildPlan built successfully, or a plan handed in by SetPlanForTest.
    /// </summary>
    private VideoEditPlan _plan;

    /// <summary>
    /// Source time where Start here was pressed, waiting for End here. It is cleared when a cut is
    /// added or everything is reset, and kept when a cut is refused.
    /// </summary>
    private TimeSpan? _pendingCutStart;
    /// <summary>
    /// Source-time ranges to remove, kept sorted by start and free of overlaps by MarkCutEnd. The
    /// chip for each cut captures its index, which stays valid because the chips are rebuilt on
    /// every ShowRange.
    /// </summary>
    private readonly List<(TimeSpan Start, TimeSpan End)> _markedCuts = new();
    /// <summary>
    /// Source times where the start and end trim bars were last committed. Null, or a value at the
    /// recording's own ends, means no trim on that side.
    /// </summary>
    private TimeSpan? _headTrim;
    private TimeSpan? _tailTrim;
    /// <summary>
    /// Collects trim-preview requests per handle. A true result from Request is what starts a
    /// ServeTrimPreviewsAsync loop, which takes requests back out through Next until none remain.
    /// </summary>
    private readonly TrimPreviewCoalescer _trimPreviews = new();
    /// <summary>
    /// Set when the window closes. Every awaited read checks it afterwards and disposes what
    /// arrived instead of painting it onto a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while a trim or burn-in is being written. It keeps the two operations from running
    /// together and feeds the enabled state of most controls through SetBusy, ShowRange,
    /// RefreshCaptions and UpdateAnnotateUi.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Created for each trim or burn-in and disposed in its finally block. Pressing the trim button
    /// again while it runs cancels it, and closing the window cancels whatever is running.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;

    /// <summary>
    /// Null until OpenPlaybackAsync succeeds, and for good if the recording cannot be opened; every
    /// use is null-conditional or checked first, so editing works without playback.
    /// </summary>
    private IRecordingPlaybackEngine? _playback;
    /// <summary>
    /// The kept-range start the engine was last sent to after playing into a cut. Position reports
    /// keep arriving from inside the cut until that seek lands, and this value stops each of them
    /// from issuing the same seek again. Explicit picks, play toggles, annotating and going busy
    /// clear it.
    /// </summary>
    private TimeSpan? _skippingTo;
    /// <summary>
    /// True only while the engine's position is being copied into the scrubber, so the scrubber's
    /// own events do not seek the engine back to where it already is.
    /// </summary>
    private bool _syncingScrubberFromEngine;

    /// <summary>
    /// Every output goes to a new file beside the recording; announce, when given, receives short
    /// messages after saves, subtitle writes and Save as is.
    /// </summary>
    public RecordingReviewWindow(
        SnapShell shell,
        RecordingEditing editing,
        FinishedRecording recording,
        Action<string>? announce = null)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(editing);
        ArgumentNullException.ThrowIfNull(recording);

        _shell = shell;
        _editing = editing;
        _recording = recording;
        _announce = announce;
        _whole = VideoEditPlan.Whole(recording.Duration);
        _plan = _whole;

        // Brushes are read from the palette and shared tokens once here and baked into every
        // control built below.
        var palette = DualPalette.Resolve();
        RequestedThemeVariant = palette.Variant;
        _page = palette.Page;
        _surface = Tokens.SurfaceBrush;
        _text = palette.Body;
        _textMuted = palette.Muted;
        _textFaint = palette.Faint;
        _good = palette.Good;
        _bad = palette.Bad;
        _border = Tokens.BorderBrush;
        _cardShadow = Tokens.CardShadow;

        Title = "Review your recording";
        Width = 760;
        Height = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = _page;

        // The main preview is painted from two sources, ShowNearestFrame's still frames and the
        // engine's FrameReady frames, and whichever arrives last is what shows.
        _preview = new Image { Stretch = Stretch.Uniform, MaxHeight = 180 };
        AutomationProperties.SetName(_preview, "The frame nearest the playhead");

        _previewCaption = Caption("Reading the recording…");

        _previewStart = new Image { Stretch = Stretch.Uniform, MaxHeight = 90 };
        AutomationProperties.SetName(_previewStart, "The first frame the trimmed recording would keep");
        _previewEnd = new Image { Stretch = Stretch.Uniform, MaxHeight = 90 };
        AutomationProperties.SetName(_previewEnd, "The last frame the trimmed recording would keep");
        _previewStartCaption = Caption("Starts at 0:00.");
        _previewEndCaption = Caption("Ends at the end.");

        // The scrubber starts on the whole recording; ShowRange later sets its Plan, after which
        // Position is output time and SourcePosition the matching source time.
        _scrubber = new VideoScrubber(_whole);
        SetAccessibleName(
            _scrubber,
            "Recording timeline",
            "Drag, or use the left and right arrow keys, to move the playhead. "
            + "Shift makes each step a tenth of a second; Home and End jump to the ends. "
            + "Drag the two handles on the bar to trim the start or end.");
        // Keeps the two trim handles at least five frames apart: at 30 frames a second that is
        // 5/30, about 0.167 seconds. Math.Max stops a zero or negative frame rate from producing
        // an unusable gap, treating it as one frame a second, which gives five seconds.
        _scrubber.MinimumTrimGap = TimeSpan.FromSeconds(5.0 / Math.Max(1, recording.FramesPerSecond));

        _rangeReadout = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _text
        };

        _status = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = _textMuted
        };

        _setStart = NewButton("Start here");
        _setStart.Click += (_, _) => MarkCutStart();

        _setEnd = NewButton("End here");
        _setEnd.Click += (_, _) => MarkCutEnd();
        SetAccessibleName(_setEnd, "Mark the end of a cut",
            "Finishes the cut you just started, at the playhead. Removes everything between the two marks when you save.");

        _resetTrim = NewButton("Whole recording");
        _resetTrim.Click += (_, _) => ResetTrim();
        SetAccessibleName(_resetTrim, "Keep the whole recording",
            "Removes every marked cut and puts the recording back to its full length.");

        _cutChips = new WrapPanel { Orientation = Orientation.Horizontal };
        SetAccessibleName(_cutChips, "Marked cuts",
            "Each chip is one range that will be removed when you save. Press its X to remove that cut instead.");

        _noCutsLabel = Caption("No cuts marked yet.");

        _trimAndSave = NewButton("Trim and save");
        _trimAndSave.Click += async (_, _) => await TrimAndSaveAsync();

        _exportGif = NewButton("Export as GIF…");
        _exportGif.Click += (_, _) => ShowGifDialog();
        SetAccessibleName(_exportGif, "Export as an animated GIF",
            "Opens the GIF settings, which show what the file will weigh before it is written.");

        _copyToClipboard = NewButton("Copy to clipboard");
        _copyToClipboard.Click += async (_, _) => await CopyToClipboardAsync();
        SetAccessibleName(_copyToClipboard, "Copy the recording to the clipboard",
            "Puts this recording's file on the clipboard, the same as copying it in File Explorer, so it can be pasted into an email, Teams, Slack, or a folder.");

        _saveAsIs = NewButton("Save as is");
        _saveAsIs.Classes.Add("primary");
        _saveAsIs.FontWeight = FontWeight.SemiBold;
        _saveAsIs.Click += (_, _) => SaveAsIs();
        SetAccessibleName(_saveAsIs, "Save as is",
            "Keeps the recording exactly as it was made and shows it in your folder. It is already saved; nothing here can lose it.");

        _play = NewButton("Play");
        // Play and Mute start disabled; OpenPlaybackAsync enables them once an engine exists and
        // leaves them disabled if opening fails.
        _play.IsEnabled = false;
        _play.Click += (_, _) => TogglePlay();
        SetAccessibleName(_play, "Play the recording",
            "Plays the recording from the playhead, with sound if it has any. "
            + "Disabled until the recording has finished opening for playback.");

        _mute = NewButton("Mute");
        _mute.IsEnabled = false;
        _mute.Click += (_, _) => ToggleMute();
        SetAccessibleName(_mute, "Mute",
            "Silences playback without stopping it. Disabled when this recording has no audio to mute, "
            + "or until playback has finished opening.");

        _annotateToggle = NewButton("Annotate");
        _annotateToggle.Click += async (_, _) =>
        {
            // A press while the section is shown only hides it; the canvas and its marks stay for
            // the next press.
            if (_annotating) { ShowAnnotateSection(false); return; }
            await StartAnnotateAsync();
        };
        SetAccessibleName(_annotateToggle, "Draw on the paused frame",
            "Pauses playback and lets you draw Pen, Arrow, Circle, Text or Blur marks that "
            + "can be burned permanently into a copy of the recording.");

        _annotateTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // One button per tool, labelled with the enum name; the copied loop value keeps each
        // handler bound to its own tool.
        foreach (var tool in Enum.GetValues<VideoAnnotateTool>())
        {
            var button = NewButton(tool.ToString());
            var captured = tool;
            button.Click += (_, _) => SelectAnnotateTool(captured);
            SetAccessibleName(button, $"{tool} tool", $"Draw with the {tool} tool.");
            _annotateToolButtons[tool] = button;
            _annotateTools.Children.Add(button);
        }
        _annotateHost = new Panel();

        _annotateUndo = NewButton("Undo mark");
        _annotateUndo.IsEnabled = false;
        // Undo goes straight to the canvas; the canvas's Edited event then refreshes the caption
        // and the Undo and Burn buttons.
        _annotateUndo.Click += (_, _) => _annotateCanvas?.UndoLast();
        SetAccessibleName(_annotateUndo, "Undo the last mark", "Removes the most recently drawn mark.");

        _burnIn = NewButton("Burn annotations into video");
        _burnIn.Classes.Add("primary");
        _burnIn.IsEnabled = false;
        _burnIn.Click += async (_, _) => await BurnInAsync();
        SetAccessibleName(_burnIn, "Burn annotations into video",
            "Writes a new recording with every drawn mark permanently baked into the picture, for as long as "
            + "each mark was visible. The original is left exactly as it is. Disabled until at least one "
            + "mark has been drawn.");

        _annotateCaption = Caption("No marks drawn yet.");

        _captionsToggle = NewButton("Captions");
        _captionsToggle.Click += (_, _) => ShowCaptionsSection(!_captionsSection.IsVisible);
        SetAccessibleName(_captionsToggle, "Captions",
            "Shows the transcript of what was said in this recording, and the controls that turn transcription "
            + "off for it or delete the transcript it already has.");

        _captionsStatus = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _text
        };
        SetAccessibleName(_captionsStatus, "Transcription status", null);

        _captionsProgress = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 4, Margin = new Thickness(0, 8, 0, 0) };
        SetAccessibleName(_captionsProgress, "Transcribing", "This recording is being transcribed now.");

        _draftNotice = new Border
        {
            Background = Tokens.WorkspaceBrush,
            BorderBrush = _border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            IsVisible = false,
            Child = new TextBlock
            {
                Text = "Draft — read it before you send it. Speech recognition mishears names, "
                     + "numbers, accents and anyone talking over anyone else.",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _text
            }
        };
        SetAccessibleName(_draftNotice, "This transcript is a draft to review", null);

        _cueList = new StackPanel { Spacing = 2 };
        _cueScroller = new ScrollViewer
        {
            MaxHeight = 120,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _cueList
        };
        SetAccessibleName(_cueScroller, "Transcript", null);

        _transcribe = NewButton("Transcribe this recording");
        _transcribe.Click += async (_, _) => await TranscribeAsync();

        _saveSubtitles = NewButton("Save subtitles…");
        _saveSubtitles.Click += async (_, _) => await SaveSubtitlesAsync();

        _deleteTranscript = NewButton("Delete transcript");
        _deleteTranscript.Click += (_, _) => DeleteTranscript();

        _optOut = new CheckBox { Content = "Never transcribe this recording", Foreground = _text };
        // The box starts from the opt-out note stored beside the recording. The change handler is
        // attached afterwards, so this initial value writes nothing back.
        _optOut.IsChecked = TranscriptionOptOut.IsOptedOut(_recording.Path);
        _optOut.IsCheckedChanged += (_, _) => ApplyOptOut();
        SetAccessibleName(_optOut, "Never transcribe this recording",
            "Stops this one recording being transcribed, now or later, and deletes any transcript it "
            + "already has. Other recordings are unaffected.");

        // Layout is built before ShowRange because ShowRange and RefreshCaptions write into
        // controls BuildLayout places. The scrubber handlers are attached only after this first
        // ShowRange, so nothing raised by the first Plan assignment reaches them.
        Content = BuildLayout();
        ShowRange();

        _scrubber.PositionChanged += (_, _) =>
        {
            // Moves made by playback itself are not the viewer picking a new moment.
            if (_syncingScrubberFromEngine)
            {
                return;
            }

            // Every move by the viewer, even mid-drag, refreshes the still preview; only a move
            // that is not a drag in progress goes on to move the engine.
            ShowNearestFrame();

            if (_scrubber.IsScrubbing)
            {
                return;
            }

            // An explicit pick supersedes any auto-skip in progress, then the engine is
            // moved to match.
            _skippingTo = null;
            _playback?.Seek(_scrubber.SourcePosition ?? TimeSpan.Zero);
        };
        // The released position is passed straight to Seek, as SourcePosition is above, so the
        // engine lands where the drag ended even if no later PositionChanged follows.
        _scrubber.ScrubCommitted += (_, at) =>
        {
            if (_syncingScrubberFromEngine)
            {
                return;
            }

            _skippingTo = null;
            _playback?.Seek(at);
        };
        _scrubber.TrimChanged += (_, e) => OnTrimChanged(e);

        // Both loads start only once the window is open and run unawaited; each checks _closed
        // when it finishes, in case the window shut while it worked.
        Opened += (_, _) =>
        {
            _ = LoadPreviewAsync();
            _ = OpenPlaybackAsync();
        };
        // Closing cancels any running save, drops queued trim previews, stops playback and frees
        // every image the window holds. Work still in flight sees _closed afterwards and frees its
        // own results.
        Closed += (_, _) =>
        {
            _closed = true;
            _operationCancellation?.Cancel();
            _trimPreviews.Clear();
            _playback?.Dispose();
            _annotateCanvas?.ReleaseResources();
            foreach (var held in _frames)
            {
                held.Image?.Dispose();
            }
            _frames.Clear();
        };
    }

    /// <summary>
    /// Both are source time: the start of the first kept range and the end of the last. A plan with
    /// no kept ranges reports zero and the full duration, as if nothing were cut.
    /// </summary>
    internal TimeSpan KeepFrom => _plan.Kept.Count > 0 ? _plan.Kept[0].Start : TimeSpan.Zero;
    internal TimeSpan KeepTo => _plan.Kept.Count > 0 ? _plan.Kept[^1].End : _recording.Duration;

    internal VideoScrubber Scrubber => _scrubber;
    /// <summary>
    /// Replaces the plan directly, bypassing the stored trims and marked cuts, then refreshes
    /// everything that shows it.
    /// </summary>
    internal void SetPlanForTest(VideoEditPlan plan)
    {
        _plan = plan;
        ShowRange();
    }

    internal string RangeText => _rangeReadout.Text ?? string.Empty;
    internal string StatusText => _status.Text ?? string.Empty;
    internal string PreviewCaptionText => _previewCaption.Text ?? string.Empty;
    internal bool HasPreviewImage => _preview.Source is not null;
    internal bool HasTrimStartPreview => _previewStart.Source is not null;
    internal bool HasTrimEndPreview => _previewEnd.Source is not null;
    internal string TrimStartCaptionText => _previewStartCaption.Text ?? string.Empty;
    internal string TrimEndCaptionText => _previewEndCaption.Text ?? string.Empty;
    internal int CutChipCount => _cutChips.Children.Count;
    internal TrimPreviewCoalescer TrimPreviews => _trimPreviews;
    internal bool CanTrim => _trimAndSave.IsEnabled;
    internal Task TrimAndSaveForTest() => TrimAndSaveAsync();
    internal Task CopyToClipboardForTest() => CopyToClipboardAsync();

    internal VideoAnnotateCanvas? AnnotateCanvas => _annotateCanvas;
    internal bool IsAnnotating => _annotating;
    internal bool CanBurnIn => _burnIn.IsEnabled;
    internal Task StartAnnotateForTest() => StartAnnotateAsync();
    internal Task BurnInForTest() => BurnInAsync();

    internal bool IsShowingCaptions => _captionsSection.IsVisible;
    internal string CaptionsStatusText => _captionsStatus.Text ?? string.Empty;
    internal bool IsShowingTranscriptionProgress => _captionsProgress.IsVisible;
    internal bool IsShowingDraftNotice => _draftNotice.IsVisible;
    internal bool IsTranscribing => _transcribing;
    internal int CueRowCount => _cueList.Children.Count;
    internal void ToggleCaptionsForTest() => ShowCaptionsSection(!_captionsSection.IsVisible);
    internal double CaptionsSectionHeight => _captionsSection.DesiredSize.Height;
    internal Control CaptionsSectionForTest => _captionsSection;

    internal void ScrollToCaptionsForTest()
    {
        // The transcript is below what is showing, inside the window's one scrolling
        // column. Asserting about it means getting there, just as the user has to.
        if (Content is not DockPanel dock)
        {
            return;
        }

        var scroller = dock.Children.OfType<ScrollViewer>().FirstOrDefault();
        if (scroller is null)
        {
            return;
        }

        // Scrolls to the bottom: an extent of 1400 with a viewport of 700 gives an offset of 700.
        // A body shorter than the viewport gives a negative difference, which is clamped to 0.
        scroller.Offset = new Vector(0, Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height));
    }

    internal Task TranscribeForTest() => TranscribeAsync();

    internal IReadOnlyList<string> CueTreatments()
    {
        // What the viewer sees on each row: nothing, or what mapping a cue through the edit
        // actually did to it.
        var words = new List<string>();
        foreach (var child in _cueList.Children)
        {
            if (child is not Border { Child: StackPanel row })
            {
                continue;
            }

            var strike = row.Children.OfType<TextBlock>()
                .Any(t => ReferenceEquals(t.TextDecorations, TextDecorations.Strikethrough));
            var badge = row.Children.OfType<Border>()
                .Select(b => (b.Child as TextBlock)?.Text)
                .FirstOrDefault(t => t is not null && t.Length > 0) ?? string.Empty;

            // A row only counts as cut when it has both the Cut badge and struck-through text,
            // matching how CueRow builds a cut row; a row with no badge reads as kept.
            words.Add(badge switch
            {
                "Cut" when strike => "cut",
                "Partly cut" => "partly cut",
                _ => "kept"
            });
        }
        return words;
    }

    internal bool PlaybackReady => _playback is not null;
    internal bool IsPlaying => _playback?.IsPlaying == true;
    internal bool IsMuted => _playback?.Muted == true;
    internal bool PlaybackHasAudio => _playback?.HasAudio == true;
    internal string PlayButtonLabel => _play.Content as string ?? string.Empty;
    internal string MuteButtonLabel => _mute.Content as string ?? string.Empty;

    /// <summary>
    /// Null when nothing is edited; otherwise whatever AsTrim gives, which ShowRange also treats as
    /// possibly null and then describes by its count of kept ranges.
    /// </summary>
    internal TrimPlan? PlannedTrim()
    {
        var current = Edited();
        return current.IsUnedited ? null : current.AsTrim();
    }

    /// <summary>
    /// Frames are read on a worker thread and swapped in on return. Several loads can be in flight
    /// after quick edits, and the one finishing last decides which frames stay.
    /// </summary>
    internal async Task LoadPreviewAsync()
    {
        // Evenly spaced frames; the one nearest the playhead is shown.
        var points = _plan.FrameGrabPoints(PreviewFrameCount);

        IReadOnlyList<RecordingFrame> frames;
        try
        {
            frames = await Task.Run(() => _editing.ReadFrames(_recording, points));
        }
        catch (Exception ex)
        {
            // A read failure only changes the caption; any frames and images from an earlier load
            // stay in place and keep being used.
            CrashLog.Write($"Could not read frames from \"{CrashLog.RedactPath(_recording.Path)}\"", ex, _recording.Path);
            _previewCaption.Text = "The recording could not be read for a preview. Trimming and GIF export still work.";
            return;
        }

        if (_closed)
        {
            foreach (var late in frames)
            {
                late.Image?.Dispose();
            }
            return;
        }

        // The previous frames' images are disposed before the list is replaced. The main preview
        // shows a separate Avalonia Bitmap object, which Replace looks after.
        foreach (var previous in _frames)
        {
            previous.Image?.Dispose();
        }
        _frames.Clear();
        _frames.AddRange(frames);

        if (_frames.Count == 0)
        {
            _previewCaption.Text = "No frames could be read from this recording.";
            return;
        }

        // A new set of frames refreshes both the main preview and the two trim-end previews
        // against the current plan.
        ShowNearestFrame();
        RefreshTrimEndPreviews();
    }

    private void RefreshTrimEndPreviews()
    {
        // The start preview shows the first kept frame; the end preview a frame before
        // the kept end.
        if (_closed || _plan.Kept.Count == 0)
        {
            return;
        }

        // One frame's length, with the rate floored at 1. The end preview looks one frame before
        // the last kept end, since that end is the first instant not kept: at 30 frames a second
        // and a kept end of 10 s it asks for about 9.967 s. A kept span shorter than a frame would
        // fall before the start, so it is clamped there.
        var frame = TimeSpan.FromSeconds(1.0 / Math.Max(1, _recording.FramesPerSecond));
        var start = _plan.Kept[0].Start;
        var kept = _plan.Kept;
        var end = kept[^1].End - frame;
        if (end < start)
        {
            end = start;
        }

        var queued = _trimPreviews.Request(TrimHandle.Start, start);
        // The compound |= on bools does not short-circuit, so the end request is always made even
        // when the start request already returned true; one true is enough to start a single
        // serving loop.
        queued |= _trimPreviews.Request(TrimHandle.End, end);
        if (queued)
        {
            _ = ServeTrimPreviewsAsync();
        }
    }

    internal async Task OpenPlaybackAsync()
    {
        // Opening decodes the first frame synchronously, so it runs off the UI thread, and a
        // recording that cannot be opened leaves every editing control usable.
        IRecordingPlaybackEngine engine;
        try
        {
            engine = await Task.Run(() => _editing.OpenPlayback(_recording));
        }
        catch (Exception ex)
        {
            CrashLog.Write($"Could not open \"{CrashLog.RedactPath(_recording.Path)}\" for playback", ex, _recording.Path);
            SetAccessibleName(_play, "Play the recording",
                "This recording could not be opened for playback. Trimming and GIF export still work.");
            return;
        }

        if (_closed)
        {
            // A window closed while the engine was opening disposes the engine it just received
            // and wires nothing.
            engine.Dispose();
            return;
        }

        // Any earlier engine is disposed before this one replaces it, so two engines are not left
        // open at once.
        _playback?.Dispose();
        _playback = engine;

        // Engine callbacks are posted onto the UI thread. The bitmap handed over is disposed once
        // the post runs, whether or not it was painted, so frames skipped during a scrub do not
        // pile up.
        engine.FrameReady += bitmap => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // While the viewer is holding a moment, a frame still arriving from before
                // must not repaint over it.
                if (!_scrubber.IsScrubbing)
                {
                    Replace(_preview, ToAvalonia(bitmap));
                }
            }
            finally
            {
                bitmap.Dispose();
            }
        });

        engine.PositionChanged += at => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Engine positions are source time; ToOutput gives null for a moment that falls inside
            // a cut.
            var output = _plan.ToOutput(at);
            if (output is null)
            {
                // Playback reached a cut: skip to the next kept piece, or stop at the end.
                var next = _plan.Kept.Where(k => k.Start > at).Select(k => (TimeSpan?)k.Start).FirstOrDefault();
                // Example with kept ranges 0–5 s and 8–12 s: a report at 6 s has no output time
                // and the first kept range in the plan starting after it begins at 8 s, so the
                // engine is sent there once; further reports at 6.03 s and so on match _skippingTo
                // and are ignored. Past 12 s no kept range follows, so playback pauses and the
                // button reads Play again.
                if (next is { } jump)
                {
                    // Seek only once per cut while the engine catches up.
                    if (_skippingTo == jump)
                    {
                        return;
                    }

                    _skippingTo = jump;
                    _playback?.Seek(jump);
                }
                else
                {
                    _playback?.Pause();
                    _play.Content = "Play";
                    SetAccessibleName(_play, "Play the recording", "Plays the recording from the playhead.");
                }
                return;
            }

            // Back inside kept time, so any skip has landed.
            _skippingTo = null;

            if (_scrubber.IsScrubbing)
            {
                return;
            }

            // The flag brackets the assignment so the scrubber's PositionChanged handler treats
            // this as playback moving, not a pick; the finally clears it even if the assignment
            // throws.
            _syncingScrubberFromEngine = true;
            try
            {
                _scrubber.Position = output.Value;
            }
            finally
            {
                _syncingScrubberFromEngine = false;
            }
        });

        // After this point nothing on screen says playback is playing when it is not.
        engine.Ended += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _play.Content = "Play";
            SetAccessibleName(_play, "Play the recording", "Plays the recording from the playhead.");
        });

        // If a save started while the engine was opening, both buttons stay disabled here; SetBusy
        // enables them when the save ends, now that _playback exists. Mute is only enabled for an
        // engine with audio.
        _play.IsEnabled = !_running;
        _mute.IsEnabled = engine.HasAudio && !_running;
        SetAccessibleName(
            _mute,
            "Mute",
            engine.HasAudio ? "Silences playback without stopping it." : "This recording has no audio to mute.");
    }

    /// <summary>
    /// Does nothing before playback has opened. Clearing _skippingTo first means playing again
    /// after a pause inside a cut will skip afresh rather than wait on a seek it thinks is pending.
    /// </summary>
    private void TogglePlay()
    {
        var engine = _playback;
        if (engine is null)
        {
            return;
        }

        _skippingTo = null;
        if (engine.IsPlaying)
        {
            engine.Pause();
            _play.Content = "Play";
            SetAccessibleName(_play, "Play the recording", "Plays the recording from the playhead.");
        }
        else
        {
            engine.Play();
            _play.Content = "Pause";
            SetAccessibleName(_play, "Pause the recording", "Pauses playback where it is.");
        }
    }

    /// <summary>
    /// Flips the engine's mute state and then reads it back for the label and accessible text, so
    /// the button always follows the engine.
    /// </summary>
    private void ToggleMute()
    {
        var engine = _playback;
        if (engine is null)
        {
            return;
        }

        engine.Muted = !engine.Muted;
        _mute.Content = engine.Muted ? "Unmute" : "Mute";
        SetAccessibleName(
            _mute,
            engine.Muted ? "Unmute" : "Mute",
            engine.Muted ? "Turns playback sound back on." : "Silences playback without stopping it.");
    }

    internal VideoEditPlan Edited() => _plan;
    internal int MarkedCutCount => _markedCuts.Count;
    internal IReadOnlyList<(TimeSpan Start, TimeSpan End)> MarkedCutsForTest() => _markedCuts.ToArray();
    internal bool NoCutsLabelVisible => _noCutsLabel.IsVisible;
    internal string NoCutsLabelText => _noCutsLabel.Text ?? string.Empty;

    /// <summary>
    /// Marks in source time from the scrubber's SourcePosition, with a missing position taken as
    /// the start of the recording. Pressing again before End here just moves the pending start.
    /// </summary>
    private void MarkCutStart()
    {
        _pendingCutStart = _scrubber.SourcePosition ?? TimeSpan.Zero;
        Report($"Marking a cut from {Format(_pendingCutStart.Value)}. Move the playhead and press End here to finish it.", good: true);
        ShowRange();
    }

    /// <summary>
    /// Checks run in order before the plan is touched: a pending start must exist, the end must be
    /// after it, and the new range must not overlap an existing cut.
    /// </summary>
    private void MarkCutEnd()
    {
        if (_pendingCutStart is not { } start)
        {
            Report("Press Start here first, to mark where the cut begins.", good: false);
            return;
        }

        // A missing position is taken as the recording's end, so a cut started earlier can still
        // be closed.
        var end = _scrubber.SourcePosition ?? _recording.Duration;
        if (end <= start)
        {
            Report("The end has to be after the start. Move the playhead later first.", good: false);
            return;
        }

        // Ranges act as half-open, so touching is allowed: with 2–4 s already marked, 4–6 s passes
        // because 4 < 4 is false, while 3–6 s is refused because 3 < 4 and 6 > 2.
        if (_markedCuts.Any(cut => start < cut.End && end > cut.Start))
        {
            Report("That range overlaps a cut you already marked. Remove it first, or choose a different range.", good: false);
            return;
        }

        _markedCuts.Add((start, end));
        // Kept in start order so the chips read left to right in time and TryBuildPlan applies
        // cuts in that order.
        _markedCuts.Sort((a, b) => a.Start.CompareTo(b.Start));
        if (!RebuildPlanFromMarkedCuts())
        {
            // The plan refused this cut, so take the add back rather than leave the list
            // and the plan disagreeing.
            _markedCuts.Remove((start, end));
            RebuildPlanFromMarkedCuts();
            Report("That cut would remove everything that is left. Put one of the trim bars back, or choose a shorter range.", good: false);
            ShowRange();
            return;
        }
        // Only a successful add clears the pending start; after a refusal it stays, so the viewer
        // can pick a different end.
        _pendingCutStart = null;
        Report($"Marked {Format(start)} to {Format(end)} for removal — {_markedCuts.Count} " +
               $"cut{(_markedCuts.Count == 1 ? "" : "s")} so far.", good: true);
        ShowRange();
        // The preview frames are re-read from the new plan's grab points.
        _ = LoadPreviewAsync();
    }

    /// <summary>
    /// Called from a chip's remove button with the index it was built with; an out-of-range index
    /// is ignored. The rebuild's result is not checked here, and if it fails _plan stays as it was.
    /// </summary>
    private void RemoveMarkedCut(int index)
    {
        if (index < 0 || index >= _markedCuts.Count)
        {
            return;
        }

        var (start, end) = _markedCuts[index];
        _markedCuts.RemoveAt(index);
        RebuildPlanFromMarkedCuts();
        Report($"Put back {Format(start)} to {Format(end)}.", good: true);
        ShowRange();
        _ = LoadPreviewAsync();
    }

    /// <summary>
    /// Rebuilds from scratch with the current head, tail and cut list, and replaces _plan only when
    /// every step succeeds.
    /// </summary>
    private bool RebuildPlanFromMarkedCuts()
    {
        if (!TryBuildPlan(_headTrim, _tailTrim, _markedCuts, out var plan))
        {
            return false;
        }

        _plan = plan;
        return true;
    }

    /// <summary>
    /// Steps apply in a fixed order: head trim, tail trim, then each cut. On a 60 s recording with
    /// head 5 s, tail 50 s and a cut 20–25 s, 0–5 and 50–60 go first, then 20–25, leaving 5–20 and
    /// 25–50 kept, 40 s in all. An ArgumentException from any Cut abandons the whole build.
    /// </summary>
    private bool TryBuildPlan(
        TimeSpan? head,
        TimeSpan? tail,
        IReadOnlyList<(TimeSpan Start, TimeSpan End)> cuts,
        out VideoEditPlan plan)
    {
        plan = _whole;
        try
        {
            // A head at zero or a tail at the full duration would cut nothing, so those steps are
            // skipped.
            if (head is { } h && h > TimeSpan.Zero)
            {
                plan = plan.Cut(TimeSpan.Zero, h);
            }
            if (tail is { } t && t < _recording.Duration)
            {
                plan = plan.Cut(t, _recording.Duration);
            }
            foreach (var (start, end) in cuts)
            {
                plan = plan.Cut(start, end);
            }
            return true;
        }
        catch (ArgumentException)
        {
            // The caller still holds the last plan that was built properly, so leaving
            // that in place is what a failed edit means.
            plan = _plan;
            return false;
        }
    }

    /// <summary>
    /// Drops every cut, both trims and any half-marked cut at once and goes back to _whole without
    /// rebuilding, then puts the trim bars back at the plan's ends.
    /// </summary>
    private void ResetTrim()
    {
        _markedCuts.Clear();
        _pendingCutStart = null;
        _headTrim = null;
        _tailTrim = null;
        _plan = _whole;
        ShowRange();
        ResetTrimHandlesToPlan();
        _ = LoadPreviewAsync();
    }

    /// <summary>
    /// The central refresh after any plan change: scrubber plan, range readout, chips, the
    /// Trim-and-save state and description, the Start here label, and the cue list, whose Cut and
    /// Partly cut marks depend on the plan.
    /// </summary>
    private void ShowRange()
    {
        _scrubber.Plan = _plan;
        _rangeReadout.Text = _pendingCutStart is { } start
            ? $"Marking a cut from {Format(start)}… — {RangeSentence()}"
            : RangeSentence();

        RebuildCutChips();

        // Trim and save needs an edit and no save running; while busy SetBusy re-enables it
        // afterwards as the cancel button.
        var changed = !_plan.IsUnedited;
        _trimAndSave.IsEnabled = changed && !_running;
        var trim = changed ? _plan.AsTrim() : null;
        SetAccessibleName(
            _trimAndSave,
            "Trim and save a copy",
            !changed
                ? "Nothing is trimmed yet — this would copy the whole recording. "
                  + "Mark a cut with Start here and End here first."
                : trim is not null
                    ? $"Writes a new recording holding only {Format(trim.Start)} to {Format(trim.End)}. "
                      + "The original is left exactly as it is."
                    : $"Writes a new recording holding {_plan.Kept.Count} kept ranges. "
                      + "The original is left exactly as it is.");

        _setStart.Content = _markedCuts.Count > 0 ? "Mark another cut" : "Start here";
        SetAccessibleName(_setStart, _markedCuts.Count > 0 ? "Mark another cut" : "Mark the start of a cut",
            _markedCuts.Count > 0
                ? "Marks the start of a new cut range, separate from the ones already marked."
                : "Marks where a cut begins, at the playhead. Press End here afterwards to finish it.");
        RefreshCaptions();
    }

    /// <summary>
    /// Chips appear in time order: the head trim, each marked cut by start, then the tail trim.
    /// Every remove action rebuilds the plan and refreshes, and a trim chip also resets the bars,
    /// whose positions are output time of the plan being replaced.
    /// </summary>
    private void RebuildCutChips()
    {
        _cutChips.Children.Clear();

        // Same condition TryBuildPlan uses, so a trim chip only appears for a trim that actually
        // changes the plan.
        if (_headTrim is { } head && head > TimeSpan.Zero)
        {
            _cutChips.Children.Add(Chip(
                $"Start trimmed to {Format(head)}",
                $"Undo the trimmed start at {Format(head)}",
                "Puts the beginning of the recording back.",
                () =>
                {
                    _headTrim = null;
                    RebuildPlanFromMarkedCuts();
                    Report("Put the start of the recording back.", good: true);
                    ShowRange();
                    ResetTrimHandlesToPlan();
                    _ = LoadPreviewAsync();
                }));
        }

        for (var index = 0; index < _markedCuts.Count; index++)
        {
            var (start, end) = _markedCuts[index];
            // The for-loop variable is a single shared variable, so each chip's action captures
            // this per-iteration copy instead.
            var cutIndex = index;
            _cutChips.Children.Add(Chip(
                $"{Format(start)}–{Format(end)}",
                $"Remove the cut from {Format(start)} to {Format(end)}",
                "Puts that stretch of the recording back in.",
                () => RemoveMarkedCut(cutIndex)));
        }

        if (_tailTrim is { } tail && tail < _recording.Duration)
        {
            _cutChips.Children.Add(Chip(
                $"End trimmed to {Format(tail)}",
                $"Undo the trimmed end at {Format(tail)}",
                "Puts the end of the recording back.",
                () =>
                {
                    _tailTrim = null;
                    RebuildPlanFromMarkedCuts();
                    Report("Put the end of the recording back.", good: true);
                    ShowRange();
                    ResetTrimHandlesToPlan();
                    _ = LoadPreviewAsync();
                }));
        }

        // Uses null checks rather than the chip conditions, so a stored trim hides the label even
        // if no chip was drawn for it.
        _noCutsLabel.IsVisible = _markedCuts.Count == 0 && _headTrim is null && _tailTrim is null;
    }

    /// <summary>
    /// Builds one removable chip: the label text plus an ✕ button whose accessible name and tooltip
    /// say what removing it does.
    /// </summary>
    private Border Chip(string label, string removeName, string removeReason, Action onRemove)
    {
        var remove = new Button { Content = "✕", Padding = new Thickness(6, 2) };
        SetAccessibleName(remove, removeName, removeReason);
        remove.Click += (_, _) => onRemove();

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = _text,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(remove);

        return new Border
        {
            Background = Tokens.WorkspaceBrush,
            BorderBrush = _border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 0, 8, 8),
            Child = panel
        };
    }

    /// <summary>
    /// Showing the section for the first time loads the stored transcript, unless one is already in
    /// memory or a run is in progress; hiding it keeps whatever is loaded.
    /// </summary>
    private void ShowCaptionsSection(bool show)
    {
        _captionsSection.IsVisible = show;
        _captionsToggle.Content = show ? "Hide captions" : "Captions";
        SetAccessibleName(
            _captionsToggle,
            "Captions",
            show
                ? "Hides the transcript section again."
                : "Shows the transcript of what was said in this recording, and the controls that turn transcription "
                  + "off for it or delete the transcript it already has.");

        if (show && _cues is null && !_transcribing)
        {
            LoadStoredTranscript();
        }

        RefreshCaptions();
    }

    /// <summary>
    /// ReadTranscript is optional on the editing service, and without it nothing is loaded. A read
    /// that throws is logged and leaves _cues null, so the next showing tries again.
    /// </summary>
    private void LoadStoredTranscript()
    {
        if (_editing.ReadTranscript is null)
        {
            return;
        }

        try
        {
            _cues = _editing.ReadTranscript(_recording);
        }
        catch (Exception ex)
        {
            CrashLog.WriteTranscriptionFailure(TranscriptionStage.Storing, ex, _recording.Path);
            _cues = null;
        }
    }

    /// <summary>
    /// Does nothing without a transcriber or while a run is going. The stored opt-out note is
    /// checked here, not only the box, and the box is corrected quietly when the two differ.
    /// </summary>
    private async Task TranscribeAsync()
    {
        if (_editing.Transcribe is null || _transcribing)
        {
            return;
        }

        // The box may be out of date; the opt-out stored beside the recording decides.
        if (TranscriptionOptOut.IsOptedOut(_recording.Path))
        {
            _syncingOptOut = true;
            try { _optOut.IsChecked = true; }
            finally { _syncingOptOut = false; }
            Report("This recording is opted out of transcription, so nothing was started.", good: false);
            RefreshCaptions();
            return;
        }

        // The flag is set and the section refreshed before awaiting, so the progress bar shows and
        // the caption controls lock for the length of the run.
        _transcribing = true;
        _transcribeFailure = null;
        RefreshCaptions();

        TranscriptionRun run;
        try
        {
            // This run is not tied to the window's operation token, so cancelling a save or
            // closing the window does not stop it.
            run = await _editing.Transcribe(_recording, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A throwing transcriber is turned into an ordinary failed run, so the code below has
            // one path for every failure.
            CrashLog.WriteTranscriptionFailure(TranscriptionStage.Recognising, ex, _recording.Path);
            run = new TranscriptionRun
            {
                Result = new TranscriptionResult
                {
                    Outcome = TranscriptionOutcome.Failed,
                    Message = "Transcribing this recording failed. Nothing was saved. Try again."
                }
            };
        }
        finally
        {
            // Cleared in finally, before the result is applied, so the RefreshCaptions below sees
            // the run as over either way.
            _transcribing = false;
        }

        // On failure the existing transcript, if there is one, is left as it was.
        if (run.Result.Succeeded)
        {
            _cues = run.Cues;
            Report($"Transcript ready — {run.Cues.Count} line{(run.Cues.Count == 1 ? "" : "s")}.", good: true);
        }
        else
        {
            _transcribeFailure = run.Result.Message;
            Report(run.Result.Message, good: false);
        }

        RefreshCaptions();
    }

    private void DeleteTranscript()
    {
        // Delete reports whether a stored transcript existed; both outcomes clear the cues in
        // memory and any failure message, and both are reported as good.
        var removed = TranscriptSidecarStore.Delete(_recording.Path);
        _cues = null;
        _transcribeFailure = null;
        Report(removed
            ? "Transcript deleted. The recording itself is untouched."
            : "There was no transcript stored for this recording.", good: true);
        RefreshCaptions();
    }

    /// <summary>
    /// Runs when the box is ticked or unticked by the viewer. Set returns the state actually
    /// stored; when that differs from what was asked, the box is put back to match and nothing else
    /// changes.
    /// </summary>
    private void ApplyOptOut()
    {
        if (_syncingOptOut)
        {
            return;
        }

        var wanted = _optOut.IsChecked == true;
        var applied = TranscriptionOptOut.Set(_recording.Path, wanted);
        if (applied != wanted)
        {
            // The note could not be written, so the box says what is actually true.
            _syncingOptOut = true;
            try { _optOut.IsChecked = applied; }
            finally { _syncingOptOut = false; }
            Report("That setting could not be saved beside the recording, so it has been put back.", good: false);
            RefreshCaptions();
            return;
        }

        if (applied)
        {
            // Turning this off removes the transcript too: otherwise "never" would
            // quietly depend on this one not having been transcribed first.
            var removed = TranscriptSidecarStore.Delete(_recording.Path);
            _cues = null;
            _transcribeFailure = null;
            Report(removed
                ? "This recording is opted out of transcription, and the transcript it had has been deleted."
                : "This recording is opted out of transcription.", good: true);
        }
        else
        {
            Report("This recording can be transcribed again.", good: true);
        }

        RefreshCaptions();
    }

    /// <summary>
    /// Derives the whole captions section from current state. Status text priority is: running,
    /// opted out, last failure, loaded draft, able to transcribe, and finally no recogniser
    /// available.
    /// </summary>
    private void RefreshCaptions()
    {
        if (_captionsStatus is null)
        {
            return;
        }

        // Opt-out is read from the box, which ApplyOptOut and TranscribeAsync keep in line with
        // the stored note.
        var optedOut = _optOut.IsChecked == true;
        var canTranscribe = _editing.Transcribe is not null;
        var hasCues = _cues is { Count: > 0 };

        _captionsProgress.IsVisible = _transcribing;
        _draftNotice.IsVisible = hasCues;
        _cueScroller.IsVisible = hasCues;

        _captionsStatus.Text = _transcribing
            ? "Transcribing this recording on this machine… nothing is uploaded. "
              + "This can take a while on a long recording."
            : optedOut
                ? "This recording is opted out of transcription."
                : _transcribeFailure is { Length: > 0 } failure
                    ? failure
                    : hasCues
                        ? $"Draft transcript — {_cues!.Count} line{(_cues!.Count == 1 ? "" : "s")}."
                        : canTranscribe
                            ? "No transcript yet. Transcribing runs on this machine and can take a while."
                            : "This build has no speech recogniser yet, so there is nothing here to transcribe with. "
                              + "The controls below still work on a transcript made by a build that has one.";

        // Each action also stops while _running, so nothing in this section changes during a save.
        _transcribe.IsEnabled = canTranscribe && !optedOut && !_transcribing && !_running;
        SetAccessibleName(
            _transcribe,
            "Transcribe this recording",
            !canTranscribe
                ? "This build has no speech recogniser, so there is nothing to transcribe with."
                : optedOut
                    ? "This recording is opted out of transcription. Untick the box below first."
                    : _transcribing
                        ? "This recording is being transcribed now."
                        : hasCues
                            ? "Transcribes it again, replacing the draft below."
                            : "Reads the speech in this recording, on this machine, and writes a draft transcript. Nothing is uploaded.");

        // Delete follows the stored file, not the loaded cues: a stored transcript can be deleted
        // before it has been loaded, and cues in memory with no stored file give nothing to
        // delete.
        var stored = TranscriptSidecarStore.Exists(_recording.Path);
        _saveSubtitles.IsEnabled = hasCues && !_transcribing && !_running;
        SetAccessibleName(
            _saveSubtitles,
            "Save subtitles",
            hasCues
                ? "Writes the transcript as a subtitle file wherever you choose, timed to the edited recording. Speech inside a cut is left out."
                : "There is no transcript for this recording yet.");

        _deleteTranscript.IsEnabled = stored && !_transcribing && !_running;
        SetAccessibleName(
            _deleteTranscript,
            "Delete this recording's transcript",
            stored
                ? "Deletes the stored transcript for this recording. The recording itself is not touched and can be transcribed again."
                : "There is no transcript stored for this recording.");

        _optOut.IsEnabled = !_transcribing && !_running;

        RebuildCueList();
    }

    /// <summary>
    /// Writes the loaded transcript retimed to the edit. The SRT text is made first and doubles as
    /// the emptiness test: an empty result means every cue fell inside a cut, and no picker is
    /// shown.
    /// </summary>
    private async Task SaveSubtitlesAsync()
    {
        if (_cues is not { Count: > 0 } original)
        {
            Report("There is no transcript to save yet.", good: false);
            return;
        }

        // Mapped through the trim and every cut, so the file lines up with the
        // recording as it will be once trimmed, not with what was said in the take.
        var forExport = TranscriptTrim.Apply(original, _plan);
        var srt = SubtitleFile.Write(forExport, SubtitleFormat.Srt);
        if (srt.Length == 0)
        {
            Report("Every line of the transcript falls inside a cut, so there is nothing to put in a subtitle file.", good: false);
            return;
        }

        // The picker suggests the recording's own name with .srt; a cancelled picker, or a choice
        // with no local path, returns without a message.
        var stem = Path.GetFileNameWithoutExtension(_recording.Path);
        var destination = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save subtitles",
            SuggestedFileName = stem + ".srt",
            DefaultExtension = "srt",
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Subtitles")
                {
                    Patterns = new[] { "*.srt" }
                },
                new Avalonia.Platform.Storage.FilePickerFileType("WebVTT subtitles")
                {
                    Patterns = new[] { "*.vtt" }
                }
            }
        });

        var chosen = destination?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(chosen))
        {
            // Cancelled, or no local path to write to.
            return;
        }

        // The extension chosen decides the format written.
        var format = Path.GetExtension(chosen).Equals(".vtt", StringComparison.OrdinalIgnoreCase)
            ? SubtitleFormat.WebVtt
            : SubtitleFormat.Srt;
        // SRT reuses the text made for the emptiness check; WebVTT is written only when its
        // extension was chosen.
        var contents = format == SubtitleFormat.WebVtt
            ? SubtitleFile.Write(forExport, SubtitleFormat.WebVtt)
            : srt;

        try
        {
            // Written as UTF-8 without a byte-order mark. Only I/O and access errors are caught
            // and reported, and the loaded transcript stays as it was.
            await File.WriteAllTextAsync(chosen, contents, new System.Text.UTF8Encoding(false));
            _announce?.Invoke($"Subtitles saved: {Path.GetFileName(chosen)}");
            Report($"Wrote {Path.GetFileName(chosen)} — {forExport.Count} " +
                   $"line{(forExport.Count == 1 ? "" : "s")}.", good: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report("The subtitles were not written: " + ex.Message, good: false);
        }
    }

    /// <summary>
    /// One row per loaded cue, classed by how much of it the current plan keeps.
    /// </summary>
    private void RebuildCueList()
    {
        _cueList.Children.Clear();
        if (_cues is not { Count: > 0 } cues)
        {
            return;
        }

        foreach (var cue in cues)
        {
            var kept = KeptDurationOf(cue);
            // One millisecond of slack absorbs rounding at range edges. With kept 0–3 s: a cue 2–4
            // s keeps 1 s, under 2 s minus 1 ms, so it is Partly cut; a cue 5–6 s keeps nothing
            // and is Cut; a cue 1–2 s keeps all of it and is Kept.
            var fate = kept <= TimeSpan.Zero
                ? CueFate.Cut
                : kept < cue.Duration - TimeSpan.FromMilliseconds(1)
                    ? CueFate.PartlyCut
                    : CueFate.Kept;
            _cueList.Children.Add(CueRow(cue, fate));
        }
    }

    private enum CueFate
    {
        Kept,
        PartlyCut,
        Cut
    }

    /// <summary>
    /// Sums the cue's overlap with every kept range, all in source time. A cue 4–10 s against kept
    /// 0–5 s and 8–20 s overlaps 4–5 and 8–10, giving 3 s.
    /// </summary>
    private TimeSpan KeptDurationOf(TranscriptCue cue)
    {
        // How much of the cue the plan keeps.
        var sum = TimeSpan.Zero;
        foreach (var keep in _plan.Kept)
        {
            var from = cue.Start > keep.Start ? cue.Start : keep.Start;
            var to = cue.End < keep.End ? cue.End : keep.End;
            if (to > from)
            {
                sum += to - from;
            }
        }
        return sum;
    }

    /// <summary>
    /// A Border around a horizontal StackPanel of time, words and, for Cut or Partly cut, a badge
    /// Border; CueTreatments reads rows back by exactly this shape and the badge text.
    /// </summary>
    private Control CueRow(TranscriptCue cue, CueFate fate)
    {
        var time = new TextBlock
        {
            Text = Format(cue.Start),
            FontSize = 12,
            Width = 44,
            Foreground = _textFaint
        };

        var words = new TextBlock
        {
            Text = cue.Text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = fate == CueFate.Cut ? _textFaint : _text
        };
        if (fate == CueFate.Cut)
        {
            words.TextDecorations = TextDecorations.Strikethrough;
        }

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { time, words } };
        if (fate != CueFate.Kept)
        {
            // Worded, not only shown: a crossed-out line is not what a screen reader reports.
            panel.Children.Add(new Border
            {
                Background = Tokens.WorkspaceBrush,
                BorderBrush = _border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = fate == CueFate.Cut ? "Cut" : "Partly cut",
                    FontSize = 12,
                    Foreground = _textMuted
                }
            });
        }

        return new Border
        {
            // A cut line gets its own background, not only a different text colour.
            Background = fate == CueFate.Cut ? Tokens.ScrimBrush : Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2),
            Child = panel
        };
    }

    /// <summary>
    /// Any edit reports the kept total, the full length and the number of kept pieces, for example
    /// 40 s of 60 s across 2 pieces.
    /// </summary>
    private string RangeSentence()
    {
        if (!_plan.IsUnedited)
        {
            return $"Keeping {Format(_plan.Duration)} of {Format(_recording.Duration)}, " +
                   $"across {_plan.Kept.Count} piece{(_plan.Kept.Count == 1 ? "" : "s")}.";
        }

        return $"Keeping the whole recording — {Format(_recording.Duration)}.";
    }

    /// <summary>
    /// Handles live drags and the final release alike. The moved handle's position is output time
    /// in the current plan and is mapped to source time before a preview is asked for; a position
    /// with no source time asks for nothing.
    /// </summary>
    private void OnTrimChanged(TrimDragEventArgs e)
    {
        if (_closed)
        {
            return;
        }

        var handle = e.MovedStart ? TrimHandle.Start : TrimHandle.End;
        var moved = e.MovedStart ? e.Start : e.End;

        if (_plan.ToSource(moved) is { } source && _trimPreviews.Request(handle, source))
        {
            _ = ServeTrimPreviewsAsync();
        }

        // Only a release commits the trim; drags only refresh the previews.
        if (e.Committed)
        {
            CommitTrimHandles(e);
        }
    }

    private async Task ServeTrimPreviewsAsync()
    {
        // Only ever one read at a time - that is the whole point of the coalescer. Reads
        // queued up behind a slow drive would be handed the answer to a handle the user
        // has stopped pointing at.
        while (_trimPreviews.Next() is (var handle, var source))
        {
            // A failed read or paint is logged and the loop goes on to the next request, so one
            // bad frame does not stall later previews.
            try
            {
                await ShowTrimPreviewAsync(handle, source);
            }
            catch (Exception ex)
            {
                CrashLog.Write("A trim preview could not be painted", ex, _recording.Path);
            }
        }
    }

    /// <summary>
    /// Reads one frame at the requested source time on a worker thread. The caption uses the
    /// returned frame's own time, frame.At, rather than the time that was asked for.
    /// </summary>
    internal async Task ShowTrimPreviewAsync(TrimHandle handle, TimeSpan source)
    {
        IReadOnlyList<RecordingFrame> frames;
        try
        {
            frames = await Task.Run(() => _editing.ReadFrames(_recording, new[] { source }));
        }
        catch (Exception ex)
        {
            CrashLog.Write($"Could not read a trim preview frame from \"{CrashLog.RedactPath(_recording.Path)}\"", ex, _recording.Path);
            return;
        }

        if (frames.Count == 0)
        {
            return;
        }

        // Only the first returned frame is painted, but the finally disposes every frame read.
        var frame = frames[0];

        try
        {
            if (_closed)
            {
                return;
            }

            if (handle == TrimHandle.Start)
            {
                Replace(_previewStart, ToAvalonia(frame.Image));
                _previewStartCaption.Text = $"Starts at {Format(frame.At)}.";
            }
            else
            {
                Replace(_previewEnd, ToAvalonia(frame.Image));
                _previewEndCaption.Text = $"Ends at {Format(frame.At)}.";
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("A trim preview could not be painted", ex, _recording.Path);
        }
        finally
        {
            // Every frame read holds native memory; free each one.
            foreach (var grabbed in frames)
            {
                grabbed.Image?.Dispose();
            }
        }
    }

    /// <summary>
    /// Sets the new bitmap before disposing the old one, so the Image never points at a disposed
    /// bitmap; the same instance passed again is left alone.
    /// </summary>
    private static void Replace(Image image, Bitmap painted)
    {
        var old = image.Source as Bitmap;
        image.Source = painted;
        if (!ReferenceEquals(old, painted))
        {
            old?.Dispose();
        }
    }

    /// <summary>
    /// Turns a released trim bar into a stored source-time trim. Bar positions are output time in
    /// the current plan, which already leaves earlier trims and cuts out, so ToSource stacks trims:
    /// with the head at 3 s and no cut before it, dragging the start bar to 2 s stores 5 s. A bar
    /// left at 0 or at the plan's end changes nothing.
    /// </summary>
    private void CommitTrimHandles(TrimDragEventArgs e)
    {
        var head = _headTrim;
        var tail = _tailTrim;

        if (e.MovedStart)
        {
            // A start handle left at 0:00 adds no start trim.
            if (e.Start > TimeSpan.Zero && _plan.ToSource(e.Start) is { } h)
            {
                head = h;
            }
        }
        else if (e.End < _plan.Duration && _plan.ToSource(e.End) is { } t)
        {
            tail = t;
        }

        // A release that changes neither side does nothing, not even a report.
        if (head == _headTrim && tail == _tailTrim)
        {
            return;
        }

        // The candidate plan is built first, and the stored trims change only if it succeeds;
        // otherwise the bars snap back to the current plan's ends.
        if (!TryBuildPlan(head, tail, _markedCuts, out var plan))
        {
            Report("Those trim bars would remove the whole recording. Move one of them back.", good: false);
            ResetTrimHandlesToPlan();
            return;
        }

        _headTrim = head;
        _tailTrim = tail;
        _plan = plan;

        Report(e.MovedStart
            ? $"Trimmed the start to {Format(head ?? TimeSpan.Zero)}."
            : $"Trimmed the end to {Format(tail ?? _recording.Duration)}.", good: true);
        ShowRange();

        // The new plan already leaves the trimmed ends out, so both bars go back to its ends.
        ResetTrimHandlesToPlan();
        _ = LoadPreviewAsync();
    }

    /// <summary>
    /// Bars are output time in the current plan, so its full span is 0 to _plan.Duration; trims
    /// already applied lie outside that span.
    /// </summary>
    private void ResetTrimHandlesToPlan()
    {
        _scrubber.TrimStart = TimeSpan.Zero;
        _scrubber.TrimEnd = _plan.Duration;
    }

    /// <summary>
    /// Scans every preview frame by absolute distance in ticks; on a tie the earlier frame wins
    /// because the test is strict. With frames at 0, 10 and 20 s, a playhead at 14 s shows the 10 s
    /// frame.
    /// </summary>
    private void ShowNearestFrame()
    {
        if (_frames.Count == 0)
        {
            return;
        }

        // Nearest by source time.
        var moment = _scrubber.SourcePosition ?? TimeSpan.Zero;
        var nearest = _frames[0];
        foreach (var frame in _frames)
        {
            if (Math.Abs((frame.At - moment).Ticks) < Math.Abs((nearest.At - moment).Ticks))
            {
                nearest = frame;
            }
        }

        Replace(_preview, ToAvalonia(nearest.Image));
        _previewCaption.Text = $"Nearest frame to the playhead, at {Format(nearest.At)}.";
    }

    private void SaveAsIs()
    {
        // Showing the recording in its own folder is the whole of "Save as is": the file
        // is already on disk, so there is nothing to write.
        var revealed = _shell.Platform.RevealInFileManager(_recording.Path);
        // The window closes whether or not the file manager could show the file; only the
        // announcement differs.
        _announce?.Invoke(revealed.Success
            ? $"Recording kept: {_recording.FileName}"
            : $"Recording kept: {_recording.FileName}. It could not be shown in your file manager.");
        Close();
    }

    private async Task CopyToClipboardAsync()
    {
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            Report("No clipboard is available on this window", good: false);
            return;
        }

        try
        {
            // The file itself, so a paste copies the recording. The files format carries Avalonia
            // storage items, as a drag out does.
            var file = await StorageProvider.TryGetFileFromPathAsync(_recording.Path)
                ?? throw new FileNotFoundException("The recording is not on disk.", _recording.Path);
            var data = new DataObject();
            data.Set(DataFormats.Files, new IStorageItem[] { file });
            await clipboard.SetDataObjectAsync(data);
            Report($"Copied to the clipboard: {_recording.FileName}", good: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // FileNotFoundException, thrown when the path yields no storage item, is an
            // IOException, so a missing recording lands here and is reported rather than escaping.
            Report("Could not copy to the clipboard: " + ex.Message, good: false);
        }
    }

    /// <summary>
    /// Opens the GIF dialog with the plan as it stands now, owned by this window and excluded from
    /// capture when the shell offers that hook.
    /// </summary>
    private void ShowGifDialog()
    {
        var dialog = new GifExportDialog(
            _recording,
            _plan,
            _editing,
            _announce,
            _shell.RecordFile);
        _shell.ExcludeFromCapture?.Invoke(dialog);
        dialog.Show(this);
        dialog.Activate();
    }

    /// <summary>
    /// One button starts and cancels: while a save runs it shows Cancel saving and a press only
    /// cancels the token. An unedited plan is refused, since the copy would equal the recording.
    /// </summary>
    private async Task TrimAndSaveAsync()
    {
        if (_running)
        {
            _operationCancellation?.Cancel();
            return;
        }

        if (_plan.IsUnedited)
        {
            Report("Nothing is trimmed yet — move the playhead and press Start here or End here first.", good: false);
            return;
        }

        _running = true;
        _operationCancellation = new CancellationTokenSource();
        SetBusy(busy: true);

        // The name is the recording's own with " (trimmed).mp4", placed beside it and passed
        // through UniquePathBeside to choose the final path.
        var destination = GifExportDialog.UniquePathBeside(
            Path.Combine(
                Path.GetDirectoryName(_recording.Path) ?? string.Empty,
                Path.GetFileNameWithoutExtension(_recording.Path) + " (trimmed).mp4"),
            ".mp4");

        Report($"Re-encoding {Format(_plan.Duration)}…", good: true);

        try
        {
            // The hold is released in finally whatever happens, together with disposing the token,
            // clearing _running and unlocking the controls.
            InUse.Hold(this, "a recording copy is being saved");
            var request = new TrimRequest
            {
                CancellationToken = _operationCancellation.Token,
                Source = _recording,
                Range = _plan,
                DestinationPath = destination
            };
            // ApplyEdit runs on a worker thread with the plan as it was when the request was
            // built; the controls that edit it are disabled until the save ends.
            var result = await Task.Run(() => _editing.ApplyEdit(request));

            if (!result.Success)
            {
                var why = result.Message;
                Report(string.IsNullOrEmpty(why)
                    ? "The trimmed copy was not written."
                    : "The trimmed copy was not written: " + why, good: false);
                return;
            }

            // Only a successful write is recorded with the shell and announced; a failure shows
            // the editor's message, or a plain one when it gives none.
            _shell.RecordFile(destination);
            _announce?.Invoke($"Trimmed recording saved: {Path.GetFileName(destination)}");
            Report($"Wrote {Path.GetFileName(destination)} — {Format(_plan.Duration)}, {result.FramesWritten} frames.", good: true);
        }
        catch (OperationCanceledException)
        {
            Report("Saving cancelled. Source recording is unchanged.", good: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CrashLog.Write($"The trim of \"{CrashLog.RedactPath(_recording.Path)}\" failed", exception, _recording.Path);
            Report("The trimmed copy was not written: " + exception.Message, good: false);
        }
        finally
        {
            InUse.Release(this);
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            _running = false;
            SetBusy(busy: false);
        }
    }

    /// <summary>
    /// Order matters at the end: ShowRange recomputes Trim and save as disabled while _running, and
    /// the last lines re-enable it as the cancel button. Going busy also pauses playback and drops
    /// any pending skip; afterwards Play needs an engine and Mute an engine with audio.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _setStart.IsEnabled = !busy;
        _setEnd.IsEnabled = !busy;
        _resetTrim.IsEnabled = !busy;
        _cutChips.IsEnabled = !busy;
        _exportGif.IsEnabled = !busy;
        _copyToClipboard.IsEnabled = !busy;
        _saveAsIs.IsEnabled = !busy;
        _scrubber.IsEnabled = !busy;
        if (busy)
        {
            _skippingTo = null;
            _playback?.Pause();
        }
        _play.IsEnabled = !busy && _playback is not null;
        _mute.IsEnabled = !busy && _playback?.HasAudio == true;
        _annotateToggle.IsEnabled = !busy;
        foreach (var button in _annotateToolButtons.Values)
        {
            button.IsEnabled = !busy;
        }

        ShowRange();
        UpdateAnnotateUi();

        _trimAndSave.Content = busy ? "Cancel saving" : "Trim and save";
        if (busy)
        {
            _trimAndSave.IsEnabled = true;
        }
    }

    /// <summary>
    /// One status line, green or red by outcome; each report replaces the last.
    /// </summary>
    private void Report(string message, bool good)
    {
        _status.Foreground = good ? _good : _bad;
        _status.Text = message;
    }

    /// <summary>
    /// Opens drawing on the frame at the playhead. The first call reads that frame and builds the
    /// canvas; later calls only show the existing canvas, still on the frame first read.
    /// </summary>
    private async Task StartAnnotateAsync()
    {
        if (_annotateCanvas is not null)
        {
            ShowAnnotateSection(true);
            return;
        }

        _skippingTo = null;
        _playback?.Pause();
        // The toggle is disabled during the read so a second press cannot start another, and
        // re-enabled on every exit path below.
        _annotateToggle.IsEnabled = false;
        IReadOnlyList<RecordingFrame> frames;
        var at = _scrubber.SourcePosition ?? TimeSpan.Zero;
        try
        {
            frames = await Task.Run(() => _editing.ReadFrames(_recording, new[] { at }));
        }
        catch (Exception exception)
        {
            CrashLog.Write(
                $"Could not read a frame from \"{CrashLog.RedactPath(_recording.Path)}\" to annotate",
                exception,
                _recording.Path);
            Report("Could not read a frame to draw on.", good: false);
            _annotateToggle.IsEnabled = true;
            return;
        }
        _annotateToggle.IsEnabled = true;
        if (frames.Count == 0)
        {
            Report("Could not read a frame to draw on.", good: false);
            return;
        }

        // The frame's image is passed to the canvas and is not disposed here.
        var source = frames[0].Image;
        // Shrinks to fit 680 by 480 without enlarging: a 1920×1080 frame gets min(1, 0.444, 0.354)
        // = 0.354, about 680×383, while a 640×360 frame stays at 1.
        var displayScale = Math.Min(
            1,
            Math.Min(480.0 / source.Height, 680.0 / source.Width));
        // The canvas gets a live reader of the playhead's source time rather than a fixed value,
        // plus the recording's duration.
        _annotateCanvas = new VideoAnnotateCanvas(
            source,
            displayScale,
            () => _scrubber.SourcePosition ?? TimeSpan.Zero,
            _recording.Duration);
        _annotateCanvas.Edited += (_, _) => UpdateAnnotateUi();
        _annotateCanvas.TextPlaced += (_, text) => BeginTextEditing(text);
        // The overlay matches the canvas size and ignores the pointer until a text box is placed
        // in it, so drawing reaches the canvas beneath.
        _annotateTextOverlay = new Canvas
        {
            Width = _annotateCanvas.Width,
            Height = _annotateCanvas.Height,
            IsHitTestVisible = false
        };
        _annotateHost.Children.Clear();
        _annotateHost.Children.Add(_annotateCanvas);
        _annotateHost.Children.Add(_annotateTextOverlay);
        SelectAnnotateTool(VideoAnnotateTool.Pen);
        UpdateAnnotateUi();
        ShowAnnotateSection(true);
    }

    /// <summary>
    /// Only flips visibility and labels; the canvas and its marks are untouched, and showing also
    /// scrolls the tools and drawing area into view.
    /// </summary>
    private void ShowAnnotateSection(bool show)
    {
        _annotating = show;
        _annotateSection.IsVisible = show;
        _annotateToggle.Content = show ? "Stop drawing" : "Annotate";
        if (show)
        {
            BringDrawingIntoView();
        }
        SetAccessibleName(_annotateToggle,
            show ? "Stop drawing on the paused frame" : "Draw on the paused frame",
            show
                ? "Hides the drawing tools. Marks you have drawn are kept."
                : "Pauses playback and lets you draw Pen, Arrow, Circle, Text or Blur marks that "
                  + "can be burned permanently into a copy of the recording.");
    }

    private void BringDrawingIntoView()
    {
        // The page is taller than the window, so the area being switched on could be anywhere
        // in it. Showing it is not enough: somebody has to be put where they can reach it.
        UpdateLayout();
        // UpdateLayout first, so the section just made visible has real bounds. The tools sit
        // above the frame, so their point in frame coordinates has a negative y, and the rectangle
        // runs from the tools down to the frame's bottom; a failed translation falls back to the
        // frame's top.
        var tools = _annotateTools.TranslatePoint(default, _annotateFrame) ?? default;
        _annotateFrame.BringIntoView(new Rect(
            0,
            tools.Y,
            _annotateFrame.Bounds.Width,
            _annotateFrame.Bounds.Height - tools.Y));
    }

    /// <summary>
    /// True only when the tools and the canvas top are at or below the scroller's top and the
    /// canvas bottom lies within its viewport, allowing half a pixel of rounding.
    /// </summary>
    internal bool DrawingFrameIsOnScreenForTest()
    {
        if (_annotateCanvas is null || Content is not DockPanel dock)
        {
            return false;
        }
        var scroller = dock.Children.OfType<ScrollViewer>().FirstOrDefault();
        if (scroller is null)
        {
            return false;
        }
        var top = _annotateCanvas.TranslatePoint(default, scroller);
        var bottom = _annotateCanvas.TranslatePoint(
            new Point(_annotateCanvas.Bounds.Width, _annotateCanvas.Bounds.Height), scroller);
        var tools = _annotateTools.TranslatePoint(default, scroller);
        return tools is { Y: >= 0 }
            && top is { Y: >= 0 }
            && bottom is { } b0 && b0.Y <= scroller.Viewport.Height + 0.5;
    }

    /// <summary>
    /// Ignored until a canvas exists. Afterwards exactly the chosen tool's button carries the
    /// primary class; the Contains check avoids adding it twice.
    /// </summary>
    private void SelectAnnotateTool(VideoAnnotateTool tool)
    {
        if (_annotateCanvas is null)
        {
            return;
        }
        _annotateCanvas.Tool = tool;
        foreach (var (key, button) in _annotateToolButtons)
        {
            if (key == tool && !button.Classes.Contains("primary"))
            {
                button.Classes.Add("primary");
            }
            if (key != tool)
            {
                button.Classes.Remove("primary");
            }
        }
    }

    /// <summary>
    /// Driven by the canvas's Edited event and by SetBusy: the caption counts marks, and Undo and
    /// Burn need at least one mark and no save running.
    /// </summary>
    private void UpdateAnnotateUi()
    {
        if (_annotateCanvas is null)
        {
            return;
        }
        var count = _annotateCanvas.AnnotationCount;
        _annotateCaption.Text = count == 0
            ? "No marks drawn yet."
            : $"{count} mark{(count == 1 ? "" : "s")} drawn.";
        _annotateUndo.IsEnabled = _annotateCanvas.HasAnnotations && !_running;
        _burnIn.IsEnabled = _annotateCanvas.HasAnnotations && !_running;
    }

    /// <summary>
    /// Called when the canvas places a Text mark. Any box already open is committed first, so only
    /// one is open at a time. The box sits over the mark in control coordinates, at least 120×36
    /// with a font of at least 11, and focus is posted at Loaded priority so it runs once layout
    /// has placed the box.
    /// </summary>
    private void BeginTextEditing(TextObject text)
    {
        CommitTextEditing();
        if (_annotateCanvas is null || _annotateTextOverlay is null)
        {
            return;
        }

        _editingText = text;
        var rect = _annotateCanvas.ToControl(text.Rect);
        _textEditor = new TextBox
        {
            Text = text.Text,
            Width = Math.Max(120, rect.Width),
            Height = Math.Max(36, rect.Height),
            AcceptsReturn = true,
            FontSize = Math.Max(11, text.Style.FontSize * _annotateCanvas.Scale),
            Background = _surface,
            Foreground = _text,
            BorderBrush = _border,
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(_textEditor, "Type the text for this mark, then press Escape");
        Canvas.SetLeft(_textEditor, rect.X);
        Canvas.SetTop(_textEditor, rect.Y);
        _annotateTextOverlay.IsHitTestVisible = true;
        _annotateTextOverlay.Children.Add(_textEditor);
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => _textEditor?.Focus(),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Removes the box and hands its text to the canvas for the mark it was opened on, with a null
    /// text becoming empty. The fields are cleared before CommitText, so a call made during it
    /// finds nothing open.
    /// </summary>
    private void CommitTextEditing()
    {
        if (_textEditor is null || _editingText is null || _annotateCanvas is null)
        {
            return;
        }
        var value = _textEditor.Text ?? string.Empty;
        _annotateTextOverlay?.Children.Remove(_textEditor);
        if (_annotateTextOverlay is not null)
        {
            _annotateTextOverlay.IsHitTestVisible = false;
        }
        _textEditor = null;
        var editing = _editingText;
        _editingText = null;
        _annotateCanvas.CommitText(editing, value);
    }

    /// <summary>
    /// Unlike Trim and save, a press during a save does not cancel anything; it simply returns.
    /// Text still being typed is committed first so it is part of the burn.
    /// </summary>
    private async Task BurnInAsync()
    {
        if (_running)
        {
            return;
        }
        var source = _annotateCanvas;
        if (source is null)
        {
            return;
        }
        CommitTextEditing();
        // BuildVideoAnnotations supplies the marks, bounded by the recording's duration; a false
        // result or a null plan is reported as nothing drawn.
        if (!BurnInPlan.TryCreate(source.BuildVideoAnnotations(), _recording.Duration, out var plan) || plan is null)
        {
            Report("Nothing is drawn yet, so there is nothing to burn in.", good: false);
            return;
        }
        _running = true;
        _operationCancellation = new CancellationTokenSource();
        SetBusy(busy: true);
        var destination = GifExportDialog.UniquePathBeside(
            Path.Combine(Path.GetDirectoryName(_recording.Path) ?? string.Empty,
                Path.GetFileNameWithoutExtension(_recording.Path) + " (annotated).mp4"),
            ".mp4");
        Report("Re-encoding with your marks burned in…", good: true);
        try
        {
            InUse.Hold(this, "recording annotations are being saved");
            // The request carries the current edit plan along with the marks and writes to the
            // recording's name with " (annotated).mp4" beside it; the rest mirrors Trim and save.
            var request = new BurnInRequest
            {
                CancellationToken = _operationCancellation.Token,
                Source = _recording,
                Plan = plan,
                DestinationPath = destination,
                Edit = _plan
            };
            var result = await Task.Run(() => _editing.BurnIn(request));

            if (!result.Success)
            {
                var why = result.Message;
                Report(string.IsNullOrEmpty(why)
                    ? "The annotated copy was not written."
                    : "The annotated copy was not written: " + why, good: false);
                return;
            }
            _shell.RecordFile(destination);
            _announce?.Invoke($"Annotated recording saved: {Path.GetFileName(destination)}");
            Report($"Wrote {Path.GetFileName(destination)} — {result.FramesWritten} frames.", good: true);
        }
        catch (OperationCanceledException)
        {
            Report("Saving cancelled. Source recording is unchanged.", good: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CrashLog.Write($"Burning annotations into \"{CrashLog.RedactPath(_recording.Path)}\" failed", exception, _recording.Path);
            Report("The annotated copy was not written: " + exception.Message, good: false);
        }
        finally
        {
            InUse.Release(this);
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            _running = false;
            SetBusy(busy: false);
        }
    }

    private Control PreviewRow()
    {
        // The frame at the playhead in the middle, with the first and last frames the
        // trimmed recording would keep to either side.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,Auto,5*,Auto,2*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        // The rounded frame each preview sits in, with a minimum height so an empty frame keeps
        // its size before any image arrives.
        Border Frame(Control child, double minHeight) => new()
        {
            Background = Tokens.WorkspaceBrush,
            BorderBrush = _border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            MinHeight = minHeight,
            Child = child
        };

        void Place(Control frame, Control caption, int column)
        {
            Grid.SetColumn(frame, column);
            Grid.SetRow(frame, 0);
            Grid.SetColumn(caption, column);
            Grid.SetRow(caption, 1);
            grid.Children.Add(frame);
            grid.Children.Add(caption);
        }

        // The 2:5:2 star columns share what the two 12-pixel gaps leave: in 700 pixels that is
        // 676, split about 150, 376 and 150.
        Place(Frame(_previewStart, 70), _previewStartCaption, 0);
        Place(Frame(_preview, 160), _previewCaption, 2);
        Place(Frame(_previewEnd, 70), _previewEndCaption, 4);

        // Gaps between the frames.
        foreach (var arrowColumn in new[] { 1, 3 })
        {
            var arrow = new Border { Width = 12 };
            Grid.SetColumn(arrow, arrowColumn);
            Grid.SetRow(arrow, 0);
            grid.Children.Add(arrow);
        }

        return grid;
    }

    /// <summary>
    /// Header, scrolling body and footer. The body runs playback, what to keep, captions, then
    /// annotate; captions and annotate start hidden and are shown by their toggles. _annotateFrame,
    /// _annotateSection and _captionsSection are assigned here.
    /// </summary>
    private Control BuildLayout()
    {
        var playbackRow = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                PreviewRow(),
                _scrubber,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { _play, _mute, _annotateToggle, _captionsToggle }
                }
            }
        };

        var playbackSection = Section("The recording", playbackRow);

        var rangeRow = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _rangeReadout,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { _setStart, _setEnd, _resetTrim }
                },
                _noCutsLabel,
                _cutChips,
                Caption("Trimming writes a new file. The recording you just made is never changed " +
                        "and never deleted by anything on this screen.")
            }
        };
        var rangeSection = Section("What to keep", rangeRow);

        var annotateRow = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _annotateTools,
                (_annotateFrame = new Border
                {
                    Background = Tokens.WorkspaceBrush,
                    BorderBrush = _border,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Child = _annotateHost
                }),
                _annotateCaption,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { _annotateUndo, _burnIn }
                },
                Caption("Burning writes a new file. The recording you made is never changed.")
            }
        };
        _annotateSection = Section("Annotate", annotateRow);
        _annotateSection.IsVisible = false;

        // The caption controls form a fixed 240-wide column to the right of the transcript, which
        // takes the remaining width.
        var captionControls = new StackPanel
        {
            Spacing = 8,
            Width = 240,
            Margin = new Thickness(12, 0, 0, 0),
            Children =
            {
                _transcribe,
                _saveSubtitles,
                _deleteTranscript,
                _optOut,
                Caption("Transcription runs on this machine. Nothing is uploaded, and the transcript is stored encrypted beside the recording.")
            }
        };
        Grid.SetColumn(captionControls, 1);

        _captionsSection = Section(
            "Captions",
            new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    _captionsStatus,
                    _captionsProgress,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 8,
                                Children = { _draftNotice, _cueScroller }
                            },
                            captionControls
                        }
                    }
                }
            });
        _captionsSection.IsVisible = false;

        var body = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(12),
            Children = { playbackSection, rangeSection, _captionsSection, _annotateSection }
        };

        var header = new Border
        {
            Background = _surface,
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Review your recording",
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = _text
                    },
                    new TextBlock
                    {
                        Text = $"{_recording.FileName} — {Format(_recording.Duration)}, " +
                               $"{_recording.Width} by {_recording.Height}, " +
                               $"{_recording.FramesPerSecond} frames a second. Already saved.",
                        FontSize = 12,
                        Foreground = _textFaint,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        // The actions sit on the right of the footer; the status fills the rest.
        var footer = new Border
        {
            Background = _surface,
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12),
            Child = new DockPanel
            {
                Children =
                {
                    DockRight(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { _exportGif, _copyToClipboard, _trimAndSave, _saveAsIs }
                    }),
                    _status
                }
            }
        };

        // Header and footer stay put, so Save is reachable whichever part of the body is
        // scrolled.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        // The ScrollViewer goes last so it fills what header and footer leave; the test helpers
        // find it as the dock's only ScrollViewer child.
        var dock = new DockPanel
        {
            Children =
            {
                header,
                footer,
                new ScrollViewer { Content = body }
            }
        };

        return dock;
    }

    private static Control DockRight(Control control)
    {
        DockPanel.SetDock(control, Dock.Right);
        return control;
    }

    private TextBlock Caption(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _textMuted
        };
    }

    /// <summary>
    /// Wraps content in a card with a heading, surface colour, rounded corners and shadow; every
    /// section on the page is built through it.
    /// </summary>
    private Control Section(string heading, Control content)
    {
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = heading,
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = _text
                },
                content
            }
        };

        return new Border
        {
            Background = _surface,
            CornerRadius = new CornerRadius(12),
            BoxShadow = _cardShadow,
            Padding = new Thickness(16),
            Child = panel
        };
    }

    private static Button NewButton(string label)
    {
        return new Button { Content = label };
    }

    /// <summary>
    /// Sets the automation name and, when given, the help text; the tooltip shows the help, or the
    /// name when there is none.
    /// </summary>
    private static void SetAccessibleName(Control control, string name, string? help = null)
    {
        AutomationProperties.SetName(control, name);
        if (help is not null)
        {
            AutomationProperties.SetHelpText(control, help);
        }
        ToolTip.SetTip(control, help ?? name);
    }

    /// <summary>
    /// Bitmap conversion and time formatting are borrowed from the Quick Annotate canvas and the
    /// GIF dialog, so times read the same in both windows.
    /// </summary>
    private static Bitmap ToAvalonia(SKBitmap bitmap) => QuickAnnotateCanvas.ToAvalonia(bitmap);

    private static string Format(TimeSpan value) => GifExportDialog.Format(value);

    /// <summary>
    /// Returns null and shows nothing when the shell has no editing service or the result cannot
    /// become a FinishedRecording. Otherwise the window is excluded from capture when the shell
    /// offers that hook, shown, activated and returned.
    /// </summary>
    internal static RecordingReviewWindow? OpenFor(SnapShell shell, VideoSinkResult result, Action<string>? announce)
    {
        var editing = shell.RecordingEditing;
        if (editing is null)
        {
            return null;
        }

        var recording = FinishedRecording.FromResult(result);
        if (recording is null)
        {
            return null;
        }

        var window = new RecordingReviewWindow(shell, editing, recording, announce);
        shell.ExcludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();
        return window;
    }

    /// <summary>
    /// Reviews a file already on disk by describing it as a successful recording result with the
    /// given size, frame rate and frame count, then going through OpenFor.
    /// </summary>
    public static RecordingReviewWindow? OpenForExistingFile(
        SnapShell shell,
        string path,
        int width,
        int height,
        int framesPerSecond,
        int framesWritten,
        Action<string>? announce)
    {
        var result = new VideoSinkResult
        {
            Success = true,
            OutputPath = path,
            Width = width,
            Height = height,
            FramesPerSecond = framesPerSecond,
            FramesWritten = framesWritten
        };
        return OpenFor(shell, result, announce);
    }
}
