using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Editor;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Gallery;

/// <summary>
/// Renames and deletes tags across the whole library: one row per tag, with how many captures
/// carry it. Resolves to whether anything changed.
/// </summary>
internal sealed class TagManagerDialog : Window
{
    private readonly LibraryIndex _index;
    private readonly StackPanel _rows = new() { Spacing = 4 };
    private bool _changed;

    private TagManagerDialog(LibraryIndex index)
    {
        _index = index;
        Title = "Manage tags";
        Width = 480;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = GalleryTheme.Background;

        var close = new Button
        {
            Content = new TextBlock { Text = "Done", FontSize = 13 },
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true,
        };
        close.Click += (_, _) => Close();

        var layout = new DockPanel { Margin = new Avalonia.Thickness(22, 24) };
        var heading = new TextBlock
        {
            Text = "Tags",
            Foreground = GalleryTheme.Text,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        layout.Children.Add(heading);
        layout.Children.Add(close);
        // The scroller is added last so the DockPanel gives it all the space left between the
        // heading and the button.
        layout.Children.Add(new ScrollViewer { Content = _rows, Margin = new Avalonia.Thickness(0, 0, 0, 12) });
        Content = layout;
        Fill();
    }

    public static async Task<bool> ShowAsync(Window owner, LibraryIndex index)
    {
        var dialog = new TagManagerDialog(index);
        await dialog.ShowDialog(owner);
        // Read only after the dialog closes. It is true if any rename or delete went through, even
        // when a later prompt was cancelled.
        return dialog._changed;
    }

    private void Fill()
    {
        // Fill runs again after every change, so old rows are cleared to show fresh counts and
        // merged names.
        _rows.Children.Clear();
        var tags = _index.Tags();
        if (tags.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "No captures carry a tag yet.", Foreground = GalleryTheme.TextMuted, FontSize = 13 });
            return;
        }

        foreach (var tag in tags)
        {
            var rename = new Button { Content = "Rename", FontSize = 12 };
            var delete = new Button { Content = "Delete", FontSize = 12 };
            EditorAccessibility.Label(rename, "Rename " + tag.Name, "Renames this tag on every capture");
            EditorAccessibility.Label(delete, "Delete " + tag.Name, "Removes this tag from every capture");
            // Each handler keeps the name and count from when its row was built. Fill rebuilds the
            // rows so these stay current.
            rename.Click += async (_, _) => await RenameAsync(tag);
            delete.Click += async (_, _) => await DeleteAsync(tag);

            var row = new DockPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { rename, delete } };
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(new TextBlock
            {
                Text = $"{tag.Name}  ({tag.Count})",
                Foreground = GalleryTheme.Text,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            });
            _rows.Children.Add(row);
        }
    }

    private async Task RenameAsync(TagCount tag)
    {
        var answer = await PromptDialog.AskAsync(this, "Rename tag",
            $"The new name replaces \u201c{tag.Name}\u201d on {tag.Count} capture(s). A name already in use merges the two.",
            Array.Empty<string>(), "Rename", tag.Name);
        // A blank answer or the same trimmed name changes nothing, so the dialog returns without
        // marking a change. The comparison is case-sensitive, so a different casing still renames.
        if (string.IsNullOrWhiteSpace(answer) || answer.Trim() == tag.Name) return;
        _index.RenameTag(tag.Name, answer.Trim());
        _changed = true;
        Fill();
    }

    private async Task DeleteAsync(TagCount tag)
    {
        var sure = await ConfirmDialog.AskAsync(this, "Delete tag",
            $"\u201c{tag.Name}\u201d comes off {tag.Count} capture(s). The captures themselves stay.", "Delete", danger: true);
        if (!sure) return;
        _index.DeleteTag(tag.Name);
        _changed = true;
        Fill();
    }
}
