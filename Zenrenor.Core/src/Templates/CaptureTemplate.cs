using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace Zenrenor.Core.Templates;

/// <summary>
/// One image slot in a template — where a picture goes and what should be written
/// beside it.
/// </summary>
public sealed class TemplateSlot
{
    /// <summary>Position in the template, top‑left origin, template pixels.</summary>
    public SKRect Bounds { get; set; }

    /// <summary>The image dropped here, or null if the slot is still empty.</summary>
    public string? ImagePath { get; set; }

    /// <summary>A short title drawn above the image.</summary>
    public string? Heading { get; set; }

    /// <summary>A "why" line drawn under the image.</summary>
    public string? Caption { get; set; }

    /// <summary>A step number / label, for kinds that use one (steps, timeline).</summary>
    public string? Marker { get; set; }

    /// <summary>Index of the slot within its template.</summary>
    public required int Index { get; init; }

    /// <summary>True once an image has been dropped in.</summary>
    public bool IsFilled => !string.IsNullOrWhiteSpace(ImagePath);

    /// <summary>Puts an image in the slot, optionally naming it and annotating it.</summary>
    public void Fill(string path, string? heading = null, string? caption = null)
    {
        // The path is always replaced. A null heading or caption keeps what is already there,
        // which is how the prefilled "Before" and "After" labels survive a fill without a heading.
        ImagePath = path;
        if (heading is not null) Heading = heading;
        if (caption is not null) Caption = caption;
    }

    /// <summary>Empties the slot.</summary>
    public void Empty()
    {
        // Marker is left alone. It belongs to the slot's position and is rewritten by Reflow for
        // the numbered kinds.
        ImagePath = null;
        Heading = null;
        Caption = null;
    }
}

/// <summary>
/// The look of a template: colours, type and spacing. Kept separate from the
/// arrangement so a theme can be swapped without re‑flowing the slots.
/// </summary>
public sealed record TemplateStyle
{
    /// <summary>Page background.</summary>
    public SKColor Background { get; init; } = SKColors.White;

    /// <summary>Card / panel fill.</summary>
    public SKColor Panel { get; init; } = new(244, 245, 247);

    /// <summary>Primary text colour.</summary>
    public SKColor Ink { get; init; } = new(27, 29, 34);

    /// <summary>Secondary text — captions, timestamps.</summary>
    public SKColor Muted { get; init; } = new(107, 115, 130);

    /// <summary>Accent for rules, markers and the brand mark.</summary>
    public SKColor Accent { get; init; } = new(229, 72, 74);

    /// <summary>Text set on top of <see cref="Accent"/>.</summary>
    public SKColor OnAccent { get; init; } = SKColors.White;

    /// <summary>Body font. Falls back to the platform default when unavailable.</summary>
    public string FontFamily { get; init; } = "Segoe UI";

    /// <summary>Heading size, in template pixels.</summary>
    public float HeadingSize { get; init; } = 20f;

    /// <summary>Caption size, in template pixels.</summary>
    public float CaptionSize { get; init; } = 14f;

    /// <summary>Space between slots.</summary>
    public float Gutter { get; init; } = 24f;

    /// <summary>Space around the page edge.</summary>
    public float Padding { get; init; } = 32f;

    /// <summary>Corner radius on image slots.</summary>
    public float CornerRadius { get; init; } = 8f;

    /// <summary>Hairline border thickness; 0 for none.</summary>
    public float BorderWidth { get; init; } = 1f;

    /// <summary>A light style — the default.</summary>
    public static readonly TemplateStyle Default = new();

    /// <summary>A dark style, for evening documentation.</summary>
    public static readonly TemplateStyle Dark = new()
    {
        Background = new(22, 24, 29),
        Panel = new(31, 34, 40),
        Ink = new(232, 236, 242),
        Muted = new(154, 162, 177)
    };
}

/// <summary>
/// A composition made from captures: the arrangement of slots and the style it is
/// drawn in, together answering one question — what is this document *for*.
///
/// This is the domain type only. Turning it into pixels is a renderer's job, so the
/// same model can serve several outputs without depending on a UI framework.
/// </summary>
public sealed class CaptureTemplate
{
    /// <summary>
    /// Creates a template of the given kind with the given number of empty slots.
    /// </summary>
    private CaptureTemplate(TemplateKind kind, int slotCount)
    {
        Kind = kind;
        // Index starts at 0 and runs in slot order; Renumber and AddSlot keep it equal to the list
        // position.
        for (int i = 0; i < slotCount; i++) _slots.Add(new TemplateSlot { Index = i });
    }
    /// <summary>The arrangement.</summary>
    public TemplateKind Kind { get; }

    /// <summary>The image slots, in reading order.</summary>
    public IReadOnlyList<TemplateSlot> Slots => _slots;
    private readonly List<TemplateSlot> _slots = [];

    /// <summary>Heading shown across the top of the page; may be empty.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>The look.</summary>
    public TemplateStyle Style { get; set; } = TemplateStyle.Default;

