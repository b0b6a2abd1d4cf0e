using Avalonia.Controls;
using Zenrenor.App.Design;

namespace Zenrenor.App.Editor;

/// <summary>
/// The editor's tag popover: the capture's tags as removable chips, an input box that adds a
/// tag on Enter, and a row of suggested tags, all backed by an <see cref="ICaptureTags"/>.
/// </summary>
public sealed class TagPopover : UserControl
{
    private readonly string _capturePath;
    private readonly ICaptureTags _tags;
    private readonly List<string> _current;
    private readonly WrapPanel _chips;
    private readonly TextBlock _empty;
    private readonly TextBox _input;
    private readonly WrapPanel _suggestions;
    private readonly Border _surface;
    private readonly IReadOnlyList<string> _fromSource;
    private EditorAccessibility.Palette _palette = EditorAccessibility.Palette.Standard;

    /// <summary>
    /// Builds the popover. <paramref name="capturePath"/> is the file whose tags it edits; the
    /// current tags and the source-app prior are read once, here. Tags added or removed later
    /// are tracked in the popover's own list as well as written through <paramref name="tags"/>.
    /// </summary>
    public TagPopover(string capturePath, ICaptureTags tags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        ArgumentNullException.ThrowIfNull(tags);

        _capturePath = capturePath;
        _tags = tags;
        // Null from the bridge means the library has no record for this path; an empty list keeps
        // the popover usable, and ToList gives it a private copy it can add to and remove from.
        _current = tags.TagsFor(capturePath)?.ToList() ?? [];
        // Read once: the source prior is not recomputed as tags change, so the filter in
        // RefreshSuggestions is what hides priors applied later.
        _fromSource = tags.SuggestFromSource(capturePath);

        _chips = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        EditorAccessibility.AsToolbarGroup(_chips, "Tags on this capture");
        _empty = new TextBlock { Text = "No tags yet", FontSize = 11 };

        _input = new TextBox
        {
            Watermark = "Add a tag",
            FontSize = 13,
            Height = 32,
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(8, 0),
        };
        EditorAccessibility.Label(_input, "New tag", "Type a tag and press Enter to add it to this capture");
        _input.KeyDown += OnInputKeyDown;
        // Every keystroke rebuilds the suggestion row, so Suggest is called once per text change
        // while the box is non-empty.
        _input.TextChanged += (_, _) => RefreshSuggestions();

        _suggestions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        EditorAccessibility.AsToolbarGroup(_suggestions, "Suggested tags");

        var stack = new StackPanel
        {
            Spacing = 8,
            Width = 220,
            Children = { _chips, _empty, _input, _suggestions },
        };

        _surface = new Border
        {
            Padding = new Avalonia.Thickness(12),
            CornerRadius = new Avalonia.CornerRadius(12),
            BorderThickness = new Avalonia.Thickness(1),
            BoxShadow = Tokens.PopoverShadow,
            Child = stack,
        };
        Content = _surface;

        // Both rebuilds run here with the Standard palette; ApplyPalette runs them again, since
        // chips capture their brushes when built.
        RefreshChips();
        RefreshSuggestions();
    }

    /// <summary>How many tags the capture currently carries; exposed for tests.</summary>
    public int TagCount => _current.Count;

    /// <summary>
    /// Re-skins the popover against <paramref name="palette"/> and rebuilds the chips and
    /// suggestions with its colours.
    /// </summary>
    public void ApplyPalette(EditorAccessibility.Palette palette)
    {
        ArgumentNullException.ThrowIfNull(palette);
        _palette = palette;

        _surface.Background = palette.Panel;
        _surface.BorderBrush = palette.Border;
        _empty.Foreground = palette.MutedText;
        _input.Background = palette.Field;
        _input.Foreground = palette.FieldText;
        _input.BorderBrush = palette.Border;

        RefreshChips();
        RefreshSuggestions();
    }

