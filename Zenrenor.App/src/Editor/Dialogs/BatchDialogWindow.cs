/*
 * Builds a window where the operator lists image captures, ticks which steps to apply, picks where
 * results go, and sees a processed first file before anything is written. Every setting is read by
 * BuildRunner, which assembles a new BatchRunner each time it is called. Preview runs that runner
 * over the list to get a sample image, the output names and any name clashes, and only a preview
 * with no clashes enables Run. Any change to a setting, the file list or the output folder goes
 * through InvalidatePreview, which drops the stored preview and disables Run again. RunAsync
 * processes the files on a background task, posts progress back to the UI thread, then reports the
 * result and may open the output folder.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zenrenor.App.Design;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.App.Views;
using Zenrenor.Core.Batch;
using Zenrenor.Core.Captures;
using SkiaSharp;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// Batch process captures. Nothing is written until the operator has seen the preview
/// and pressed Run, because a batch writes many files at once and an operator who
/// cannot be sure what it will do should not start it.
/// </summary>
/// <remarks>
/// The colours this window draws resolve through <see cref="DualPalette"/> and the
/// design tokens, so it carries no palette of its own.
/// </remarks>
public sealed class BatchDialogWindow : Window
{
    /// <summary>
    /// Given a folder path after a run in which at least one file succeeded; when null, no folder
    /// is opened.
    /// </summary>
    private readonly Action<string>? _openFolder;

    // The window is its own TopLevel and so does not inherit anything; it draws the
    // shared palette directly.
    private readonly IBrush _page;
    private readonly IBrush _surface;
    private readonly IBrush _text;
    private readonly IBrush _textMuted;
    private readonly IBrush _textFaint;
    private readonly IBrush _danger;
    private readonly IBrush _surfaceRaised;
    private readonly IBrush _border;
    private readonly BoxShadows _cardShadow;

    private readonly ListBox _files;
    private readonly CheckBox _resizeOn;
    private readonly NumericUpDown _resizePercent;
    private readonly NumericUpDown _resizeWidth;
    private readonly CheckBox _convertOn;
    private readonly ComboBox _convertFormat;
    private readonly NumericUpDown _convertQuality;
    private readonly CheckBox _renameOn;
    private readonly TextBox _renameTemplate;
    private readonly CheckBox _watermarkOn;
    private readonly ComboBox _watermarkTemplate;
    private readonly TextBlock _outputFolder;
    private readonly Image _sample;
    private readonly TextBlock _sampleCaption;
    /// <summary>
    /// Holds the output names from the last preview and is emptied whenever the preview is
    /// invalidated.
    /// </summary>
    private readonly ListBox _names;
    /// <summary>
    /// Shows either the blocking clashes found by Preview or the grouped failures from a run, and
    /// stays hidden until one of them sets it.
    /// </summary>
    private readonly TextBlock _warning;
    private readonly TextBlock _status;
    private readonly Button _run;
    /// <summary>
    /// Visible only while a run is underway; Preview reads its visibility to keep Run disabled
    /// during a run.
    /// </summary>
    private readonly ProgressBar _progress;

    /// <summary>
    /// Source paths in the order they were added. The file list shows this collection directly, and
    /// each run works from a copy of it.
    /// </summary>
    private readonly ObservableList _sources = new();
    /// <summary>
    /// The chosen output folder, or null to write beside each original; each runner receives it as
    /// OutputFolder.
    /// </summary>
    private string? _outputPath;
    /// <summary>
    /// The last preview that was built, or null when Run must preview first. It owns a sample
    /// image, which is disposed whenever the preview is replaced or cleared.
    /// </summary>
    private BatchPreview? _preview;

    public BatchDialogWindow(Action<string>? openFolder = null)
    {
        _openFolder = openFolder;

        DualPalette colors = DualPalette.Resolve();
        _page = colors.Page;
        _surface = Tokens.SurfaceBrush;
        _text = colors.Body;
        _textMuted = colors.Muted;
        _textFaint = colors.Faint;
        _danger = colors.Bad;
        _surfaceRaised = colors.Panel;
        _border = Tokens.BorderBrush;
        _cardShadow = Tokens.CardShadow;

        Title = "Batch process captures";
        Width = 1020;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = _page;

        _files = new ListBox
        {
            ItemsSource = _sources,
            MinHeight = 140,
            Background = _surface,
            CornerRadius = new CornerRadius(8),
            // Each row shows the file's name, with the full path as its tooltip.
            ItemTemplate = new FuncDataTemplate<string>(
                (path, _) => BuildFileRow(path), supportsRecycling: false),
        };
        AutomationProperties.SetName(_files, "Captures to process");

        _resizeOn = Check("Resize");
        // The percentage defaults to 50 within 1 to 400. A width of 0 means the percentage is
        // used, as BuildRunner shows.
        _resizePercent = Number(50, 1, 400, "Percentage of the original size");
        _resizeWidth = Number(0, 0, 20000, "Fixed width in pixels, or 0 to use the percentage");

        _convertOn = Check("Convert to another format");
        _convertFormat = new ComboBox
        {
            ItemsSource = OutputFormat.All,
            SelectedIndex = 0,
            MinWidth = 120,
            Background = _surfaceRaised,
            Foreground = _text,
            BorderBrush = _border,
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetName(_convertFormat, "Output format");
        // Quality defaults to 90 within 1 to 100 and is sent with the convert step whatever format
        // is chosen.
        _convertQuality = Number(90, 1, 100, "Quality, for the formats that use one");

        _renameOn = Check("Rename");
        // The Watermark property only lists the placeholders as a hint in the empty box;
        // BuildRunner reads the Text alone.
        _renameTemplate = new TextBox
        {
            Text = "{name}-{counter}",
            Watermark = "{name} {counter} {index} {date} {time} {datetime}",
            MinWidth = 260,
            Background = _surfaceRaised,
            Foreground = _text,
            BorderBrush = _border,
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetName(_renameTemplate, "Rename template");

        // A watermark is a saved template, so the batch applies exactly what the editor
        // would — not a second copy of its geometry that could drift.
        _watermarkOn = Check("Watermark");
        // Disabled when no templates are saved, and the layout shows a note instead of the combo
        // box, so the step cannot be ticked without a template to apply.
        _watermarkOn.IsEnabled = EditorLauncher.WatermarkTemplates.Count > 0;
        _watermarkTemplate = new ComboBox
        {
            ItemsSource = EditorLauncher.WatermarkTemplates.All,
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(WatermarkTemplate.Name)),
            SelectedIndex = 0,
            MinWidth = 160,
            Background = _surfaceRaised,
            Foreground = _text,
            BorderBrush = _border,
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetName(_watermarkTemplate, "Watermark to apply");

        // Placeholder shown while _outputPath is null; ChooseFolderAsync replaces it with the
        // chosen path.
        _outputFolder = Muted("Beside each original — choose a folder to keep the originals untouched");

        _sample = new Image { Stretch = Stretch.Uniform, MaxHeight = 240, MaxWidth = 360 };
        _sampleCaption = Muted("Add some captures, then press Preview.");

        _names = new ListBox
        {
            MinHeight = 150,
            Background = _surface,
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetName(_names, "The names the run would produce");

        _warning = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _danger,
            IsVisible = false,
        };
        _status = Muted(string.Empty);

        _progress = new ProgressBar { Height = 4, IsVisible = false, Minimum = 0, Maximum = 1 };
        // Run starts disabled; only a Preview that finds no clashes turns it on.
        _run = Button("Run the batch", async () => await RunAsync());
        _run.Classes.Add("primary");
        _run.FontWeight = FontWeight.SemiBold;
        _run.IsEnabled = false;

        Content = BuildLayout();

        // Anything that changes the result clears the preview, so Run can never act on
        // a proof that no longer describes what it was asked to write.
        foreach (CheckBox box in new[] { _resizeOn, _convertOn, _renameOn, _watermarkOn })
            box.IsCheckedChanged += (_, _) => InvalidatePreview();
        // Template edits invalidate on LostFocus rather than on every keystroke, so a typed change
        // counts once focus leaves the box.
        _renameTemplate.LostFocus += (_, _) => InvalidatePreview();
        _convertFormat.SelectionChanged += (_, _) => InvalidatePreview();
        _watermarkTemplate.SelectionChanged += (_, _) => InvalidatePreview();
        foreach (NumericUpDown number in new[] { _resizePercent, _resizeWidth, _convertQuality })
            number.ValueChanged += (_, _) => InvalidatePreview();
    }

    /// <summary>
    /// Places the settings in the left column and the proof in the right column of an equal
    /// two-column grid inside a scroll viewer, with a fixed header above and the action bar below.
    /// </summary>
    private Control BuildLayout()
    {
        var steps = new StackPanel { Spacing = 16 };
        // Clear empties the list and invalidates the preview in the same click, so an emptied list
        // cannot keep an old preview.
        steps.Children.Add(Section("Captures", new StackPanel
        {
            Spacing = 8,
            Children = { _files, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { Button("Add captures…", async () => await AddAsync()), Button("Clear", () => { _sources.Clear(); InvalidatePreview(); }) },
            } },
        }));

        steps.Children.Add(Section("What to do", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                _resizeOn,
                Indented(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { Muted("Percent"), _resizePercent, Muted("or width"), _resizeWidth },
                }),
                _convertOn,
                Indented(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children = { _convertFormat, Muted("Quality"), _convertQuality },
                        },
                        Muted("If this build cannot write the format you choose, the run says so and writes nothing, rather than quietly substituting another one."),
                    },
                }),
                _renameOn,
                Indented(_renameTemplate),
                _watermarkOn,
                Indented(EditorLauncher.WatermarkTemplates.Count > 0
                    ? _watermarkTemplate
                    : (Control)Muted("No saved watermarks yet. Save one from the editor's watermark card first.")),
            },
        }));

        steps.Children.Add(Section("Where the results go", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                _outputFolder,
                Button("Choose an output folder…", async () => await ChooseFolderAsync()),
            },
        }));

        // The same list of steps runs over every file chosen, and the first of them is
        // processed for real so the operator sees the result rather than a promise.
        var proof = new StackPanel { Spacing = 16 };
        proof.Children.Add(Section("The first file, processed for real", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new Border
                {
                    Background = _surface,
                    BorderBrush = _border,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    MinHeight = 180,
                    Child = _sample,
                },
                _sampleCaption,
            },
        }));
        proof.Children.Add(Section("The names it would produce", new StackPanel
        {
            Spacing = 8,
            Children = { _names, _warning },
        }));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(16),
        };
        layout.Children.Add(steps);
        Grid.SetColumn(steps, 0);
        steps.Margin = new Thickness(0, 0, 12, 0);
        layout.Children.Add(proof);
        Grid.SetColumn(proof, 1);

        // The progress bar sits above a row in which DockRight pins the buttons to the right and
        // _status, added last, fills the remaining width.
        var actions = new Border
        {
            Background = _surface,
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    _progress,
                    new DockPanel
                    {
                        Children =
                        {
                            DockRight(new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    Button("Preview", () => Preview()),
                                    _run,
                                    Button("Close", Close),
                                },
                            }),
                            _status,
                        },
                    },
                },
            },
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
                    new TextBlock { Text = "Batch process captures", FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = _text },
                    new TextBlock { Text = "Nothing is written until you have seen the preview and pressed Run.", FontSize = 12, Foreground = _textFaint },
                },
            },
        };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);

        // The header and the action bar are docked first, and the scroll viewer, as the last
        // child, fills the space between them.
        return new DockPanel
        {
            Children =
            {
                header,
                actions,
                new ScrollViewer { Content = layout },
            },
        };
    }

    /// <summary>
    /// Reads the controls as they stand into a new runner. Preview and RunAsync each call it, so a
    /// run uses the settings at the moment Run is pressed.
    /// </summary>
    private BatchRunner BuildRunner()
    {
        var runner = new BatchRunner { OutputFolder = _outputPath };

        // Order is fixed: resize, then convert, then watermark, then rename. A
        // watermark stamped before a resize would put the mark the wrong size, and
        // renaming last means every name the operator saw in the preview is the name
        // the file is given.
        if (_resizeOn.IsChecked == true)
        {
            // Value is a nullable decimal. The cast truncates it, and an empty box counts as 0.
            int width = (int)(_resizeWidth.Value ?? 0);
            // A width above 0 wins. For example, a width of 800 gives Width 800 and Percent 100,
            // while a width of 0 with percent 50 gives Width 0 and Percent 50.
            runner.Add(new BatchResizeStep
            {
                Width = width,
                Percent = width > 0 ? 100 : (double)(_resizePercent.Value ?? 100),
                ShrinkOnly = false,
            });
        }
        if (_convertOn.IsChecked == true)
        {
            // Falls back to the first listed format when nothing is selected.
            OutputFormat format = _convertFormat.SelectedItem as OutputFormat ?? OutputFormat.All[0];
            runner.Add(new BatchConvertStep
            {
                Format = format.Format,
                Quality = (int)(_convertQuality.Value ?? 90),
            });
        }
        // If Watermark is ticked but no template is selected, no step is added.
        if (_watermarkOn.IsChecked == true
            && _watermarkTemplate.SelectedItem is WatermarkTemplate template)
        {
            runner.Add(new BatchWatermarkStep { Template = template });
        }
        // A blank template adds no rename step. Ticking Rename alone with an empty box therefore
        // leaves zero steps, and Preview refuses to run.
        if (_renameOn.IsChecked == true && !string.IsNullOrWhiteSpace(_renameTemplate.Text))
            runner.Add(new BatchRenameStep { Template = _renameTemplate.Text!, StartAt = 1 });

        return runner;
    }

    /// <summary>
    /// Returns all preview state to its starting point: it disposes the sample, drops the stored
    /// preview, disables Run, and clears the names, the image and the warning.
    /// </summary>
    private void InvalidatePreview()
    {
        _preview?.Sample?.Dispose();
        _preview = null;
        _run.IsEnabled = false;
        _names.ItemsSource = null;
        _sample.Source = null;
        _warning.IsVisible = false;
        _sampleCaption.Text = "Settings changed. Press Preview to see the result.";
    }

    private void Preview()
    {
        // Runs two checks in order, no sources and then no steps. Each one reports the problem and
        // leaves the earlier preview state as it was.
        if (_sources.Count == 0)
        {
            Report("Add some captures first.", success: false);
            return;
        }
        BatchRunner runner = BuildRunner();
        if (runner.Steps.Count == 0)
        {
            Report("Choose at least one thing to do.", success: false);
            return;
        }

        // The previous sample is disposed before it is replaced, so an image left from an earlier
        // preview is released.
        _preview?.Sample?.Dispose();
        // Only I/O, permission and argument errors are reported here; any other exception
        // propagates to the click handler.
        try
        {
            _preview = runner.Preview(_sources.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Report($"The preview could not be built: {ex.Message}", success: false);
            return;
        }

        // A null sample means the first file could not be read. The output names are still listed
        // below it.
        if (_preview.Sample is { } sample)
        {
            _sample.Source = QuickAnnotateCanvas.ToAvalonia(sample);
            _sampleCaption.Text = $"{Path.GetFileName(_preview.SourcePath)} → {_preview.OutputName}  " +
                $"({_preview.Width}x{_preview.Height})";
        }
        else
        {
            _sample.Source = null;
            _sampleCaption.Text = $"{Path.GetFileName(_preview.SourcePath)} could not be read.";
        }

        _names.ItemsSource = _preview.AllOutputNames;

        // Collisions are checked before pre-existing files, so when both occur only the collision
        // message shows until the names are unique.
        if (_preview.Collisions.Count > 0)
        {
            _warning.IsVisible = true;
            _warning.Text = "These names would be used more than once, so files would overwrite each other: " +
                string.Join(", ", _preview.Collisions) +
                ". Add {counter} to the rename template to make them unique.";
            _run.IsEnabled = false;
            Report("The run is blocked until the names are unique.", success: false);
            return;
        }
        if (_preview.PreExistingOutputs.Count > 0)
        {
            _warning.IsVisible = true;
            _warning.Text = "These files already exist where the results would be written, and are not part of " +
                "this batch: " + string.Join(", ", _preview.PreExistingOutputs) +
                ". Choose a different output folder, or change the rename template so the names do not " +
                "collide with them.";
            _run.IsEnabled = false;
            Report("The run is blocked until it would not overwrite files it did not create.", success: false);
            return;
        }

        _warning.IsVisible = false;
        // Run stays off while a run is in progress, which is marked by the progress bar being
        // visible.
        _run.IsEnabled = !_progress.IsVisible;
        Report($"Ready: {_sources.Count} file{(_sources.Count == 1 ? "" : "s")}.");
    }

    /// <summary>
    /// If no preview is stored, this previews first and stops unless that preview enabled Run.
    /// </summary>
    private async Task RunAsync()
    {
        if (_preview == null)
        {
            Preview();
            if (_preview == null || !_run.IsEnabled)
                return;
        }

        // A fresh runner is built from the current settings rather than reusing the one the
        // preview ran.
        BatchRunner runner = BuildRunner();
        // Copies the list so that Add or Clear during the run cannot change what is processed.
        var sources = _sources.ToList();
        _run.IsEnabled = false;
        _progress.IsVisible = true;
        // The maximum is the file count, so each done value reported by the runner maps straight
        // onto the bar.
        _progress.Maximum = sources.Count;
        _progress.Value = 0;
        Report("Working…");

        BatchResult result;
        try
        {
            // runner.Run executes on a thread-pool thread. Its progress callback posts each update
            // to the UI thread, because controls may only be changed there.
            result = await Task.Run(() =>
                runner.Run(sources, (done, total) => Dispatcher.UIThread.Post(() =>
                {
                    _progress.Value = done;
                    _status.Text = $"{done} of {total}…";
                })));
        }
        catch (Exception ex)
        {
            // Any exception ends the run here. Run is re-enabled if the stored preview is safe, or
            // if no preview remains, in which case pressing Run previews again.
            _progress.IsVisible = false;
            _run.IsEnabled = _preview?.IsSafeToRun ?? true;
            Report($"The batch stopped: {ex.Message}", success: false);
            return;
        }

        _progress.IsVisible = false;
        // A preview taken during the run may have found a clash, which keeps Run disabled.
        _run.IsEnabled = _preview?.IsSafeToRun ?? true;

        // The status is shown in the danger colour if even one item failed.
        Report(result.Summary(), success: result.Failed == 0);
        if (result.Failed > 0)
        {
            _warning.IsVisible = true;
            _warning.Text = DescribeFailures(result);
        }

        // Picks the folder to open: the chosen output folder, or else the directory of the first
        // item that produced an output.
        string? firstOutput = result.Items.FirstOrDefault(i => i.OutputPath != null)?.OutputPath;
        string? folder = _outputPath ?? (firstOutput == null ? null : Path.GetDirectoryName(firstOutput));
        // The folder opens only when something succeeded and a callback was supplied.
        if (result.Succeeded > 0 && folder != null)
            _openFolder?.Invoke(folder);
    }

    /// <summary>
    /// Adds each chosen file that has a local path and is not already listed. The preview is
    /// cleared even when the picker returns nothing.
    /// </summary>
    private async Task AddAsync()
    {
        IStorageProvider provider = StorageProvider;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose captures to process",
            AllowMultiple = true,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
        });
        foreach (IStorageFile file in files)
        {
            string? path = file.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path) && !_sources.Contains(path))
                _sources.Add(path);
        }
        InvalidatePreview();
        Report($"{_sources.Count} file{(_sources.Count == 1 ? "" : "s")} chosen.");
    }

    private async Task ChooseFolderAsync()
    {
        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Where should the results go?",
            AllowMultiple = false,
        });
        // Cancelling the picker leaves the folder and the preview unchanged.
        if (folders.Count == 0)
            return;

        // If the folder has no local path, _outputPath becomes null and results go beside the
        // originals again.
        _outputPath = folders[0].TryGetLocalPath();
        _outputFolder.Text = _outputPath ?? "Beside each original";
        InvalidatePreview();
    }

    /// <summary>
    /// Builds one line per distinct reason, in order of first appearance. For example, three
    /// failures reading "too small" and one reading "unreadable" from a.png give "too small  (3
    /// files)" and "a.png: unreadable". Null errors share the fallback text, and reasons are
    /// matched exactly by ordinal comparison.
    /// </summary>
    private static string DescribeFailures(BatchResult result)
    {
        // Grouped by reason, because one message per file is unreadable once a batch is
        // long — "37 files were too small" is what the operator needs to see.
        IEnumerable<IGrouping<string, BatchItemResult>> groups = result.Items
            .Where(i => !i.Succeeded)
            .GroupBy(i => i.Error ?? "It failed without saying why.", StringComparer.Ordinal);

        return string.Join("\n", groups.Select(group =>
        {
            int count = group.Count();
            return count == 1
                ? $"{Path.GetFileName(group.First().SourcePath)}: {group.Key}"
                : $"{group.Key}  ({count} files)";
        }));
    }

    /// <summary>
    /// Replaces the status text, using the muted colour for success and the danger colour for
    /// failure.
    /// </summary>
    private void Report(string message, bool success = true)
    {
        _status.Text = message;
        _status.Foreground = success ? _textMuted : _danger;
    }

    /// <summary>
    /// A null path gives an empty row with no tooltip.
    /// </summary>
    private Control BuildFileRow(string? path)
    {
        var name = new TextBlock
        {
            Text = path == null ? string.Empty : Path.GetFileName(path),
            FontSize = 12,
            Foreground = _text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (path != null)
            ToolTip.SetTip(name, path);
        return name;
    }

    private static Control DockRight(Control control)
    {
        DockPanel.SetDock(control, Dock.Right);
        return control;
    }

    private static Control Indented(Control control)
    {
        // Indents the control under its checkbox by a fixed 26-pixel left margin, replacing any
        // margin it already had.
        control.Margin = new Thickness(26, 0, 0, 0);
        return control;
    }

    private static CheckBox Check(string label) => new() { Content = label };

    /// <summary>
    /// Builds a whole-number spinner of fixed width with the given default and range. The name
    /// becomes its accessible name.
    /// </summary>
    private static NumericUpDown Number(int value, int minimum, int maximum, string name)
    {
        var box = new NumericUpDown
        {
            Value = value,
            Minimum = minimum,
            Maximum = maximum,
            Increment = 1,
            FormatString = "0",
            Width = 104,
        };
        AutomationProperties.SetName(box, name);
        return box;
    }

    private TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = _textMuted,
    };

    /// <summary>
    /// Wraps the content in a rounded, shadowed card with the heading above it.
    /// </summary>
    private Control Section(string heading, Control content)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = _text,
        });
        stack.Children.Add(content);
        return new Border
        {
            Background = _surface,
            CornerRadius = new CornerRadius(12),
            BoxShadow = _cardShadow,
            Padding = new Thickness(16),
            Child = stack,
        };
    }

    /// <summary>
    /// The Action overload runs the handler synchronously on click.
    /// </summary>
    private Button Button(string label, Action run)
    {
        Button button = NewButton(label);
        button.Click += (_, _) => run();
        return button;
    }

    /// <summary>
    /// The Func&lt;Task&gt; overload awaits the handler inside an async click handler, so pickers
    /// and runs do not block the UI thread.
    /// </summary>
    private Button Button(string label, Func<Task> run)
    {
        Button button = NewButton(label);
        button.Click += async (_, _) => await run();
        return button;
    }

    private Button NewButton(string label) => new() { Content = label };
}
