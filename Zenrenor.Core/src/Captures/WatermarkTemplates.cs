using Zenrenor.Core.Documents;
using Zenrenor.Core.Storage;

namespace Zenrenor.Core.Captures;

/// <summary>
/// A complete watermark recipe, kept by name so a preferred look is one
/// choice away instead of a trip into the panel for every capture.
///
/// Applying one replaces what is there deliberately. A template whose image
/// has since moved or been deleted still applies — the render simply finds
/// nothing to draw, which is gentler than refusing to apply the rest.
/// </summary>
public sealed record WatermarkTemplate
{
    /// <summary>What it is called on the swatch — "Studio wash", "Client V1".</summary>
    public string Name { get; init; } = string.Empty;

    public WatermarkPreset Watermark { get; init; } = new();

    /// <summary>
    /// Freeze a working watermark under a name, keeping its text, image,
    /// placement and style.
    /// </summary>
    public static WatermarkTemplate From(string name, WatermarkObject watermark)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(watermark);
        // Enabled is forced on: a saved template always describes a watermark meant to be drawn.
        return new WatermarkTemplate
        {
            Name = name.Trim(),
            Watermark = new WatermarkPreset
            {
                Enabled = true,
                Text = watermark.Text,
                ImagePath = watermark.ImagePath,
                Anchor = watermark.Anchor,
                Margin = watermark.Margin,
                OffsetX = watermark.OffsetX,
                OffsetY = watermark.OffsetY,
                Scale = watermark.Scale,
                Angle = watermark.Angle,
                Tiled = watermark.Tiled,
                Opacity = watermark.Style.Opacity,
                Colour = watermark.Style.TextColour,
                FontSize = watermark.Style.FontSize,
                Bold = watermark.Style.Bold,
            },
        };
    }

    /// <summary>Replace a working watermark's recipe with this one.</summary>
    public void ApplyTo(WatermarkObject watermark)
    {
        ArgumentNullException.ThrowIfNull(watermark);
        watermark.Text = Watermark.Text;
        // Blank paths become null here too, matching ToAnnotation.
        watermark.ImagePath = string.IsNullOrWhiteSpace(Watermark.ImagePath) ? null : Watermark.ImagePath;
        watermark.Anchor = Watermark.Anchor;
        watermark.Margin = Watermark.Margin;
        watermark.OffsetX = Watermark.OffsetX;
        watermark.OffsetY = Watermark.OffsetY;
        watermark.Scale = Watermark.Scale;
        watermark.Angle = Watermark.Angle;
        watermark.Tiled = Watermark.Tiled;
        // Built with "with" so style fields this recipe does not carry keep their current values.
        watermark.Style = watermark.Style with
        {
            Opacity = Math.Clamp(Watermark.Opacity, 0f, 1f),
            TextColour = Watermark.Colour,
            Stroke = Watermark.Colour,
            FontSize = Watermark.FontSize,
            Bold = Watermark.Bold,
        };
    }

    /// <summary>
    /// A plain line about what the template puts on a capture, for the
    /// swatch tooltip and the message when one is applied.
    /// </summary>
    public string Describe()
    {
        // An image path wins over text in the description, and only its file name is shown.
        var what = !string.IsNullOrWhiteSpace(Watermark.ImagePath)
            ? Path.GetFileName(Watermark.ImagePath)
            : string.IsNullOrWhiteSpace(Watermark.Text) ? "nothing" : $"\"{Watermark.Text}\"";
        var place = Watermark.Tiled ? "repeated across the picture" : Friendly(Watermark.Anchor);
        // Angles under half a degree either way are left unmentioned, since they would print as
        // 0°.
        var turn = Math.Abs(Watermark.Angle) < 0.5f ? "" : $", turned {Watermark.Angle:0}°";
        // Opacity is shown unclamped, so a stored 1.5 reads as 150%.
        return $"{what}, {place}{turn}, at {Watermark.Opacity * 100f:0}% strength";
    }

    /// <summary>
    /// Any anchor not listed, including BottomRight, reads as bottom right.
    /// </summary>
    private static string Friendly(CanvasAnchor anchor) => anchor switch
    {
        CanvasAnchor.TopLeft => "top left",
        CanvasAnchor.TopCentre => "top centre",
        CanvasAnchor.TopRight => "top right",
        CanvasAnchor.MiddleLeft => "middle left",
        CanvasAnchor.Centre => "in the centre",
        CanvasAnchor.MiddleRight => "middle right",
        CanvasAnchor.BottomLeft => "bottom left",
        CanvasAnchor.BottomCentre => "bottom centre",
        _ => "bottom right",
    };
}