    private void OnInputKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter)
        {
            return;
        }

        // The whole box is committed as one tag; Trim in Commit drops surrounding spaces but inner
        // spaces stay part of the name.
        Commit(_input.Text);
        // Marked handled only for Enter, so other keys keep their normal TextBox behaviour.
        e.Handled = true;
    }

    /// <summary>
    /// Commits <paramref name="raw"/> as a tag: trims it, ignores an empty or already-present
    /// name (case-insensitively), otherwise persists and refreshes both surfaces. An already
    /// present tag clears the input box silently — the chip is right there, there is nothing to
    /// add, and an error state would be noise for what is not an error.
    /// </summary>
    private void Commit(string? raw)
    {
        var tag = raw?.Trim();
        if (string.IsNullOrEmpty(tag))
        {
            return;
        }

        // The duplicate test matches the library's case-insensitive rules, so "Bug" is not added
        // beside "bug".
        if (_current.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)))
        {
            _input.Text = string.Empty;
            return;
        }

        // The library write comes first and the local list follows regardless; when the bridge
        // skips an unknown path, the chip still shows for the life of the popover.
        _tags.AddTag(_capturePath, tag);
        _current.Add(tag);
        _input.Text = string.Empty;
        RefreshChips();
        RefreshSuggestions();
    }

    private void Remove(string tag)
    {
        _tags.RemoveTag(_capturePath, tag);
        // RemoveAll with the case-insensitive test clears every spelling variant locally, even
        // though only the clicked spelling is sent to the library.
        _current.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        RefreshChips();
        RefreshSuggestions();
    }

    private void RefreshChips()
    {
        // Chips are rebuilt from scratch rather than diffed, which is also how a palette change
        // reaches existing chips.
        _chips.Children.Clear();
        foreach (var tag in _current)
        {
            _chips.Children.Add(BuildChip(tag));
        }

        _empty.IsVisible = _current.Count == 0;
    }

    /// <summary>
    /// One tag chip: the name, then a <c>✕</c> button to remove it. The button is the
    /// accessible control — it carries the <c>"Remove {tag}"</c> label, the glyph inside it is
    /// decorative and excluded from the automation tree.
    /// </summary>
    private Control BuildChip(string tag)
    {
        var name = new TextBlock
        {
            Text = tag,
            FontSize = 11,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Foreground = _palette.AccentText,
        };

        var remove = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock
            {
                Text = "✕",
                FontSize = 11,
                Foreground = _palette.AccentText,
            }),
            Padding = new Avalonia.Thickness(4, 0),
            BorderThickness = new Avalonia.Thickness(0),
            Background = Avalonia.Media.Brushes.Transparent,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        EditorAccessibility.Label(remove, "Remove " + tag, "Remove the \"" + tag + "\" tag from this capture");
        // The lambda captures this chip's tag, so each button removes only its own name.
        remove.Click += (_, _) => Remove(tag);

        var content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            Children = { name, remove },
        };

        var chip = new Border
        {
            Background = _palette.AccentSoft,
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 2),
            Margin = new Avalonia.Thickness(0, 0, 4, 4),
            Child = content,
        };

        return chip;
    }

    /// <summary>
    /// Rebuilds the suggestion chips: empty input shows the source-app prior (top six, minus
    /// whatever is already applied); non-empty input shows existing-tag prefix matches (top six,
    /// again minus the applied set and the typed text itself). Each suggestion is a button that
    /// adds its tag.
    /// </summary>
    private void RefreshSuggestions()
    {
        _suggestions.Children.Clear();
        // Null text (a fresh box) and whitespace-only text both count as empty and show the source
        // prior.
        var prefix = _input.Text?.Trim() ?? string.Empty;

        // Both branches cap at six after filtering. For example, with eight prior tags of which
        // two are applied, the remaining six all show; with none applied, the last two are
        // dropped.
        IReadOnlyList<string> pool = prefix.Length == 0
            ? _fromSource.Where(candidate => !_current.Any(t => string.Equals(t, candidate, StringComparison.OrdinalIgnoreCase))).Take(6).ToList()
            : _tags.Suggest(prefix)
                .Where(candidate => !_current.Any(t => string.Equals(t, candidate, StringComparison.OrdinalIgnoreCase)))
                .Where(candidate => !string.Equals(candidate, prefix, StringComparison.OrdinalIgnoreCase))
                .Take(6)
                .ToList();

        foreach (var tag in pool)
        {
            _suggestions.Children.Add(BuildSuggestion(tag));
        }
    }

    private Control BuildSuggestion(string tag)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock
            {
                Text = tag,
                FontSize = 11,
                Foreground = _palette.FieldText,
            }),
            Padding = new Avalonia.Thickness(8, 2),
            CornerRadius = new Avalonia.CornerRadius(4),
            BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = _palette.Border,
            Background = Avalonia.Media.Brushes.Transparent,
            Margin = new Avalonia.Thickness(0, 0, 4, 4),
        };
        EditorAccessibility.Label(button, tag, "Add the existing \"" + tag + "\" tag to this capture");
        // Commit clears the input box, which in turn switches the row back to the source prior.
        button.Click += (_, _) => Commit(tag);

        return button;
    }
}