    /// <summary>Page width in template pixels. Height is derived from the layout.</summary>
    public int Width { get; set; } = 1200;

    /// <summary>How many columns a <see cref="TemplateKind.Grid"/> wraps into.</summary>
    public int Columns { get; set; } = 2;

    /// <summary>Target height of each image slot.</summary>
    public float SlotHeight { get; set; } = 360f;

    /// <summary>Page height, computed by <see cref="Reflow"/>.</summary>
    public int Height { get; private set; }

    // -- Factories -------------------------------------------------------

    /// <summary>
    /// Starts a template of a given kind with a sensible number of empty slots.
    /// A before‑and‑after comparison prefills its two labels, so the thing being
    /// compared can be said without re‑typing it on every composition.
    /// </summary>
    public static CaptureTemplate Create(TemplateKind kind, int slots = 0)
    {
        // A slot count of zero or less picks the kind's default: two for before-and-after, four
        // for grid and timeline, and three for anything else.
        int count = slots > 0 ? slots : kind switch
        {
            TemplateKind.BeforeAndAfter => 2,
            TemplateKind.Grid => 4,
            TemplateKind.Timeline => 4,
            _ => 3
        };

        // A before-and-after template always gets exactly two slots, whatever count was asked for.
        // AddSlot and RemoveSlot then keep it at two.
        var template = new CaptureTemplate(kind, kind == TemplateKind.BeforeAndAfter ? 2 : count);

        // The labels need both slots to exist, so this runs after construction.
        if (kind == TemplateKind.BeforeAndAfter)
        {
            template._slots[0].Heading = "Before";
            template._slots[1].Heading = "After";
        }

        // Without this call Bounds and Height stay at zero until the first change.
        template.Reflow();
        return template;
    }
    
    // -- Arranging ------------------------------------------------------

    /// <summary>
    /// Adds an empty slot at the end. Position is never the caller's to compute: the
    /// arrangement decides where a slot may live and reflows every slot after each
    /// change, so a slot handed to a layout the caller laid out would be overwritten
    /// by the next change rather than survive in the place it was given.
    /// </summary>
    public TemplateSlot AddSlot()
    {
        if (Kind == TemplateKind.BeforeAndAfter)
            throw new InvalidOperationException(
                "A before-and-after template holds exactly two captures.");

        // The new index equals the old count, so indices stay contiguous from 0.
        var slot = new TemplateSlot { Index = _slots.Count };
        _slots.Add(slot);
        Reflow();
        return slot;
    }

    /// <summary>Removes a slot and tidies the remaining numbering.</summary>
    public bool RemoveSlot(int index)
    {
        if (Kind == TemplateKind.BeforeAndAfter) return false;
        // An out-of-range index is reported as false rather than thrown.
        if (index < 0 || index >= _slots.Count) return false;

        _slots.RemoveAt(index);
        // This runs before Reflow, so positions are computed for the rebuilt list.
        Renumber();
        Reflow();
        return true;
    }

    /// <summary>Puts a capture into a slot.</summary>
    public bool FillSlot(int index, string imagePath, string? heading = null, string? caption = null)
    {
        if (index < 0 || index >= _slots.Count) return false;
        _slots[index].Fill(imagePath, heading, caption);
        Reflow();
        return true;
    }

    /// <summary>The slot under a point on the page, or null if the point is in a gap.</summary>
    public TemplateSlot? SlotAt(SKPoint point) =>
        _slots.FirstOrDefault(s => s.Bounds.Contains(point.X, point.Y));

    /// <summary>
    /// Swaps the contents of two slots.
    /// </summary>
    public bool MoveSlot(int from, int to)
    {
        // Moving a slot onto itself counts as a no-op and returns false.
        if (from < 0 || to < 0 || from >= _slots.Count || to >= _slots.Count || from == to)
            return false;

        // Only the image, heading and caption change places. Bounds and Marker stay with the
        // position, so step numbers keep reading 1, 2, 3 down the page.
        var moving = _slots[from];
        var target = _slots[to];

        // Exchange the occupants: a step guide is ordered, so dragging a screenshot into
        // the third slot should put it there without renumbering the others by hand.
        (moving.ImagePath, target.ImagePath) = (target.ImagePath, moving.ImagePath);
        (moving.Heading, target.Heading) = (target.Heading, moving.Heading);
        (moving.Caption, target.Caption) = (target.Caption, moving.Caption);

        Reflow();
        return true;
    }

    /// <summary>
    /// Each slot is replaced by a new instance carrying the same content and a fresh Index. A
    /// TemplateSlot reference taken earlier, for example from AddSlot, is then no longer the object
    /// held in Slots.
    /// </summary>
    private void Renumber()
    {
        for (int i = 0; i < _slots.Count; i++)
        {
            var old = _slots[i];
            _slots[i] = new TemplateSlot
            {
                Index = i,
                Bounds = old.Bounds,
                ImagePath = old.ImagePath,
                Heading = old.Heading,
                Caption = old.Caption,
                Marker = old.Marker
            };
        }
    }

