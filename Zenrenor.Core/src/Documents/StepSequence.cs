using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Zenrenor.Core.Documents;

/// <summary>
/// An auto-numbered run of step annotations within a page: <para/>
/// Steps that share a sequence take the next label as they are added, and renumber themselves
/// when one is removed or moved — so a procedure can be reordered without the numbers going stale.<para/>
/// It also carries the shape and style the next step is placed with.
/// </summary>
public sealed class StepSequence
{
    /// <summary>
    /// Kept private so every change of membership or order passes through a method that ends in
    /// Renumber.
    /// </summary>
    private readonly List<StepObject> _members = [];

    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Name { get; set; } = "Steps";
    public StepNumbering Numbering { get; set; } = StepNumbering.Numeric;
    public int StartAt { get; set; } = 1;

    /// <summary>The members in order. <c>Renumber</c> keeps each one's ordinal in step with its position.</summary>
    public IReadOnlyList<StepObject> Members => _members;

    /// <summary>The shape the next one is placed with. Not saved.</summary>
    [JsonIgnore] public StepShape? PendingShape { get; set; }

    /// <summary>The look the next one is placed with. Not saved.</summary>
    [JsonIgnore] public Zenrenor.Core.Styles.AnnotationStyle? PendingStyle { get; set; }

    public int Count => _members.Count;

    public void Add(StepObject step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Stamped before insertion so the step carries this run's id as soon as it is a member.
        step.SequenceId = Id;
        _members.Add(step);
        Renumber();
    }

    public void Insert(int index, StepObject step)
    {
        ArgumentNullException.ThrowIfNull(step);
        step.SequenceId = Id;
        // An index outside the list is clamped rather than thrown on: negative inserts at the
        // front, anything past the end appends.
        _members.Insert(Math.Clamp(index, 0, _members.Count), step);
        Renumber();
    }

    /// <summary>Drops the step from the run. The caller removes it from the page as well.</summary>
    public bool Remove(StepObject step)
    {
        if (!_members.Remove(step))
        {
            return false;
        }

        // Cleared only once the step was found, so a step that belongs to another run keeps that
        // run's id.
        step.SequenceId = null;
        Renumber();
        return true;
    }

    /// <summary>Removes the step with the given id, if it is a member, and renumbers the rest.</summary>
    public bool RemoveById(string stepId)
    {
        var step = _members.FirstOrDefault(s => s.Id == stepId);
        return step is not null && Remove(step);
    }

    /// <summary>Moves the step at <paramref name="fromIndex"/> to <paramref name="toIndex"/> and renumbers.</summary>
    public bool Move(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= _members.Count)
        {
            return false;
        }

        // Clamped to the last valid slot, since the step is taken out before being reinserted;
        // moving past the end lands it last.
        var target = Math.Clamp(toIndex, 0, _members.Count - 1);
        // Returns false for a move that would not change the order, so callers can tell nothing
        // happened.
        if (target == fromIndex)
        {
            return false;
        }

        var step = _members[fromIndex];
        _members.RemoveAt(fromIndex);
        _members.Insert(target, step);
        Renumber();
        return true;
    }

    public int IndexOf(StepObject step) => _members.IndexOf(step);

    /// <summary>The label the next appended step would carry.</summary>
    public string NextLabel() => Format(StartAt + _members.Count);

    /// <summary>Changing the numbering style re-renders every label.</summary>
    public void SetNumbering(StepNumbering numbering)
    {
        // Skips the relabel when the style is unchanged.
        if (Numbering == numbering)
        {
            return;
        }

        Numbering = numbering;
        Renumber();
    }

    /// <summary>Gives every member its current position. Called anywhere membership or order changes.</summary>
    public void Renumber()
    {
        for (var i = 0; i < _members.Count; i++)
        {
            var ordinal = StartAt + i;
            // Re-stamped here too, so members loaded by Rehydrate get this run's id.
            _members[i].SequenceId = Id;
            _members[i].Ordinal = ordinal;
            _members[i].Label = Format(ordinal);
        }
    }

    /// <summary>
    /// Ordered largest first, with the subtractive pairs in place, so the greedy loop in Roman
    /// emits 4 as "IV" rather than "IIII".
    /// </summary>
    private static readonly (int value, string numeral)[] RomanNumerals =
    [
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"),
        (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
    ];

    /// <summary>Reapplies <paramref name="steps"/> in ordinal order. Used on load, where the items arrive by id.</summary>
    public void Rehydrate(IEnumerable<StepObject> steps)
    {
        _members.Clear();
        // OrderBy is stable, so steps saved with equal ordinals keep their incoming order;
        // Renumber then closes any gaps or duplicates.
        _members.AddRange(steps.OrderBy(s => s.Ordinal));
        Renumber();
    }

    public string Format(int value) => FormatAs(Numbering, value);

    public static string FormatAs(StepNumbering numbering, int value) => numbering switch
    {
        StepNumbering.UpperAlpha => Alpha(value, upper: true),
        StepNumbering.LowerAlpha => Alpha(value, upper: false),
        StepNumbering.UpperRoman => Roman(value, upper: true),
        StepNumbering.LowerRoman => Roman(value, upper: false),
        _ => value.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Bijective base 26: 1 is "A", 26 is "Z", 27 is "AA", 28 is "AB". Values below 1 fall back to
    /// the first letter.
    /// </summary>
    private static string Alpha(int value, bool upper)
    {
        if (value < 1)
        {
            return upper ? "A" : "a";
        }

        var sb = new StringBuilder();
        for (var n = value; n > 0; n /= 26)
        {
            // The decrement makes each digit run 1–26 instead of 0–25, which is why there is no
            // zero letter and 26 stays "Z".
            n--;
            sb.Insert(0, (char)((upper ? 'A' : 'a') + n % 26));
        }

        return sb.ToString();
    }

    private static string Roman(int value, bool upper)
    {
        // Roman numerals have no zero or negatives, so these render as the first numeral instead
        // of an empty label.
        if (value < 1)
        {
            return upper ? "I" : "i";
        }

        var sb = new StringBuilder();
        var remaining = value;
        foreach (var (amount, numeral) in RomanNumerals)
        {
            while (remaining >= amount)
            {
                sb.Append(numeral);
                remaining -= amount;
            }
        }

        var roman = sb.ToString();
        return upper ? roman : roman.ToLowerInvariant();
    }
}
