using System.Collections.Generic;


using System.Security.Cryptography;

using SkiaSharp;

using Zenrenor.Core.Export;

namespace Zenrenor.Core.Library;

/// <summary>
/// What a bulk export wrote for one capture — the library's plain-English export report.
/// </summary>
/// <remarks>
/// Export is a way a capture leaves the vault, so it must be checkable after the fact. This is
/// that record, kept in memory for the one-screen summary — it names the file it wrote.
/// </remarks>
public sealed record BulkExportItem
{
    public required CaptureRecord Capture { get; init; }

    /// <summary>Where this item's exported image(s) were written; null when the export failed.</summary>
    public string? WrittenTo { get; init; }

    /// <summary>The failure, when exporting this one image failed; null on success.</summary>
    public string? Error { get; init; }

    /// <summary>True when the image had to be decrypted from cloud first (it wasn't in the local cache).</summary>
    public bool Downloaded { get; init; }

    /// <summary>True when this item was exported; false when it failed and <see cref="Error"/> is set.</summary>
    public bool Succeeded
    {
        // Success depends only on WrittenTo. An item with neither WrittenTo nor Error set still
        // counts as failed.
        get { return WrittenTo is not null; }
    }
}

/// <summary>
/// The outcome of a bulk export — one <see cref="BulkExportItem"/> per requested capture, with a
/// plain-English summary on top.
/// </summary>
public sealed record BulkExportReport
{
    public required IReadOnlyList<BulkExportItem> Items { get; init; }

    /// <summary>How many captures were exported successfully.</summary>
    public int Exported
    {
        get { return Items.Count(i => i.Succeeded); }
    }

    /// <summary>How many captures could not be exported at all.</summary>
    public int Failed
    {
        get { return Items.Count(i => !i.Succeeded); }
    }

    /// <summary>How many captures had to be downloaded from cloud first.</summary>
    public int Downloaded
    {
        // This count is independent of success. One item can count both as downloaded and as
        // failed.
        get { return Items.Count(i => i.Downloaded); }
    }

    /// <summary>One plain-English sentence for the UI.</summary>
    public string Summary
    {
        get
        {
            // The exported count always appears, even when it is zero. For example: "0 exported, 3
            // failed." or "5 exported, 2 had to be downloaded from the cloud first."
            var parts = new List<string> { $"{Exported} exported" };
            if (Failed > 0)
            {
                parts.Add($"{Failed} failed");
            }

            if (Downloaded > 0)
            {
                parts.Add($"{Downloaded} had to be downloaded from the cloud first");
            }

            return string.Join(", ", parts) + ".";
        }
    }
}
