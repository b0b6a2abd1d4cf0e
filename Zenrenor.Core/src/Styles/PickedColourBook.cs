using SkiaSharp;

namespace Zenrenor.Core.Styles;

// All of the colours you've picked, the ones you've kept and the ones that have simply gone past,
// held in one list.
//
//   - `Remember` puts a colour at the front of the recent ones. It keeps at most `MostRecentKept`
//     of them. A colour that is already saved is left alone, name and all.
//
//   - `Save` keeps a colour under a name. It takes the colour out of the recent ones first.
//
//   - `Forget` takes a colour out altogether, whichever end it was sitting at. `ClearRecent`
//     takes only the recent ones and leaves the named ones.
//
//   - `Changed` is raised whenever any of these actually changes the list.
public sealed class PickedColourBook
{
    public const int MostRecentKept = 12;

    private readonly List<PickedColour> _colours = new();

    public PickedColourBook()
    {
    }

    /// <summary>
    /// The given colours are kept as passed, without trimming to the cap or removing repeats.
    /// </summary>
    public PickedColourBook(IEnumerable<PickedColour> colours)
    {
        ArgumentNullException.ThrowIfNull(colours);
        _colours.AddRange(colours);
    }

    public event EventHandler? Changed;

    // The saved ones first, then the recent ones.
    public IReadOnlyList<PickedColour> All =>
        _colours.Where(c => c.IsSaved).Concat(_colours.Where(c => !c.IsSaved)).ToList();

    public IReadOnlyList<PickedColour> Saved => _colours.Where(c => c.IsSaved).ToList();

    public IReadOnlyList<PickedColour> Recent => _colours.Where(c => !c.IsSaved).ToList();

    public void Remember(SKColor colour)
    {
        var hex = PickedColour.ToHex(colour);
        // Hex comparison ignores case, so the same colour written in upper or lower case counts as
        // one entry.
        var existing = _colours.FirstOrDefault(c => string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && existing.IsSaved)
        {
            return;
        }

        if (existing is not null)
        {
            _colours.Remove(existing);
        }

        // New picks go to the front, so with the cap of 12 the thirteenth recent colour is the one
        // trimmed.
        _colours.Insert(0, new PickedColour(hex, null));
        Trim();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Save(SKColor colour, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var hex = PickedColour.ToHex(colour);
        // Every copy of the colour is dropped, recent or saved, so saving an already-named colour
        // renames it rather than adding a second.
        _colours.RemoveAll(c => string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase));
        _colours.Insert(0, new PickedColour(hex, name.Trim()));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Forget(string hex)
    {
        // Changed is raised only when something was removed; an unknown hex does nothing.
        if (_colours.RemoveAll(c => string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ClearRecent()
    {
        if (_colours.RemoveAll(c => !c.IsSaved) == 0)
        {
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Trim()
    {
        // Only unsaved colours count towards the cap; saved ones are skipped over and never
        // trimmed. The list is copied first because removing while enumerating it would throw.
        foreach (var stale in _colours.Where(c => !c.IsSaved).Skip(MostRecentKept).ToList())
        {
            _colours.Remove(stale);
        }
    }
}
