/*
 * Builds and runs a modal window for adding and deleting automatic tag rules, viewing the tags
 * those rules have applied, and undoing all of them. The constructor lays out a header with two
 * entry fields, a scrolling body with the rule list and history list, and a Close button at the
 * bottom. Every add, delete or undo writes through the settings store or the tagger and then calls
 * Refresh. Refresh rebuilds both lists from storage instead of patching them in place. ShowAsync
 * returns the _changed flag once the window closes, which tells the caller whether anything was
 * altered.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.App.Editor;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Gallery;

/// <summary>
/// Where the rules are made, and where you can see what they have done and undo it.
///
/// A rule is deliberately simple: when a capture's app or window title contains a word, put a
/// tag on it. There is no regular expression and no scripting. The person who needs automatic
/// tagging will be told what it can do in one sentence, and a rule-builder that asks for a
/// regex is a rule-builder nobody will use.
///
/// The dialog shows what has already been done, because "these will be tagged" is an
/// uncomfortable promise without "and here is what is happening, and here is the way out".
/// "Undo everything" is there for the same reason: a tagger you cannot reverse is one people
/// do not leave turned on.
/// </summary>
internal sealed class AutoTagRulesDialog : Window
{
    /// <summary>
    /// Persistent rule store. Each edit loads the whole list, changes it and saves it back, so the
    /// dialog never keeps its own copy of the rules between actions.
    /// </summary>
    private readonly AutoTagSettings _settings;
    /// <summary>
    /// Supplies the list of applied tags shown in the history and performs the undo.
    /// </summary>
    private readonly AutoTagger _tagger;
    private readonly StackPanel _rules;
    private readonly StackPanel _history;
    private readonly TextBlock _historyHeading;
    private readonly TextBox _whenBox;
    private readonly TextBox _tagBox;
    /// <summary>
    /// Set by AddRule, Delete and UndoAsync after they save or undo, and never reset, so it stays
    /// true once anything has happened during this showing.
    /// </summary>
    private bool _changed;

    private AutoTagRulesDialog(LibraryIndex index, AutoTagSettings settings)
    {
        _settings = settings;
        // The tagger is built over the same index and the history file named by the settings, so
        // the history it reads is the one the rules have been recording into.
        _tagger = new AutoTagger(index, settings.HistoryPath);

        var theme = GalleryTheme.Resolve();

        Title = "Automatic tagging";
        Width = 560;
        Height = 620;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = GalleryTheme.Background;
        RequestedThemeVariant = theme;

        // Both fields are plain text boxes whose watermark also serves as their accessible label;
        // see Field.
        _whenBox = Field("When the app or window contains");
        _tagBox = Field("Tag it with");

        var add = new Button { Content = new TextBlock { Text = "Add rule", FontSize = 13 }, Background = GalleryTheme.Accent, Foreground = Tokens.TextOnAccentBrush, FontWeight = FontWeight.SemiBold, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 9) };
        EditorAccessibility.Label(add, "Add rule", "Creates the rule. It applies to captures taken from now on.");
        add.Click += (_, _) => AddRule();

        _rules = new StackPanel { Spacing = 2 };
        _history = new StackPanel { Spacing = 2 };
        _historyHeading = new TextBlock { Foreground = GalleryTheme.Text, FontSize = 13, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 8) };

        var undoAll = new Button { Content = new TextBlock { Text = "Undo everything the rules did", FontSize = 11 }, Background = GalleryTheme.SurfaceRaised, Foreground = GalleryTheme.Danger, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 5) };
        EditorAccessibility.Label(undoAll, "Undo everything the rules did", "Removes every tag these rules applied. Tags you added yourself are not touched.");
        undoAll.Click += (_, _) => UndoAsync();

        // IsDefault lets the Enter key activate this button, which closes the window.
        var done = new Button { Content = new TextBlock { Text = "Close", FontSize = 13 }, Background = GalleryTheme.SurfaceRaised, Foreground = GalleryTheme.Text, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 9), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        done.Click += (_, _) => Close();

        var header = new StackPanel { [DockPanel.DockProperty] = Dock.Top, Spacing = 8 };
        header.Children.Add(new TextBlock { Text = "Automatic tagging", Foreground = GalleryTheme.Text, FontSize = 18, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = "A rule tags new screenshots as they are taken, based on the app they came from or the window title. Rules never remove a tag, and they never touch screenshots you already have.", Foreground = GalleryTheme.TextMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(_whenBox);
        header.Children.Add(_tagBox);
        header.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { add } });

        var body = new StackPanel();
        body.Children.Add(_rules);
        body.Children.Add(_historyHeading);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { undoAll }, Margin = new Thickness(0, 0, 0, 8) });
        body.Children.Add(_history);

        var scrolling = new ScrollViewer { Margin = new Thickness(0, 12, 0, 0), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = body };

        var bottom = new Border { [DockPanel.DockProperty] = Dock.Bottom, Margin = new Thickness(0, 12, 0, 0), Child = done };

        // LastChildFill makes the final child, scrolling, take whatever space header (docked top)
        // and bottom (docked bottom) leave, so scrolling must stay last in this list.
        var outer = new DockPanel { LastChildFill = true, Children = { header, bottom, scrolling } };
        Content = new Border { Padding = new Thickness(22, 24), Child = outer };

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Populates the rule list, heading and history before the window first appears; without
        // this call they would start empty.
        Refresh();
    }

    /// <summary>Show the dialog. The return value says whether anything was changed.</summary>
    public static async Task<bool> ShowAsync(Window owner, LibraryIndex index, AutoTagSettings settings)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(settings);

        var dialog = new AutoTagRulesDialog(index, settings);
        // The await finishes only when the window closes, so _changed is read after every action
        // has run.
        await dialog.ShowDialog(owner);
        return dialog._changed;
    }

    private static TextBox Field(string watermark)
    {
        var box = new TextBox { Watermark = watermark, Background = GalleryTheme.SurfaceRaised, Foreground = GalleryTheme.Text, BorderBrush = GalleryTheme.Border, CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 8), FontSize = 13 };
        EditorAccessibility.Label(box, watermark);
        return box;
    }

    // --- rules ----------------------------------------------------------

    private void AddRule()
    {
        // The null-conditional turns missing text into null, and Trim turns whitespace-only input
        // into "", so IsNullOrEmpty rejects both. For example, "   " in either field adds nothing.
        var when = _whenBox.Text?.Trim();
        var tag = _tagBox.Text?.Trim();
        if (string.IsNullOrEmpty(when) || string.IsNullOrEmpty(tag))
            return;

        // Duplicates are not checked. Adding the same pair twice stores two identical rules.
        var rules = _settings.Load().ToList();
        rules.Add(new AutoTagRule { WhenTextContains = when, ApplyTag = tag });
        _settings.Save(rules);

        // The fields are cleared only after a successful save, so rejected input stays in place.
        _whenBox.Text = string.Empty;
        _tagBox.Text = string.Empty;
        _changed = true;
        Refresh();
    }

    private void Delete(AutoTagRule rule)
    {
        // Rules are matched by both string values, not by object identity, using ordinal
        // comparison. Every stored rule equal to this one is removed: two identical rules both go,
        // while "Docs" and "docs" count as different.
        var rules = _settings.Load()
            .Where(r => r.WhenTextContains != rule.WhenTextContains || r.ApplyTag != rule.ApplyTag)
            .ToList();
        _settings.Save(rules);
        _changed = true;
        Refresh();
    }

    private async Task UndoAsync()
    {
        // With an empty history, no confirmation is shown and nothing changes.
        var history = _tagger.History();
        if (history.Count == 0)
            return;

        // The wording follows the count. A count of 1 reads "the 1 tag", and 1234 reads "all 1,234
        // tags", with N0 grouping digits in the current culture.
        var confirmed = await ConfirmDialog.AskAsync(
            this,
            "Undo automatic tags",
            $"Remove {(history.Count == 1 ? "the 1 tag" : $"all {history.Count:N0} tags")} these rules applied? Tags you added yourself are not touched, and the screenshots themselves are not changed.",
            "Undo them",
            danger: true);

        if (!confirmed)
            return;

        // This acts on the full history, not only the rows on screen, and the following Refresh
        // then reads the history again to show the result.
        _tagger.UndoAll();
        _changed = true;
        Refresh();
    }

    // --- layout ---------------------------------------------------------

    private void Refresh()
    {
        // Both panels are emptied first because every row is recreated from the freshly loaded
        // data.
        _rules.Children.Clear();
        _history.Children.Clear();

        var rules = _settings.Load();
        if (rules.Count == 0)
        {
            _rules.Children.Add(new TextBlock { Text = "No rules yet. Nothing is being tagged automatically.", Foreground = GalleryTheme.TextMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            foreach (var rule in rules)
                _rules.Children.Add(BuildRuleRow(rule));
        }

        var applied = _tagger.History();
        // The heading counts the whole history, so it can show a larger number than the at most 50
        // rows drawn below it.
        _historyHeading.Text = applied.Count == 0
            ? "What the rules have done: nothing yet"
            : $"What the rules have done: {applied.Count:N0} tag(s)";

        // The most recent first. There can be a great many over time, so only the recent ones
        // are drawn -- the undo acts on all of them, not just the ones on screen.
        foreach (var entry in applied.Reverse().Take(50))
            _history.Children.Add(BuildHistoryRow(entry));
    }

    /// <summary>
    /// Builds one row with the rule's description and a Delete button. The click handler captures
    /// this row's rule, so Delete receives its two values.
    /// </summary>
    private Control BuildRuleRow(AutoTagRule rule)
    {
        var text = new TextBlock
        {
            Text = AutoTagger.Describe(rule),
            Foreground = GalleryTheme.Text,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var remove = new Button
        {
            Content = new TextBlock { Text = "Delete", FontSize = 11 },
            Foreground = GalleryTheme.Danger,
            Background = GalleryTheme.SurfaceRaised,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(9, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The accessible name carries the rule's description, so screen readers can tell the
        // Delete buttons apart.
        EditorAccessibility.Label(remove, "Delete the rule " + AutoTagger.Describe(rule));
        remove.Click += (_, _) => Delete(rule);

        // The "*,Auto" columns keep the button at its natural width and give the remaining width
        // to the text, which is trimmed with an ellipsis when it does not fit.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(remove, 1);
        grid.Children.Add(text);
        grid.Children.Add(remove);

        return new Border
        {
            Background = GalleryTheme.Surface,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Child = grid,
        };
    }

    /// <summary>
    /// Shows only the file name of the capture, the tag with a leading #, and the text that
    /// matched. For example, a capture at a full path tagged "work" because of "Slack" reads like
    /// "shot.png → #work (matched "Slack")".
    /// </summary>
    private static Control BuildHistoryRow(AutoTagApplication entry)
    {
        return new Border
        {
            Background = GalleryTheme.Surface,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6),
            Child = new TextBlock
            {
                Text = $"{Path.GetFileName(entry.CapturePath)}  →  #{entry.Tag}   (matched \"{entry.BecauseMatched}\")",
                Foreground = GalleryTheme.TextMuted,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
    }
}
