using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.Core.Templates;
using SkiaSharp;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// The template canvas on its own: renders the template, and turns a drop into a (slot, path) pair.
/// Kept separate from the dialog so drop handling can be exercised without showing a modal window.
/// </summary>
internal sealed class TemplatePreview : Control
{
    private const double MaximumWidth = 620;
    private Avalonia.Media.Imaging.Bitmap? _image;
    private CaptureTemplate? _template;
    private double _scale = 1;
    private int _hoverSlot = -1;

    public TemplatePreview()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { _hoverSlot = -1; InvalidateVisual(); });
    }

    /// <summary>Raised when a single file has been imported and lands on a slot.</summary>
    public event EventHandler<SlotDrop>? SlotDropped;

    /// <summary>Raised when a slot is clicked, so the dialog can open the file picker for it.</summary>
    public event EventHandler<int>? SlotClicked;

    /// <summary>Raised when a dropped file could not be imported, with the reason.</summary>
    public event EventHandler<string>? ImportRejected;

    public void Show(CaptureTemplate template)
    {
        _template = template;
        // Templates wider than 620 are scaled down to fit and narrower ones are never enlarged, so
        // a 1240-wide template gets a scale of 0.5. A zero or negative width falls back to 1
        // rather than dividing by it.
        _scale = template.Width <= 0 ? 1 : Math.Min(1, MaximumWidth / template.Width);
        Width = template.Width * _scale;
        Height = template.Height * _scale;
        // The old bitmap is released before the new render, so if rendering fails the control
        // draws no template instead of a stale one.
        _image?.Dispose();
        try
        {
            using var rendered = TemplateRenderer.Render(template);
            _image = Zenrenor.App.QuickAnnotate.QuickAnnotateCanvas.ToAvalonia(rendered);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _image = null;
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (_image is not null)
            context.DrawImage(_image, new Rect(0, 0, Bounds.Width, Bounds.Height));
        // The hover highlight is drawn over the rendered template, so it shows only while a drag
        // is over a slot.
        if (_template is null || _hoverSlot < 0) return;
        var slot = _template.Slots.FirstOrDefault(s => s.Index == _hoverSlot);
        if (slot is null) return;
        var area = ToControl(slot.Bounds);
        context.FillRectangle(Tokens.AccentSoftBrush, area);
        context.DrawRectangle(new Pen(Tokens.AccentBrush, 3), area);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var slot = SlotAt(e.GetPosition(this));
        if (slot is not null) SlotClicked?.Invoke(this, slot.Index);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        var slot = SlotAt(e.GetPosition(this));
        // Copy is offered only when the pointer is over a slot and the payload holds a file with a
        // known image extension, so other drops are refused before they land.
        e.DragEffects = slot is not null && FirstImage(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
        var next = slot?.Index ?? -1;
        // Drag-over fires for every pointer move, so the control redraws only when the hovered
        // slot actually changes.
        if (next == _hoverSlot) return;
        _hoverSlot = next;
        InvalidateVisual();
    }

    /// <summary>
    /// Only the first file with a recognised extension is used. Any extra files in a multi-file
    /// drop are ignored.
    /// </summary>
    private static string? FirstImage(DragEventArgs e) =>
        e.Data.GetFiles()?.Select(item => item.TryGetLocalPath())
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)
                && Zenrenor.Core.Export.ImageFormatInfo.FromExtension(Path.GetExtension(p!)) is not null);

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // The highlight is cleared before anything else so it never outlives the drop, even when
        // the drop lands outside a slot.
        _hoverSlot = -1;
        var slot = SlotAt(e.GetPosition(this));
        var path = FirstImage(e);
        if (slot is null || path is null) { InvalidateVisual(); return; }

        HandleDroppedFile(slot.Index, path);
        InvalidateVisual();
    }

    private void HandleDroppedFile(int slotIndex, string candidatePath)
    {
        // Files are imported before the event is raised, so listeners receive the imported path
        // and never the dropped original.
        var file = ImportPipeline.ImportOne(candidatePath, out var reason);
        if (file is null) { ImportRejected?.Invoke(this, reason ?? "That file could not be imported."); return; }
        SlotDropped?.Invoke(this, new SlotDrop(slotIndex, file.SafePath));
    }

    /// <summary>Drives the drop path by hand, where a synthetic automation event cannot carry a real drag payload.</summary>
    internal void SimulateDropForTest(int slotIndex, string candidatePath) => HandleDroppedFile(slotIndex, candidatePath);

    /// <summary>
    /// Pointer positions are divided by the scale to get template coordinates; at scale 0.5,
    /// control point (100, 40) maps to (200, 80).
    /// </summary>
    private TemplateSlot? SlotAt(Point point) =>
        _template?.SlotAt(new SKPoint((float)(point.X / _scale), (float)(point.Y / _scale)));

    private Rect ToControl(SKRect rect) =>
        new(rect.Left * _scale, rect.Top * _scale, rect.Width * _scale, rect.Height * _scale);
}

/// <summary>A completed drop: an imported image and the slot it should fill.</summary>
internal sealed record SlotDrop(int SlotIndex, string Path);
