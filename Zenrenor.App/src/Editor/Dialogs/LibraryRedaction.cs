using System;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// What Smart Redaction needs to know about the image it was opened on. Defined here so the redaction
/// dialog carries no reference to the library it reads from.
/// </summary>
public interface ISmartRedactText
{
    /// <summary>The recognised text already held for <paramref name="capturePath"/>, or <see langword="null"/>
    /// when there is none.</summary>
    RecognisedText? TextFor(string capturePath);
}

/// <summary>
/// The record of a finished redaction: which image was written, whether that write replaced the capture,
/// and which values were irreversibly destroyed doing it.
/// </summary>
public sealed record RedactedCapture
{
    /// <summary>Path of the redacted image.</summary>
    public required string CapturePath { get; init; }

    /// <summary>True only when <see cref="CapturePath"/> is the captured image itself, rewritten in place.
    /// A separate export is false.</summary>
    public required bool SourceRewritten { get; init; }

    /// <summary>The values that were burned in and are no longer recoverable from the file.</summary>
    public required System.Collections.Generic.IReadOnlyList<PiiMatch> Destroyed { get; init; }
}

/// <summary>
/// What the library must do to its own data once an image has been redacted. Kept separate from
/// <see cref="ISmartRedactText"/>.
/// </summary>
public interface ISmartRedactAftercare
{
    /// <summary>
    /// Reconciles the library with the redacted image: a rewritten capture file is noted as rewritten,
    /// otherwise the cached recognised text is purged.
    /// </summary>
    /// <returns>A warning to show, or <see langword="null"/>.</returns>
    string? AfterRedaction(RedactedCapture capture);

    /// <summary>
    /// Finishes an ordinary editor export that deliberately replaced its source file in place — a rewrite
    /// with nothing destroyed.
    /// </summary>
    string? AfterExportOverCapture(string capturePath)
        => AfterRedaction(new RedactedCapture
        {
            CapturePath = capturePath,
            SourceRewritten = true,
            Destroyed = []
        });
}

/// <summary>
/// Reads from, and cleans up in, the real capture library.
/// </summary>
public sealed class LibraryRedaction : ISmartRedactText, ISmartRedactAftercare
{
    private readonly LibraryIndex _index;

    public LibraryRedaction(LibraryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _index = index;
    }

    public RecognisedText? TextFor(string capturePath)
    {
        if (string.IsNullOrWhiteSpace(capturePath))
        {
            return null;
        }

        // A path the index does not know yields null, the same as a capture with no recognised
        // text.
        var record = _index.GetByPath(capturePath);
        return record is null ? null : _index.RecognisedText(record.Id);
    }

    public string? AfterRedaction(RedactedCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        var record = _index.GetByPath(capture.CapturePath);
        // An image written outside the library has no record, so there is nothing to reconcile and
        // no warning.
        if (record is null)
        {
            return null;
        }

        // A rewritten capture is noted as rewritten; a separate export leaves the capture file
        // intact, so only its cached recognised text is purged. Either way the returned result
        // carries the warning, if any.
        var hash = capture.SourceRewritten ? _index.NoteFileRewritten(record.Id) : _index.PurgeRecognisedText(record.Id);
        return hash.Warning;
    }
}
