/*
 * Shows two captures side by side in a window: the earlier one as is, and the later one with its
 * changed cells tinted from the comparison's diff. The constructor sets up the status line and
 * then calls Build. Build creates both panes, and each pane starts its own background decode,
 * which is recorded in _paneLoads so that PanesLoaded can await both. The save button runs the
 * picker, then renders and encodes a joined PNG off the UI thread, and reports the outcome by
 * replacing the status text.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Zenrenor.Core.Diff;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The no-suite version of the diff card's summary number. Both captures drawn the
/// same size, the second with its changed cells outlined, so "41% of the screen
/// changed" comes with somewhere to look instead of being the whole of the feature.
///
/// Decoded off the UI thread.
/// </summary>
public sealed class DiffWindow : Window
{
    /// <summary>
    /// Supplies both capture paths and the Diff, and is read by the pane loads and by the save.
    /// </summary>
    private readonly RepeatComparison _comparison;
    /// <summary>
    /// Starts as the diff summary and is overwritten by the result of each save attempt.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>
    /// Holds one task per pane, added while Build runs, so both exist once the constructor returns.
    /// </summary>
    private readonly List<Task> _paneLoads = new();

    public DiffWindow(RepeatComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(comparison);
        _comparison = comparison;

        var theme = GalleryTheme.Resolve();

        Title = "ScreenSnip - what changed";
        Width = 1100;
        Height = 700;
        MinWidth = 520;
        MinHeight = 360;
        Background = GalleryTheme.Background;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        RequestedThemeVariant = theme;

        // Has to exist before Build runs, because the footer adds this same TextBlock.
        _status = new TextBlock
        {
            Text = comparison.Diff.Summary,
            Foreground = GalleryTheme.TextMuted,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };

        // Called last, since Build and the pane loads read _comparison and _status.
        Content = Build();
    }

    private Control Build()
    {
        // Two equal star columns keep both captures the same width.
        var panes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var before = Pane("Before", _comparison.PreviousPath, highlight: false);
        // Only the After pane asks for the highlight pass.
        var after = Pane("After", _comparison.CurrentPath, highlight: true);
        Grid.SetColumn(before, 0);
        Grid.SetColumn(after, 1);
        panes.Children.Add(before);
        panes.Children.Add(after);

        var save = new Button
        {
            Content = new TextBlock { Text = "Save comparison", FontSize = 12 },
            Background = GalleryTheme.Accent,
            Foreground = Zenrenor.App.Design.Tokens.TextOnAccentBrush,
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12, 7),
        };
        // The returned task is discarded, so any outcome inside the try reaches the user only
        // through the status text.
        save.Click += (_, _) => SaveAsync();

        var close = new Button
        {
            Content = new TextBlock { Text = "Close", FontSize = 12 },
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12, 7),
        };
        close.Click += (_, _) => Close();

        var footer = new Border
        {
            Background = GalleryTheme.Surface,
            BorderBrush = GalleryTheme.Border,
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = new Avalonia.Thickness(16, 12),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    new StackPanel
                    {
                        // Added before _status and docked right, because LastChildFill hands
                        // whatever width is left to the last child, the status text.
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        [DockPanel.DockProperty] = Dock.Right,
                        Children = { save, close },
                    },
                    _status,
                },
            },
        };

        // The footer takes its natural height and the panes fill the rest.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(panes, 0);
        Grid.SetRow(footer, 1);
        root.Children.Add(panes);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>
    /// Completes once every pane load has finished. A pane that failed in one of the caught ways
    /// still counts as finished.
    /// </summary>
    internal Task PanesLoaded => Task.WhenAll(_paneLoads);

    private Control Pane(string heading, string path, bool highlight)
    {
        var image = new Image { Stretch = Stretch.Uniform };
        // LoadAsync starts running here. Its captured image is filled in later, after the Border
        // has been returned.
        _paneLoads.Add(LoadAsync());
        return new Border
        {
            Background = GalleryTheme.Surface,
            BorderBrush = GalleryTheme.Border,
            BorderThickness = new Avalonia.Thickness(0, 0, heading == "Before" ? 1 : 0, 0),
            Padding = new Avalonia.Thickness(12),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    new TextBlock
                    {
                        Text = heading.ToUpperInvariant(),
                        Foreground = GalleryTheme.TextFaint,
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        LetterSpacing = 0.6,
                        Margin = new Avalonia.Thickness(0, 0, 0, 8),
                        [DockPanel.DockProperty] = Dock.Top,
                    },
                    image,
                },
            },
        };

        async Task LoadAsync()
        {
            try
            {
                // Decoding and the highlight pass are the expensive part, and neither
                // should sit on the UI thread while it draws.
                var shown = await Task.Run(() =>
                {
                    // The plain pane is decoded straight from the file by Avalonia.
                    if (!highlight)
                    {
                        return new Bitmap(path);
                    }
                    // The highlighted pane is decoded through Skia so it can be drawn on. A file
                    // that cannot be decoded yields a null Source, which leaves the pane blank.
                    using var original = SKBitmap.Decode(path);
                    if (original == null)
                    {
                        return null;
                    }
                    using var annotated = DiffRenderer.Highlight(original,
                        _comparison.Diff, colour: null, tintAlpha: 48);
                    return ToAvalonia(annotated);
                });
                // Resumes on the caller's context after the await, which is where the Image is
                // updated.
                image.Source = shown;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException
                or NotSupportedException)
            {
                // These failures blank the pane instead of faulting its task, so PanesLoaded still
                // completes.
                image.Source = null;
            }
        }
    }

    private async Task SaveAsync()
    {
        // Returns null when the picker is dismissed, and that case ends the save quietly.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the comparison",
            SuggestedFileName = "comparison.png",
            DefaultExtension = "png",
        });
        var target = file?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        try
        {
            // Decoding both captures, joining them and encoding the PNG all run off the UI thread.
            // Any exception comes back through the await into the catch below.
            await Task.Run(() =>
            {
                using var previous = SKBitmap.Decode(_comparison.PreviousPath);
                using var current = SKBitmap.Decode(_comparison.CurrentPath);
                if (previous == null || current == null)
                {
                    // Thrown so that an unreadable capture reaches the same status message as any
                    // other failure.
                    throw new InvalidOperationException("One of the captures could not be read.");
                }

                using var joined = DiffRenderer.SideBySide(previous, current,
                    _comparison.Diff, gap: 12);
                using var image = SKImage.FromBitmap(joined);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                // File.Create replaces any existing file at the chosen path.
                using var file = File.Create(target);
                data.SaveTo(file);
            });
            // Only the file name is shown; the full path is left out.
            _status.Text = $"Saved to {Path.GetFileName(target)}.";
        }
        catch (Exception ex)
        {
            // Any exception, including one from the encode or the file write, becomes a message in
            // the status line.
            _status.Text = $"Could not save the comparison: {ex.Message}";
        }
    }

    /// <summary>
    /// Converts by encoding to PNG in memory and decoding that with Avalonia. It returns null when
    /// Skia produces no encoded data.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap? ToAvalonia(SKBitmap bitmap)
    {
        using var skImage = SKImage.FromBitmap(bitmap);
        using var encoded = skImage.Encode(SKEncodedImageFormat.Png, 100);
        if (encoded == null)
        {
            return null;
        }
        // ToArray copies the bytes, so the stream still holds valid data after encoded is
        // disposed.
        using var stream = new MemoryStream(encoded.ToArray());
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }
}
