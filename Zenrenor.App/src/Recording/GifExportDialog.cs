/*
 * Lets the user turn a chosen range of a finished recording into an animated GIF written beside
 * the recording file. The frame-rate and size controls feed BuildPlan, which asks GifExportPlan
 * for an estimate whose summary and warnings are redrawn after every change. The loop box is not
 * part of the plan and is read only when an export starts. ExportAsync snapshots the current plan,
 * runs RecordingEditing.ExportGif on the thread pool and reports the outcome in the footer. While
 * that export runs, the same button cancels it through a shared token source, which closing the
 * window also cancels.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Zenrenor.App.Design;
using Zenrenor.App.Services;
using Zenrenor.App.Views;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

/// <summary>
/// Writes a range of a finished recording out as an animated GIF beside it.
///
/// <para>
/// A GIF has no quantiser, no bitrate and no keyframe interval, so what this dialog asks for
/// is the frame rate, the scale and looping.
/// </para>
/// </summary>
public sealed class GifExportDialog : Window
{
    /// <summary>
    /// The offered sizes. Each Value is the factor handed to GifExportPlan.For, and index 0 is the
    /// fallback whenever nothing is selected. ChooseForTest finds an entry by Value to within
    /// 0.001.
    /// </summary>
    private static readonly GifScale[] Scales =
    [
        new("Full size", 1.0),
        new("Three quarters", 0.75),
        new("Half size", 0.5),
        new("Quarter size", 0.25)
    ];

    private readonly FinishedRecording _recording;
    /// <summary>
    /// The part of the recording being exported. It goes both into the plan estimate and into the
    /// export request, so the two describe the same span.
    /// </summary>
    private readonly VideoEditPlan _range;
    private readonly RecordingEditing _editing;
    /// <summary>
    /// Both callbacks are optional and are invoked only after a successful write, never on failure
    /// or cancellation.
    /// </summary>
    private readonly Action<string>? _announce;
    private readonly Action<string>? _fileTheResult;

    private readonly IBrush _page, _surface, _text, _textMuted, _textFaint, _warn, _good, _bad;
    private readonly IBrush _border;
    private readonly BoxShadows _cardShadow;

    private readonly NumericUpDown _framesPerSecond;
    private readonly ComboBox _scale;
    private readonly CheckBox _loop;
    private readonly TextBlock _summary;
    private readonly StackPanel _warnings;
    private readonly TextBlock _status;
    private readonly Button _export;

    /// <summary>
    /// Rebuilt whenever the frame rate or size changes. ExportAsync copies it once at the start, so
    /// later edits do not affect a running export.
    /// </summary>
    private GifExportPlan _plan;
    /// <summary>
    /// True from the start of an export until its finally block. While true, the export button acts
    /// as a cancel button.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Non-null only while an export runs. It is disposed and cleared in ExportAsync's finally, so
    /// a later cancel from the Close handler finds nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;

    public GifExportDialog(
        FinishedRecording recording,
        VideoEditPlan range,
        RecordingEditing editing,
        Action<string>? announce = null,
        Action<string>? fileTheResult = null)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(editing);
        _recording = recording;
        _range = range;
        _editing = editing;
        _announce = announce;
        _fileTheResult = fileTheResult;

        // The whole dialog goes through one theme variant rather than being retinted control
        // by control.
        DualPalette palette = DualPalette.Resolve();
        RequestedThemeVariant = palette.Variant;
        _page = palette.Page;
        _surface = Tokens.SurfaceBrush;
        _text = palette.Body;
        _textMuted = palette.Muted;
        _textFaint = palette.Faint;
        _warn = palette.Warn;
        _good = palette.Good;
        _bad = palette.Bad;
        _border = Tokens.BorderBrush;
        _cardShadow = Tokens.CardShadow;

        Title = "Export as an animated GIF";
        Width = 560;
        Height = 660;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = _page;

        // Limited to 1 to 50 whole frames a second, starting at 12. BuildPlan uses the same 12 if
        // the box is ever cleared.
        _framesPerSecond = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 50,
            Value = 12,
            Increment = 1,
            FormatString = "0",
            MinWidth = 96
        };
        SetAccessibleName(_framesPerSecond, "Frames a second",
            "How many frames a second the GIF plays at. Fewer frames means a much smaller file; above about twenty it gets bigger without looking much smoother.");

        _scale = new ComboBox
        {
            ItemsSource = Scales,
            SelectedIndex = 0,
            MinWidth = 180,
            Background = Tokens.SurfaceRaisedBrush,
            Foreground = _text,
            BorderBrush = _border,
            CornerRadius = new CornerRadius(8)
        };
        // The help text is built once from the recording's own dimensions, for example "1920 by
        // 1080".
        SetAccessibleName(_scale, "Output size", $"The GIF's pixel size. The recording is {recording.Width} by {recording.Height}. Halving it quarters the file, which is the single most effective change you can make.");

        _loop = new CheckBox { Content = "Loop forever", IsChecked = true, Foreground = _text };
        SetAccessibleName(_loop, "Loop forever", "Ticked, the GIF repeats until the page is closed, which is what most places that show one expect. Unticked, it plays once and stops on its last frame.");

        _summary = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = _text };
        _warnings = new StackPanel { Spacing = 8 };
        _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = _textMuted, VerticalAlignment = VerticalAlignment.Center };
        _export = NewButton("Export the GIF");
        _export.Classes.Add("primary");
        _export.FontWeight = FontWeight.SemiBold;
        // Every click goes to ExportAsync, which decides whether this press starts an export or
        // cancels the running one.
        _export.Click += async (_, _) => await ExportAsync();
        SetAccessibleName(_export, "Export the GIF", "Writes the GIF beside the recording, at the size and frame rate shown above.");

        // The first plan has to exist before ShowPlan fills the summary. The change handlers are
        // attached only after that, so building the window does not recalculate.
        _plan = BuildPlan();
        Content = BuildLayout();
        ShowPlan();

        _framesPerSecond.ValueChanged += (_, _) => Recalculate();
        _scale.SelectionChanged += (_, _) => Recalculate();
    }

    internal GifExportPlan Plan => _plan;

    /// <summary>What the window says, for the capture script.</summary>
    internal string SummaryText => _summary.Text ?? string.Empty;
    /// <summary>
    /// Copied into a fresh list, so later redraws of the panel do not change what a caller already
    /// holds.
    /// </summary>
    internal IReadOnlyList<string> WarningsShown =>
        [.. _warnings.Children.OfType<TextBlock>().Select(t => t.Text ?? string.Empty)];
    internal string StatusText => _status.Text ?? string.Empty;

    internal void ChooseForTest(int framesPerSecond, double scale, bool loopForever)
    {
        _framesPerSecond.Value = framesPerSecond;
        // Example: a scale of 0.5 finds index 2. An unlisted value gives -1, which clears the
        // selection, and BuildPlan then falls back to full size.
        _scale.SelectedIndex = Array.FindIndex(Scales, s => Math.Abs(s.Value - scale) < 0.001);
        _loop.IsChecked = loopForever;
        // Called directly so the plan reflects all three choices at once, whether or not the
        // control events fired.
        Recalculate();
    }

    /// <summary>
    /// Runs the same export the button runs.
    /// </summary>
    internal Task ExportForTest() => ExportAsync();

    /// <summary>
    /// Reads the controls as they are now. The casts truncate any fraction, and a missing value or
    /// selection falls back to 12 frames and full size.
    /// </summary>
    private GifExportPlan BuildPlan() =>
        GifExportPlan.For(
            _range,
            _recording.Width,
            _recording.Height,
            (int)(_framesPerSecond.Value ?? 12),
            (_scale.SelectedItem as GifScale ?? Scales[0]).Value);

    private void Recalculate()
    {
        _plan = BuildPlan();
        ShowPlan();
    }

    /// <summary>
    /// The panel is rebuilt from scratch each time, so warnings from an earlier plan never linger.
    /// </summary>
    private void ShowPlan()
    {
        _summary.Text = _plan.Summary;
        _warnings.Children.Clear();
        foreach (string warning in _plan.Warnings)
        {
            _warnings.Children.Add(new TextBlock
            {
                Text = warning,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _warn
            });
        }
        // Hidden when the plan has no warnings, so the empty panel takes no space.
        _warnings.IsVisible = _warnings.Children.Count > 0;
    }

    private async Task ExportAsync()
    {
        // Once running, this button is the same surface with different words.
        if (_running)
        {
            // Only signals the token. The export already in progress notices it, and its own
            // finally block restores the button.
            _operationCancellation?.Cancel();
            return;
        }

        _running = true;
        _operationCancellation = new CancellationTokenSource();
        _export.Content = "Cancel export";
        // Kept enabled on purpose, since a press now means cancel.
        _export.IsEnabled = true;
        // The destination is fixed before encoding starts, from what exists on disk at that
        // moment.
        string destinationPath = UniquePathBeside(_recording.Path, ".gif");
        // Snapshot, so the status line and the request use the same plan even if the controls
        // change mid-export.
        GifExportPlan plan = _plan;
        _status.Foreground = _textMuted;
        _status.Text = $"Writing {plan.FrameCount} frames…";

        try
        {
            // Held for the whole export and released in the finally block on every path out.
            InUse.Hold(this, "a recording GIF is being saved");
            var request = new GifExportRequest
            {
                CancellationToken = _operationCancellation.Token,
                Source = _recording,
                Range = _range,
                Plan = plan,
                LoopForever = _loop.IsChecked == true,
                DestinationPath = destinationPath
            };
            Func<GifEncodeResult> encode = () => _editing.ExportGif(request);
            // Encoding runs on the thread pool, so the window stays responsive and the button
            // stays pressable for cancel.
            GifEncodeResult result = await Task.Run(encode);

            if (!result.Success)
            {
                _status.Foreground = _bad;
                // A non-empty message from the encoder is appended. A null or empty one gives the
                // plain sentence.
                _status.Text = result.Message is { Length: > 0 } message
                    ? "The GIF was not written: " + message
                    : "The GIF was not written.";
                return;
            }

            _status.Foreground = _good;
            // Compares actual and estimated sizes. For example, 5,242,880 bytes is shown as 5.0
            // MB.
            _status.Text = $"Wrote {Path.GetFileName(destinationPath)} — {result.FramesWritten} frames, {Megabytes(result.Bytes)} MB (estimated {Megabytes(plan.EstimatedBytes)} MB).";
            _fileTheResult?.Invoke(destinationPath);
            _announce?.Invoke("GIF saved: " + Path.GetFileName(destinationPath));
        }
        catch (OperationCanceledException)
        {
            // Reached when the token is cancelled by this button or by closing the window.
            _status.Foreground = _bad;
            _status.Text = "Export cancelled. Source recording is unchanged.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these three exception types are logged and shown in the status line. The log
            // message carries the redacted form of the recording path.
            CrashLog.Write($"The GIF export of \"{CrashLog.RedactPath(_recording.Path)}\" failed", ex, _recording.Path);
            _status.Foreground = _bad;
            _status.Text = "The GIF was not written: " + ex.Message;
        }
        finally
        {
            // Resets everything so the next press starts a fresh export, and so the Closed handler
            // finds no token to cancel.
            InUse.Release(this);
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            _running = false;
            _export.Content = "Export the GIF";
            _export.IsEnabled = true;
        }
    }

    private Control BuildLayout()
    {
        // The scrolling body holds two cards: the controls, then the estimate with its caveat and
        // any warnings.
        var content = new StackPanel
        {
            Spacing = 16,
            Margin = new Thickness(16),
            Children =
            {
                Section("How the GIF is written",
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { Muted("Frames a second"), _framesPerSecond }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { Muted("Size"), _scale }
                            },
                            _loop
                        }
                    }),
                Section("What this will produce",
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            _summary,
                            new TextBlock
                            {
                                Text = "An estimate, and within about forty per cent. A GIF's real size depends on how much of each frame changed, which is not knowable without encoding it.",
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                Foreground = _textFaint
                            },
                            _warnings
                        }
                    })
            }
        };

        // header / footer — same shape as every fixed dialog.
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
                    new TextBlock { Text = "Export as an animated GIF", FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = _text },
                    new TextBlock { Text = $"{_recording.FileName} — {Format(_range.Duration)} of it, {_recording.Width} by {_recording.Height}.", FontSize = 12, Foreground = _textFaint, TextWrapping = TextWrapping.Wrap }
                }
            }
        };

        // Close only closes the window. The Closed handler just below then cancels any export
        // still running.
        Button close = NewButton("Close");
        close.Click += (_, _) => Close();
        // However the window closes, a running export is cancelled.
        Closed += (_, _) => _operationCancellation?.Cancel();
        SetAccessibleName(close, "Close", "Closes this dialog without writing anything.");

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
                        Children = { _export, close }
                    }),
                    _status
                }
            }
        };

        // Header and footer are docked first. The ScrollViewer is added last, so it fills whatever
        // height remains between them.
        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        layout.Children.Add(new ScrollViewer { Content = content });
        return layout;
    }

    // ───────────────────────── building blocks (SettingsPage card shape) ─────────────────────────

    private static Control DockRight(Control control)
    {
        // Sets the dock on the control itself and returns it, so it can be used inline inside a
        // collection initializer.
        DockPanel.SetDock(control, Dock.Right);
        return control;
    }

    private TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = _textMuted
    };

    /// <summary>
    /// Wraps content in a rounded, shadowed card with a semibold heading above it.
    /// </summary>
    private Control Section(string heading, Control content)
    {
        var card = new Border
        {
            Background = _surface,
            CornerRadius = new CornerRadius(12),
            BoxShadow = _cardShadow,
            Padding = new Thickness(16)
        };

        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = _text });
        inner.Children.Add(content);
        card.Child = inner;
        return card;
    }

    private static Button NewButton(string label)
    {
        var button = new Button { Content = label };
        return button;
    }

    /// <summary>Same naming convention as the editor and SnapPage.</summary>
    private static void SetAccessibleName(Control control, string name, string? help = null)
    {
        // The tooltip shows the help text when there is one and the name otherwise, so every
        // control gets a tooltip.
        AutomationProperties.SetName(control, name);
        if (help is not null)
        {
            AutomationProperties.SetHelpText(control, help);
        }
        ToolTip.SetTip(control, help ?? name);
    }

    /// <summary>Avoids overwriting the recording it was exported from, and an earlier GIF of it.</summary>
    internal static string UniquePathBeside(string sourcePath, string extension)
    {
        // Example: for clip.mp4 it tries clip.gif, then clip (2).gif, clip (3).gif and so on,
        // until no file by that name exists.
        string directory = System.IO.Path.GetDirectoryName(sourcePath) ?? string.Empty;
        string baseName = System.IO.Path.GetFileNameWithoutExtension(sourcePath);
        string candidate = System.IO.Path.Combine(directory, baseName + extension);
        int number = 2;
        while (System.IO.File.Exists(candidate))
        {
            candidate = System.IO.Path.Combine(directory, $"{baseName} ({number}){extension}");
            number++;
        }
        return candidate;
    }

    /// <summary>
    /// Divides by 1,048,576 and always prints one decimal with a '.' separator, whatever the
    /// culture. For example, 1,572,864 bytes gives "1.5".
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1_048_576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An hour or more gives h:mm:ss, so 1 h 2 min 3 s becomes "1:02:03". Anything shorter gives
    /// mm:ss plus tenths, so 83.456 s becomes "01:23.4".
    /// </summary>
    internal static string Format(TimeSpan value) => value.TotalHours >= 1
        ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
        : $"{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds / 100}";
}
