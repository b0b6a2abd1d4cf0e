using System.Security.Cryptography;
using System.Text;

namespace Zenrenor.Core.Library;

public sealed record TagCount
{
    public required long Id { get; init; }
    public required string Name { get; init; }
    public required int Count { get; init; }
}

public sealed record CaptureCollection
{
    public required long Id { get; init; }
    public required string Name { get; init; }
    public required int Count { get; init; }
}

/// <summary>
/// Cloud-provider placeholder states and cheap attribute reads for capture files.
/// </summary>
public static class CloudFiles
{
    /// <summary>
    /// Raw Win32 attribute bits, kept as constants because not all of them have a FileAttributes
    /// member; any one of the three marks a placeholder whose bytes may not be local.
    /// </summary>
    private const int FileAttributeRecallOnOpen = 0x00040000;
    private const int FileAttributeRecallOnDataAccess = 0x00400000;
    private const int FileAttributeOffline = 0x00001000;

    public static bool IsCloudOnly(string path)
    {
        try
        {
            // Reading attributes is a metadata call and does not hydrate the file.
            var attributes = (int)File.GetAttributes(path);
            return (attributes & FileAttributeRecallOnDataAccess) != 0
                || (attributes & FileAttributeRecallOnOpen) != 0
                || (attributes & FileAttributeOffline) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable or malformed path is reported as local so that callers fall through to
            // their normal read path and its errors.
            return false;
        }
    }

    /// <summary>
    /// Whether the exception is one of the cloud-file errors a provider raises when it
    /// will not produce a placeholder's bytes.
    /// </summary>
    public static bool IsHydrationFailure(Exception ex) => ex is IOException io
        && io.HResult is
            unchecked((int)0x8007018B)
            or unchecked((int)0x8007018C)
            or unchecked((int)0x80070195);

    /// <summary>
    /// Returns null for a missing file or any of the listed I/O faults, so callers treat "gone" and
    /// "unreadable" alike.
    /// </summary>
    public static FileFacts? TryReadFacts(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            // FileInfo times come back as UTC DateTimes, so they are wrapped at offset zero rather
            // than converted.
            return new FileFacts
            {
                Path = info.FullName,
                Bytes = info.Length,
                CreatedUtc = new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero),
                ModifiedUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                IsCloudOnly = IsCloudOnly(path)
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}

public sealed record FileFacts
{
    public required string Path { get; init; }
    public required long Bytes { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset ModifiedUtc { get; init; }
    public required bool IsCloudOnly { get; init; }
}

/// <summary>
/// Sizes and timestamps only, in UTC: a fingerprint of content without ever reading the
/// file's bytes.
/// </summary>
/// <remarks>
/// <para>
/// Why stamps rather than a content hash: hashing files would hydrate every placeholder
/// in any cloud-synced library. A stamp costs one stat.
/// </para>
/// <para>
/// Timestamps are an imperfect proxy in both directions: checksum-on-write tools rewrite a
/// file without changing its content, which costs a false mismatch; and copy APIs on
/// Windows can preserve the source's last-write time, so a file modified twice within one
/// clock tick can keep its stamp. We read modification time at the clock's full quality
/// (ticks, not truncated to the second) so that gap stays negligible.
/// </para>
/// </remarks>
public readonly record struct ContentStamp
{
    /// <summary>
    /// The stamp of a file whose content could not be read. Unequal to any measured stamp.
    /// </summary>
    public static ContentStamp Unknown => default;

    public ContentStamp(long length, long modifiedTicksUtc)
    {
        Length = length;
        ModifiedTicksUtc = modifiedTicksUtc;
    }

    public long Length { get; }

    /// <summary>
    /// Ticks of UTC last-write time. A change of any length within the clock's resolution
    /// may read as the same value; see the class summary for the cases.
    /// </summary>
    public long ModifiedTicksUtc { get; }

    /// <summary>
    /// A stamp counts as measured only when its tick count is nonzero, so Unknown (all fields zero)
    /// never matches anything, even another Unknown.
    /// </summary>
    public bool IsKnown => ModifiedTicksUtc != 0;

    public DateTimeOffset ModifiedUtc => IsKnown
        ? new DateTimeOffset(ModifiedTicksUtc, TimeSpan.Zero)
        : default;

    public static ContentStamp Of(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Unknown;
        }

        var facts = CloudFiles.TryReadFacts(path);
        return facts is null ? Unknown : From(facts);
    }

    public static ContentStamp From(FileFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // UtcDateTime.Ticks keeps sub-second precision; for example, 1.5 seconds after midnight
        // reads as 15,000,000 ticks past the day's start.
        return new ContentStamp(facts.Bytes, facts.ModifiedUtc.UtcDateTime.Ticks);
    }

    /// <summary>
    /// Whether the file moved on. An unmeasurable file reads as moved: neither edge may
    /// wave through an edit it could not actually confirm.
    /// </summary>
    public bool Differs(ContentStamp other) =>
        !IsKnown || !other.IsKnown
        || (Length != other.Length || ModifiedTicksUtc != other.ModifiedTicksUtc);

    /// <summary>
    /// Sixteen hex characters, for carrying a stamp through text fields where an exact
    /// round-trip matters. The value is stable on one machine and differs when the stamp does.
    /// </summary>
    public string Token()
    {
        // Invariant culture plus hex keeps the canonical text identical across machine locales
        // before it is hashed.
        var canonical = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Length:x}:{ModifiedTicksUtc:x}");
        // Only the first 8 hash bytes are kept, giving 16 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)), 0, 8)
            .ToLowerInvariant();
    }

    public override string ToString() => IsKnown
        ? string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Length} bytes, modified {ModifiedUtc:yyyy-MM-dd HH:mm:ss.fffffff}Z")
        : "not measured";
}

/// <summary>
/// Outcome of looking up or ingesting a duplicate/variant capture.
/// </summary>
public sealed record DuplicateResult
{
    public required DuplicateOutcome Outcome { get; init; }
    public CaptureRecord? Capture { get; init; }
    public string? Message { get; init; }

    public bool Copied => Outcome == DuplicateOutcome.Copied;

    public static DuplicateResult Of(CaptureRecord capture)
        => new() { Outcome = DuplicateOutcome.Copied, Capture = capture };

    public static DuplicateResult Failed(string message)
        => new() { Outcome = DuplicateOutcome.Failed, Message = message };

    /// <summary>
    /// Shared instance; safe to reuse because records with init-only members cannot be changed
    /// after construction.
    /// </summary>
    public static readonly DuplicateResult NotFound = new() { Outcome = DuplicateOutcome.NotFound };
}

/// <summary>
/// Outcome of a recycle operation.
/// </summary>
public sealed record RecycleResult
{
    public required RecycleOutcome Outcome { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Quarantine counts as removal, so callers must not expect the file at its old path in either
    /// case.
    /// </summary>
    public bool Removed => Outcome is RecycleOutcome.Recycled or RecycleOutcome.Quarantined;

    public static readonly RecycleResult Recycled = new() { Outcome = RecycleOutcome.Recycled };
    public static readonly RecycleResult NotFound = new() { Outcome = RecycleOutcome.NotFound };

    public static RecycleResult Failed(string message)
        => new() { Outcome = RecycleOutcome.Failed, Message = message };
}
