using System;
using System.Collections.Generic;
using System.Globalization;
using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A provenance stamp - where this shot came from. "{datetime}  ·  {app}  ·
/// {title}" reads as "9/11/2025 3:04 PM  ·  Zenrenor  ·  Capture info";
/// the placeholders come from a <see cref="CaptureMetadata"/> record and
/// the machine, and an unknown one stays as written so a typo is
/// visible rather than silently blank.
/// </summary>
public sealed class CaptureInfoObject : AnnotationObject
{
    public override ToolKind Tool => ToolKind.CaptureInfo;

    public string Template { get; set; } = "{datetime}  ·  {app}  ·  {title}";

    public CanvasAnchor Anchor { get; set; } = CanvasAnchor.BottomLeft;
    public float Margin { get; set; } = 16;

    /// <summary>The document size the stamp's position was computed for.
    /// Carried so the object knows where the right and bottom are without
    /// being handed a canvas.</summary>
    public SKSize CanvasSize { get; set; } = new(0, 0);

    /// <summary>
    /// The resolved string as last rendered. Kept on the object so it is
    /// cloned with it and the bounds measure the text that was drawn.
    /// </summary>
    public string? Resolved { get; set; }

    public string Resolve(CaptureMetadata? metadata)
    {
        string text = Template;
        // A record's creation time is shown in local time; with no record the stamp shows the
        // moment of rendering, so it changes on every redraw.
        DateTimeOffset created = metadata?.CreatedUtc.ToLocalTime() ?? DateTimeOffset.Now;
        CultureInfo culture = CultureInfo.CurrentCulture;

        string Replace(string name, Func<string?> value)
        {
            // The contains check keeps the value delegate from running when its placeholder is
            // absent, so unused fields never touch the record or the machine.
            if (!text.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
            // Matching ignores case, so "{App}" and "{APP}" resolve too; a null value collapses to
            // an empty string and the separator cleanup below removes what is left.
            return text.Replace(name, value() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        // "{datetime}" is replaced before "{date}" and "{time}", and none of the three is a
        // substring of another, so the order cannot corrupt a longer token.
        text = Replace("{datetime}", () => created.ToString("g", culture));
        text = Replace("{date}", () => created.ToString("d", culture));
        text = Replace("{time}", () => created.ToString("t", culture));

        text = Replace("{app}", () => metadata?.SourceApplication);
        text = Replace("{exe}", () => metadata?.SourceExecutable);
        text = Replace("{title}", () => metadata?.WindowTitle);
        text = Replace("{url}", () => metadata?.Url);

        text = Replace("{monitor}", () => metadata?.MonitorId);
        // DPI uses the invariant culture so a decimal value reads the same on every locale, while
        // dates deliberately follow the current culture.
        text = Replace("{dpi}", () => metadata?.Dpi.ToString(CultureInfo.InvariantCulture));
        text = Replace("{size}", () => metadata is null ? null : $"{metadata.Width}x{metadata.Height}");
        text = Replace("{mode}", () => metadata?.Mode.ToString());
        text = Replace("{machine}", () => Environment.MachineName);
        text = Replace("{user}", () => Environment.UserName);

        // Empty fields must not leave a dangling separator behind.
        while (text.Contains("·  ·") || text.Contains("·    ·"))
        {
            // Looped because one pass only merges adjacent pairs: "a ·  ·  · b" needs two passes
            // to reach "a · b".
            text = text.Replace("·    ·", "·").Replace("·  ·", "·");
        }
        // Strips separators left at either end when the first or last field is empty, e.g. "·
        // Zenrenor" becomes "Zenrenor".
        return text.Trim().Trim('·', ' ');
    }

    /// <summary>It belongs to the capture, not the scene.</summary>
    public override bool ExpandsCanvas => false;

    protected override SKRect LocalBounds
    {
        get
        {
            // Without a known document size the stamp is placed as if on an 800x600 canvas, until
            // a render supplies the real size.
            SKRect document = CanvasSize.Width > 0
                ? new SKRect(0, 0, CanvasSize.Width, CanvasSize.Height)
                : new SKRect(0, 0, 800, 600);

            using SKPaint paint = TextLayout.CreateTextPaint(Style);
            // Measures the last rendered text, falling back to the raw template before the first
            // render, so bounds can differ from the drawn text until then.
            SKSize text = TextLayout.Measure(TextLayout.Wrap(Resolved ?? Template, paint, 0), Style, paint);
            var box = new SKSize(text.Width + Style.Padding * 2, text.Height + Style.Padding * 2);

            // Centre anchors fall to the default arm: Top, Bottom and Center centre horizontally,
            // and MiddleLeft, MiddleRight and Center centre vertically.
            float x = Anchor switch
            {
                CanvasAnchor.TopLeft or CanvasAnchor.MiddleLeft or CanvasAnchor.BottomLeft
                    => document.Left + Margin,
                CanvasAnchor.TopRight or CanvasAnchor.MiddleRight or CanvasAnchor.BottomRight
                    => document.Right - Margin - box.Width,
                _ => document.MidX - box.Width / 2,
            };
            float y = Anchor switch
            {
                CanvasAnchor.TopLeft or CanvasAnchor.Top or CanvasAnchor.TopRight
                    => document.Top + Margin,
                CanvasAnchor.BottomLeft or CanvasAnchor.Bottom or CanvasAnchor.BottomRight
                    => document.Bottom - Margin - box.Height,
                _ => document.MidY - box.Height / 2,
            };
            return new SKRect(x, y, x + box.Width, y + box.Height);
        }
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (context.DocumentSize.Width > 0)
        {
            // A zero-width document size keeps the previously stored size rather than overwriting
            // it.
            CanvasSize = context.DocumentSize;
        }

        // Resolved before the bounds are taken, so the text laid out is the
        // text that is drawn.
        Resolved = Resolve(context.Metadata);
        // A template that resolves to nothing draws no plate either, rather than an empty box.
        if (string.IsNullOrWhiteSpace(Resolved))
        {
            return;
        }

        SKRect bounds = LocalBounds;
        if (Style.TextBackground.Alpha > 0)
        {
            using var plate = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Fill,
                Color = Style.WithOpacity(Style.TextBackground),
            };
            // The plate uses half the style's corner radius, clamped so a negative radius never
            // reaches the round rect.
            float radius = Math.Max(0, Style.CornerRadius / 2);
            canvas.DrawRoundRect(new SKRoundRect(bounds, radius, radius), plate);
        }

        using SKPaint paint = TextLayout.CreateTextPaint(Style);
        IReadOnlyList<string> lines = TextLayout.Wrap(Resolved, paint, 0);
        TextLayout.Draw(
            canvas, lines,
            new SKRect(bounds.Left + Style.Padding, bounds.Top + Style.Padding,
                       bounds.Right - Style.Padding, bounds.Bottom - Style.Padding),
            Style, paint);
    }

    protected override bool OnHitTest(SKPoint localPoint)
        => WithinGrabDistance(LocalBounds, localPoint, 0);

    protected override AnnotationObject CloneCore() => new CaptureInfoObject
    {
        Template = Template, Anchor = Anchor, Margin = Margin, CanvasSize = CanvasSize, Resolved = Resolved,
    };
}
