using System.Text;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Heading and caption wording for a guide step, derived from what OCR found.
///
/// This is starting text, not a result presented as fact. Only a control's own
/// name can be recovered from pixels, so inventing more than the name would mislead.
/// </summary>
public static class GuideCaptionGenerator
{
    /// <summary>
    /// Returns the heading and caption for one step.
    /// </summary>
    public static (string Heading, string Caption) Generate(string? applicationName, string? windowTitle, string? recognisedText, int stepNumber)
    {
        string heading = BuildHeading(applicationName, windowTitle, stepNumber);
        string caption = BuildCaption(windowTitle, recognisedText);
        return (heading, caption);
    }

    private static string BuildHeading(string? applicationName, string? windowTitle, int stepNumber)
    {
        // The application name wins over the window title; the step number is used only when both
        // are blank.
        if (!string.IsNullOrWhiteSpace(applicationName))
        {
            return Clean(applicationName);
        }

        if (!string.IsNullOrWhiteSpace(windowTitle))
        {
            return Clean(windowTitle);
        }

        return $"Step {stepNumber}";
    }

    private static string BuildCaption(string? windowTitle, string? recognisedText)
    {
        string? label = BestLabel(recognisedText);
        if (label != null)
        {
            return $"Click **{label}**.";
        }

        if (!string.IsNullOrWhiteSpace(windowTitle))
        {
            // Without a recognisable label the caption names only where the step happens, never an
            // action.
            return $"In **{Clean(windowTitle)}**.";
        }

        return "Describe what happens in this step.";
    }

    /// <summary>
    /// The most useful control name on screen: short, phrase-like, and short rather
    /// than long so an error message or a sentence already on the page is not echoed back as a
    /// "button". Longer text is not better input here; it is more likely to be body
    /// copy than something clickable.
    /// </summary>
    private static string? BestLabel(string? recognisedText)
    {
        if (string.IsNullOrWhiteSpace(recognisedText))
        {
            return null;
        }

        // Each line is cleaned before measuring, so a line of only characters above U+00FF drops
        // out as empty.
        var candidates = recognisedText
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Clean)
            .Where(line => line.Length > 0 && line.Length <= 40)
            .Where(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 5)
            .OrderBy(line => line.Length)
            .ToList();

        return candidates.Count > 0 ? candidates[0] : null;
    }

    /// <summary>
    /// Replaces typographic quotes and dashes with plain ones, turns an ellipsis into
    /// a space and drops every character above U+00FF.
    /// </summary>
    private static string Clean(string text)
    {
        string normalized = text
            .Replace('‘', '\'')
            .Replace('’', '\'')
            .Replace('“', '"')
            .Replace('”', '"')
            .Replace('–', '-')
            .Replace('—', '-')
            .Replace('…', ' ');

        var builder = new StringBuilder(normalized.Length);
        foreach (char character in normalized)
        {
            // Only Latin-1 characters survive; the typographic replacements above run first so
            // common quotes and dashes are kept as plain ones.
            if (character <= 0xFF)
            {
                builder.Append(character);
            }
        }

        // Trim runs last, so a space left by an ellipsis or a dropped character at either end is
        // removed.
        return builder.ToString().Trim();
    }
}
