using System.IO;

namespace Zenrenor.Updater.Licensing;

/// <summary>
/// The seam between "no licence, nothing to check, carry on" and "here is something,
/// verify it".
/// </summary>
public static class LicenceSeam
{
    /// <summary>The product id a licence for this application must carry.</summary>
    public const string ProductId = "180DSnap";

    /// <summary>Where the licence file is looked for by default.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Example Software", "ScreenSnip", "licence.json");

    /// <summary>
    /// A missing file is Absent with no verdict; any file that exists, even unreadable, is Present
    /// with a verdict.
    /// </summary>
    public static LicenceCheckResult Check(string path, IReadOnlyList<string>? pinnedKeys = null)
    {
        // File.Exists also returns false for a path it cannot access, so that case reads as
        // Absent.
        if (!File.Exists(path))
        {
            return new LicenceCheckResult { Presence = LicencePresence.Absent, Verdict = null };
        }

        string json;
        try
        {
            // Only IOException is caught; an access-denied error is UnauthorizedAccessException
            // and propagates to the caller.
            json = File.ReadAllText(path);
        }
        catch (IOException)
        {
            return new LicenceCheckResult
            {
                Presence = LicencePresence.Present,
                Verdict = LicenceVerdict.Reject(LicenceRejection.MalformedDocument,
                    "The licence file at " + path + " could not be read."),
            };
        }

        // Passing an empty list is not replaced by the defaults, only null is, so an empty list
        // rejects with NoPinnedKey.
        var verifier = new LicenceVerifier(pinnedKeys ?? PinnedLicenceKeys.Default);
        return new LicenceCheckResult { Presence = LicencePresence.Present, Verdict = verifier.Verify(json, ProductId) };
    }
}

/// <summary>
/// Whether a licence is there to be checked, and if so, what the check said.
/// </summary>
public sealed record LicenceCheckResult
{
    /// <summary>
    /// Whether a licence file was found at all. <see cref="LicencePresence.Absent"/>
    /// means no licence exists for this install and <see cref="Verdict"/> is
    /// <c>null</c> -- the caller has nothing to refuse.
    /// </summary>
    public required LicencePresence Presence { get; init; }

    /// <summary>The verdict on the licence that was found. <c>null</c> when <see cref="Presence"/> is <see cref="LicencePresence.Absent"/>.</summary>
    public LicenceVerdict? Verdict { get; init; }
}