/// <summary>
/// The named watermarks a user reaches for, in the order they prefer.
/// </summary>
public sealed class WatermarkTemplateBook
{
    private readonly List<WatermarkTemplate> _templates = [];

    public WatermarkTemplateBook()
    {
    }

    public WatermarkTemplateBook(IEnumerable<WatermarkTemplate> templates)
    {
        ArgumentNullException.ThrowIfNull(templates);
        // Unnamed templates are dropped on load, since Find, Remove and Rename cannot reach them
        // by name. Duplicate names are kept as given.
        _templates.AddRange(templates.Where(t => !string.IsNullOrWhiteSpace(t.Name)));
    }

    /// <summary>
    /// Raised whenever the set changes — save, remove, rename, or reorder —
    /// so whoever owns the book can write it out at once.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Returns a copy, so callers can iterate while the book changes.
    /// </summary>
    public IReadOnlyList<WatermarkTemplate> All => _templates.ToList();

    public int Count => _templates.Count;

    /// <summary>Look a template up by name, ignoring case and surrounding space.</summary>
    public WatermarkTemplate? Find(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : _templates.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Save a recipe under a name, replacing any template already there.</summary>
    public WatermarkTemplate Save(string name, WatermarkObject watermark)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(watermark);
        var template = WatermarkTemplate.From(name, watermark);
        // Names match ignoring case, so saving "client v1" replaces "Client V1".
        _templates.RemoveAll(t => string.Equals(t.Name, template.Name, StringComparison.OrdinalIgnoreCase));
        // Newest at the front, which is where someone who keeps making new
        // looks will want to find the one they just made.
        _templates.Insert(0, template);
        Changed?.Invoke(this, EventArgs.Empty);
        return template;
    }

    public void Remove(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Changed fires only when something was actually removed.
        if (_templates.RemoveAll(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool MoveEarlier(string name) => Move(name, -1);

    public bool MoveLater(string name) => Move(name, 1);

    /// <summary>
    /// Move a template one place along the row. The row is the order the
    /// swatch serves them in.
    /// </summary>
    private bool Move(string name, int delta)
    {
        // Find matches by name only, so with duplicate names loaded only the first can be moved.
        var template = Find(name);
        if (template is null)
        {
            return false;
        }

        var from = _templates.IndexOf(template);
        var to = from + delta;
        // Moving the first entry earlier or the last later does nothing and returns false.
        if (to < 0 || to >= _templates.Count)
        {
            return false;
        }

        // Removing then inserting at the target index swaps the template with its neighbour. From
        // 2 with delta -1 it lands at 1.
        _templates.RemoveAt(from);
        _templates.Insert(to, template);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Give a template a new name. Renaming never replaces one already there:
    /// two templates sharing a name is exactly the ambiguity this book
    /// removed at save time.
    /// </summary>
    public bool Rename(string from, string to)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
        {
            return false;
        }

        var template = Find(from);
        if (template is null)
        {
            return false;
        }

        var name = to.Trim();
        var clash = Find(name);
        // A clash with the template itself is allowed, so a change of case only, such as "client"
        // to "Client", goes through.
        if (clash is not null && !string.Equals(clash.Name, template.Name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var index = _templates.IndexOf(template);
        // Records are immutable, so the renamed copy takes the same slot and the order is kept.
        _templates[index] = template with { Name = name };
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
