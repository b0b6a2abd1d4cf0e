using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Storage;

/// <summary>
/// What a saved file is called, built from a template the user writes, for example:
///
/// <code>
/// {date}_{time}_{app}
/// site_{date}_capture
/// {app}_{title}_{date}
/// </code>
/// </summary>
public static class FilenameTemplate
{
    public const string Default = "{date}_{time}_{app}";

    // Windows paths are limited to 260 characters and a template that keeps every token can get
    // close without ever being asked to.
    private const int MaxNameLength = 120;

    /// <summary>
    /// Expands a template into a file name WITHOUT an extension &mdash; the caller adds ".png" for a
    /// screenshot or ".mp4" for a recording.
    /// </summary>
    public static string Expand(string template, CaptureMetadata metadata, int counter, string? userName = null)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            template = Default;
        }

        // Every date and time token is taken from this one value, so "{date}" and "{time}" can
        // never straddle midnight between them.
        var local = metadata.CreatedUtc.ToLocalTime();
        // Sized for the template plus some growth from expanded tokens; it grows further if a
        // title is long.
        var builder = new StringBuilder(template.Length + 32);
        var index = 0;

        while (index < template.Length)
        {
            var c = template[index];
            if (c != '{')
            {
                builder.Append(c);
                index++;
                continue;
            }

            // The search starts after the opening brace, so "{}" gives an empty token, which no
            // case matches and which therefore stays as "{}".
            var close = template.IndexOf('}', index + 1);
            if (close < 0)
            {
                // An unclosed brace is literal text, not a token: "Site {name" is a perfectly good
                // file name and should survive as it was typed.
                builder.Append(template.AsSpan(index));
                break;
            }

            // Tokens match without regard to case, so "{DATE}" and "{date}" both expand; an
            // unknown token comes back lower-cased inside its braces.
            var token = template.Substring(index + 1, close - index - 1).ToLowerInvariant();
            builder.Append(Resolve(token, metadata, local, counter, userName));
            index = close + 1;
        }

        // Sanitising runs on the whole expanded name, so a window title carrying a slash or colon
        // is cleaned along with the literal text.
        var name = Sanitise(builder.ToString());
        // Cutting happens after sanitising, and the trailing space a cut exposes is trimmed off,
        // but a dot left at the new end stays.
        return Trim(name);
    }

    /// <summary>
    /// One token becomes its value. An unknown token is passed through verbatim &mdash; braces and
    /// all &mdash; rather than silently deleted, because deleting it would make a typo invisible.
    /// </summary>
    private static string Resolve(string token, CaptureMetadata metadata, DateTimeOffset local, int counter, string? userName)
    {
        return token switch
        {
            "date" => local.ToString("yyyy-MM-dd"),
            "time" => local.ToString("HHmmss"),
            "datetime" => local.ToString("yyyy-MM-dd_HHmmss"),
            "app" => metadata.SourceApplication ?? "screen",
            "title" => metadata.WindowTitle ?? string.Empty,
            "counter" => counter.ToString("D4"),
            "user" => userName ?? Environment.UserName,
            "width" => metadata.Width.ToString(),
            "height" => metadata.Height.ToString(),
            "mode" => metadata.Mode.ToString(),
            _ => "{" + token + "}",
        };
    }

    /// <summary>
    /// Makes a value safe to use as a file name: characters that are not allowed in a file name
    /// become a space.
    /// </summary>
    public static string Sanitise(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "capture";
        }

        var builder = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            builder.Append(PortableFileName.IsInvalid(c) ? ' ' : c);
        }

        // Collapse the doubled spaces and trim spaces and dots from the ends.
        var result = builder.ToString();
        // A single Replace pass turns four spaces into two, so the loop runs until no pair is
        // left.
        while (result.Contains("  ", StringComparison.Ordinal))
        {
            result = result.Replace("  ", " ", StringComparison.Ordinal);
        }

        // Spaces are trimmed first so that a name such as " .x. " loses its dots as well; dots
        // inside the name survive.
        result = result.Trim().Trim('.');

        // A file name has to exist: if nothing is left, the capture still needs a name.
        return result.Length == 0 ? "capture" : result;
    }

    private static string Trim(string value)
        => value.Length <= MaxNameLength ? value : value[..MaxNameLength].TrimEnd();

    /// <summary>
    /// Appends a counter if the name is already taken.
    /// </summary>
    public static string MakeUnique(string directory, string baseName, string extension)
    {
        var candidate = Path.Combine(directory, baseName + extension);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        // Counting starts at 2, so the first copy of "shot" becomes "shot-2" and the bare name
        // stands for the first.
        for (var suffix = 2; suffix < 10_000; suffix++)
        {
            candidate = Path.Combine(directory, $"{baseName}-{suffix}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        // After 9,998 taken suffixes a GUID makes a clash practically impossible; every check here
        // is a separate existence test, so two writers racing can still pick the same name.
        return Path.Combine(directory, $"{baseName}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// The tokens a template can use, each with a description and an example value.
    /// </summary>
    public static IReadOnlyList<TemplateToken> Tokens { get; } =
    [
        new("date", "Date the capture was taken", "2026-08-05"),
        new("time", "Time the capture was taken", "142309"),
        new("datetime", "Date and time together", "2026-08-05_142309"),
        new("app", "Application it came from", "chrome"),
        new("title", "Window title", "Invoice 4021"),
        new("counter", "Number that increases each capture", "0007"),
        new("user", "Windows user name", "alex"),
        new("width", "Image width in pixels", "1920"),
        new("height", "Image height in pixels", "1080"),
        new("mode", "How it was captured", "Region"),
    ];
}

public sealed record TemplateToken(string Name, string Description, string Example)
{
    public string Placeholder => '{' + Name + '}';
}