    // -- Layout ---------------------------------------------------------

    /// <summary>
    /// Works out where every slot sits and how tall the page is. Done in template
    /// pixels rather than on screen, so every output shows the same arrangement.
    /// </summary>
    public void Reflow()
    {
        var s = Style;

        // Room for the page title, if there is one.
        float titleBand = string.IsNullOrWhiteSpace(Title) ? 0f : s.HeadingSize * 2.2f;

        // The top of the layout: everything below reads relative to this, so a title
        // shifts every kind together rather than one of them forgetting it exists.
        float top = s.Padding + titleBand;

        // Each case advances top past its content, so the page height falls out of the final top
        // plus bottom padding.
        switch (Kind)
        {
            case TemplateKind.Grid:
            {
                // Slots fill the page width in equal columns, wrapping into rows.
                int columns = Math.Max(1, Columns);
                // Defaults give (1200 - 64 - 24) / 2 = 556 pixels per column.
                float gridWidth = (Width - s.Padding * 2 - s.Gutter * (columns - 1)) / columns;
                float slotHeight = SlotHeight;

                for (int i = 0; i < _slots.Count; i++)
                {
                    int col = i % columns;
                    // Slots fill a row left to right before wrapping, so slot 2 of 2 columns
                    // starts row 1.
                    int row = i / columns;

                    float x = s.Padding + col * (gridWidth + s.Gutter);
                    // The row pitch includes the caption band. With defaults that is 360 + 24 +
                    // 30.8 = 414.8.
                    float y = top + row * (slotHeight + s.Gutter + CaptionBand(s));

                    _slots[i].Bounds = new SKRect(x, y, x + gridWidth, y + slotHeight);
                }

                // A partly filled last row still takes a full row of height. Five slots in two
                // columns make three rows.
                int rows = (int)Math.Ceiling((double)_slots.Count / columns);
                top += rows * (slotHeight + s.Gutter + CaptionBand(s));
                break;
            }

            // The heading strip above the pair (20 × 1.8 = 36 pixels by default) is shared by both
            // images, so they sit at the same y.
            case TemplateKind.BeforeAndAfter:
            {
                // Side by side.
                float width = (Width - s.Padding * 2 - s.Gutter) / 2f;

                for (int i = 0; i < _slots.Count; i++)
                {
                    float x = s.Padding + i * (width + s.Gutter);
                    float y = top + s.HeadingSize * 1.8f;
                    _slots[i].Bounds = new SKRect(x, y, x + width, y + SlotHeight);
                }

                top += s.HeadingSize * 1.8f + SlotHeight + CaptionBand(s);
                break;
            }

            // With defaults the spine sits at x 80, and cards start at 120 and are 1048 pixels
            // wide.
            case TemplateKind.Timeline:
            {
                // A spine on the left with markers, cards to its right.
                float spine = s.Padding + 48f;
                float cardX = spine + 40f;
                float cardWidth = Width - cardX - s.Padding;

                for (int i = 0; i < _slots.Count; i++)
                {
                    // Markers are rewritten on every reflow, so they always count 1 upward in slot
                    // order.
                    _slots[i].Marker = (i + 1).ToString(CultureInfo.InvariantCulture);
                    _slots[i].Bounds = new SKRect(cardX, top, cardX + cardWidth, top + SlotHeight);
                    top += SlotHeight + s.Gutter + CaptionBand(s);
                }
                break;
            }

            // Any kind without its own case is laid out as a step guide.
            case TemplateKind.StepGuide:
            default:
            {
                // Numbered steps, each its own band going down the page.
                float indent = s.Padding + 64f;
                // With defaults the indent is 96 pixels, leaving 1072 pixels of width, and each
                // heading band is 20 × 1.6 = 32 pixels.
                float width = Width - indent - s.Padding;

                for (int i = 0; i < _slots.Count; i++)
                {
                    _slots[i].Marker = (i + 1).ToString(CultureInfo.InvariantCulture);

                    // Space for the step's own heading before its image.
                    float headingBand = string.IsNullOrWhiteSpace(_slots[i].Heading)
                        ? s.HeadingSize * 1.6f : s.HeadingSize * 1.6f;

                    _slots[i].Bounds = new SKRect(
                        indent, top + headingBand, indent + width, top + headingBand + SlotHeight);

                    top += headingBand + SlotHeight + s.Gutter + CaptionBand(s);
                }
                break;
            }
        }

        // Rounded up so the fractional layout is never clipped. Four grid slots with defaults and
        // no title give 32 + 2 × 414.8 + 32 = 893.6, which becomes 894.
        Height = (int)Math.Ceiling(top + s.Padding);
    }

    /// <summary>Room left under each image for its caption.</summary>
    private static float CaptionBand(TemplateStyle style) => style.CaptionSize * 2.2f;
}
