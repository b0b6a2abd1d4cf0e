using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zenrenor.Core.Feedback;

/// <summary>
/// A message to the maintainers, ready to be sent as JSON.
/// <see cref="AppSlug"/> is what identifies the product.
/// </summary>
public sealed class FeedbackSubmission
{
    /// <summary>How the inbox knows who is writing. Not secret.</summary>
    public const string AppSlug = "screensnip";

    /// <summary>The limit on the message itself, counted in characters.</summary>
    public const int MostCharacters = 8_000;

    /// <summary>The most a feedback screenshot may weigh, in bytes.</summary>
    public const int MostScreenshotBytes = 2 * 1024 * 1024;

    /// <summary>The version line alone, when there is nothing else to send.</summary>
    public const string ProductOnly = "ScreenSnip";

    /// <summary>The wire names, exactly as the server checks them.</summary>
    public static readonly IReadOnlyList<string> Fields =
        ["app_slug", "category", "severity", "message", "user_agent", "screenshot"];

    private FeedbackSubmission(
        FeedbackCategory category,
        string message,
        string userAgent,
        FeedbackPicture? picture)
    {
        Category = category;
        Message = message;
        UserAgent = userAgent;
        Picture = picture;
    }

    public FeedbackCategory Category { get; }

    /// <summary>What the person wrote, trimmed and no longer than <see cref="MostCharacters"/>.</summary>
    public string Message { get; }

    /// <summary>The version line, joined.</summary>
    public string UserAgent { get; }

    /// <summary>The picture, already encoded, or null.</summary>
    public FeedbackPicture? Picture { get; }

    /// <summary>
    /// Throws for a value outside the enum, as WireName does.
    /// </summary>
    public string CategoryName => WireName(Category);

    /// <summary>
    /// A submission of <paramref name="message"/>, with the version details
    /// joined into one line and an optional picture.
    /// </summary>
    /// <returns>null when <paramref name="message"/> has nothing but whitespace in it</returns>
    public static FeedbackSubmission? Build(
        FeedbackCategory category,
        string message,
        IReadOnlyList<string> versionDetails,
        FeedbackPicture? picture = null)
    {
        // A null message is treated as empty, so it returns null instead of throwing.
        var trimmed = (message ?? string.Empty).Trim();

        // Whitespace-only input is refused here because trimming leaves nothing.
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (trimmed.Length > MostCharacters)
        {
            // Cuts by UTF-16 code units, so a message of 8,001 units loses its last one.
            trimmed = trimmed[..MostCharacters];

            // Never leave half a surrogate pair behind.
            if (char.IsHighSurrogate(trimmed[^1]))
            {
                trimmed = trimmed[..^1];
            }
        }

        // Details that are all blank join to an empty line, not to ProductOnly, which is only used
        // for a null or empty list.
        var versions = versionDetails is { Count: > 0 }
            ? string.Join(" · ", versionDetails.Select(line => line.Trim()).Where(line => line.Length > 0))
            : ProductOnly;

        return new FeedbackSubmission(category, trimmed, versions, picture);
    }

    /// <summary>
    /// The request body: the fields in <see cref="Fields"/>, and nothing
    /// else.
    /// </summary>
    /// <remarks>
    /// <c>screenshot</c> is a base64 data URL and is left out when there is
    /// no picture. The severity is always <c>normal</c>.
    /// </remarks>
    public string ToJson()
    {
        using var buffer = new MemoryStream();

        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();

            // Written in the same order as Fields; any field added here belongs in that list too.
            writer.WriteString("app_slug", AppSlug);
            writer.WriteString("category", CategoryName);
            // Fixed value; nothing in a submission selects a severity.
            writer.WriteString("severity", "normal");

            writer.WriteString("message", Message);
            writer.WriteString("user_agent", UserAgent);

            // The key is left out entirely when there is no picture, never written as null.
            if (Picture is { } picture)
            {
                writer.WriteString("screenshot", picture.DataUrl);
            }

            writer.WriteEndObject();
        }

        // The writer's output is already valid UTF-8, so the parsed JSON
        // carries back the message it was built from.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The server's vocabulary, which is not the constants'.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="category"/> is none of <see cref="FeedbackCategory"/>'s values</exception>
    public static string WireName(FeedbackCategory category) => category switch
    {
        FeedbackCategory.Broken => "bug",
        FeedbackCategory.Idea => "idea",
        FeedbackCategory.Love => "love",
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, null),
    };
}

/// <summary>
/// A screenshot, small and in a shape the server takes: PNG or JPEG, no
/// larger than <see cref="FeedbackSubmission.MostScreenshotBytes"/>.
/// </summary>
public sealed class FeedbackPicture
{
    public FeedbackPicture(byte[] bytes, string mediaType)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        // Only these two strings pass, and they are used verbatim as the media type in DataUrl.
        if (mediaType is not ("image/png" or "image/jpeg"))
        {
            throw new ArgumentException("Only PNG or JPEG is sent.", nameof(mediaType));
        }

        // Checked here as well as in the encoder, so no caller can build a picture the server
        // would refuse for size.
        if (bytes.Length > FeedbackSubmission.MostScreenshotBytes || bytes.Length == 0)
        {
            throw new ArgumentException(
                "A picture must be between 1 byte and 2 MB.",
                nameof(bytes));
        }

        Bytes = bytes;
        MediaType = mediaType;
    }

    public byte[] Bytes { get; }

    /// <summary>The format the bytes are in, matching <see cref="Bytes"/>.</summary>
    public string MediaType { get; }

    /// <summary>
    /// <see cref="Bytes"/> as the <c>data:</c> URL sent for
    /// <c>screenshot</c>.
    /// </summary>
    public string DataUrl =>
        $"data:{MediaType};base64,{Convert.ToBase64String(Bytes)}";
}
