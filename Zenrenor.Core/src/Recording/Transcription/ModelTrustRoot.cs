using System.Security.Cryptography;

namespace Zenrenor.Core.Recording.Transcription;

/// <summary>
/// The model file the transcription sidecar is allowed to read.
///
/// The model is the only code this feature runs that it did not write — a
/// maintained C++ library loading a multi-hundred-megabyte data file — so it is
/// the one thing here whose integrity has to be checked rather than trusted.
/// A tampered or truncated file could yield a transcript edited to say something
/// its speaker never said, so the file is hashed and compared before the sidecar
/// is handed its path.
/// </summary>
/// <remarks>
/// Invariant: <see cref="Check"/> recomputes the digest on every call rather than
/// caching a result, because the file can be replaced between recordings and a
/// remembered verdict would then vouch for something it never inspected.
/// </remarks>
public sealed record ModelTrustRoot
{
    /// <summary>
    /// The model ScreenSnip ships with.
    ///
    /// A different model is a different hash, not a configuration option: this
    /// value is code, so changing the model means changing this line and shipping
    /// that change in a build.
    /// </summary>
    public static ModelTrustRoot Whisper { get; } = new()
    {
        FileName = "ggml-base.en-q5_1.bin",
        ExpectedSha256 = "4baf70dd0d7c4247ba2b81fafd9c01005ac77c2f9ef064e00dcf195d0e2fdd2f",
        DisplayName = "The speech model",
    };

    /// <summary>The file the model is expected to live at, beside the app.</summary>
    public required string FileName { get; init; }

    /// <summary>Lowercase hex SHA-256 of the genuine file. Comparison is
    /// case-insensitive.</summary>
    public required string ExpectedSha256 { get; init; }

    /// <summary>The model's name, the way this app addresses it.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Confirms the file at <paramref name="path"/> is exactly the expected model.
    /// </summary>
    /// <remarks>
    /// Never throws. Any failure to read the file comes back as an untrustworthy
    /// verdict, because an unreadable model is not a trustworthy one — and a
    /// missing file is the normal case for an install that never downloaded a
    /// model.
    /// </remarks>
    public ModelCheck Check(string path)
    {
        // A null, empty or whitespace path is reported as not installed rather than passed to
        // FileInfo, which would throw on it.
        if (string.IsNullOrWhiteSpace(path))
        {
            return ModelCheck.Refused($"{DisplayName} is not installed, so this recording cannot be transcribed.");
        }

        try
        {
            // The existence check is separate from the hash so a missing file reads as "not
            // installed", the normal case for an install that never downloaded a model, rather
            // than as unreadable.
            if (!new FileInfo(path).Exists)
            {
                return ModelCheck.Refused($"{DisplayName} is not installed, so this recording cannot be transcribed.");
            }
        }
        catch (Exception)
        {
            // FileInfo can throw on a malformed path or a denied directory; that becomes a
            // refusal, keeping the never-throws rule.
            return ModelCheck.Refused($"{DisplayName} could not be read, so this recording cannot be transcribed.");
        }

        string actual;
        try
        {
            // The file is opened again after the existence check, so it can vanish or be locked in
            // between; that case lands in the catch below as unreadable.
            using var stream = File.OpenRead(path);
            // Hashes the whole stream, so a large model costs a full read on every call.
            // Convert.ToHexString yields uppercase, hence the lowering; the comparison below
            // ignores case anyway.
            actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception)
        {
            return ModelCheck.Refused($"{DisplayName} could not be read, so this recording cannot be transcribed.");
        }

        // An ordinal comparison ignoring case, so an expected value written in uppercase hex still
        // matches the lowered digest.
        return string.Equals(actual, ExpectedSha256, StringComparison.OrdinalIgnoreCase)
            ? ModelCheck.Trusted()
            : ModelCheck.Refused(
                $"{DisplayName} does not match what this version of ScreenSnip was built with, " +
                "so it has not been used. Reinstalling ScreenSnip will replace it.");
    }
}

/// <summary>
/// The verdict of checking the model file.
///
/// A record rather than a bare <see cref="bool"/> because every caller needs the
/// same sentence anyway, and writing it once, beside the value it explains, means a
/// caller cannot forget it and fall back to a generic message.
/// </summary>
/// <remarks>
/// Invariant: <see cref="Reason"/> is only empty alongside <see cref="Trustworthy"/>
/// being <c>true</c>, where there is nothing to explain.
/// </remarks>
public sealed record ModelCheck
{
    /// <summary>True only when the file is present and its digest matches the trust root.</summary>
    public required bool Trustworthy { get; init; }

    /// <summary>The plain-language explanation shown when <see cref="Trustworthy"/> is false.</summary>
    public required string Reason { get; init; }

    /// <summary>A verdict that nothing needs to be told about.</summary>
    public static ModelCheck Trusted() => new() { Trustworthy = true, Reason = string.Empty };

    /// <summary>A refusal, which must always say why.</summary>
    /// <exception cref="ArgumentException"><paramref name="reason"/> is null, empty, or whitespace.</exception>
    public static ModelCheck Refused(string reason)
    {
        // This guard is what keeps Reason non-empty on every refusal; only Trusted produces an
        // empty Reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new ModelCheck { Trustworthy = false, Reason = reason };
    }
}
