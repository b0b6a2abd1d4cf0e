namespace Zenrenor.Core.Storage;

/// <summary>
/// The sentence shown next to the capture folder, telling the user whether the folder is
/// synchronised to a cloud service and so whether captures are copied off the machine.
///
/// <para><b>False positives are the failure mode that matters.</b> Calling an ordinary folder
/// synchronised makes the whole line read as a lie. So the evidence must be unambiguous — an
/// environment variable naming the OneDrive folder, a folder name the vendor reserves, or a path
/// a link resolves to.
/// </para>
/// </summary>
public static class CaptureLocationAssurance
{
    /// <summary>Used when no sync service is detected.</summary>
    public const string StaysHere = "Stays on this computer. Captures are never uploaded.";

    private static readonly char[] Separators =
    [
        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\', '/'
    ];

    public static CaptureLocationPromise For(string folder)
    {
        // Null, empty or whitespace is reported as local rather than guessed at.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new CaptureLocationPromise(SyncService.None, StaysHere);
        }

        var service = ServiceFor(folder);
        return service switch
        {
            SyncService.OneDrive => new CaptureLocationPromise(service,
                new CaptureLocationPromise(service,
                    "This folder syncs to OneDrive, so captures are copied to your Microsoft account."
                ).Promise),
            SyncService.GoogleDrive => new CaptureLocationPromise(service,
                "This folder syncs to Google Drive, so captures are copied to your Google account."),
            SyncService.Dropbox => new CaptureLocationPromise(service,
                "This folder syncs to Dropbox, so captures are copied to your Dropbox account."),
            SyncService.ICloudDrive => new CaptureLocationPromise(service,
                "This folder syncs to iCloud Drive, so captures are copied to your Apple account."),
            _ => new CaptureLocationPromise(SyncService.None, StaysHere)
        };
    }

    /// <summary>
    /// Three checks, in decreasing order of how much they tell us. The first is the environment
    /// variables naming OneDrive's own folders, which is the strongest evidence available.
    /// </summary>
    private static SyncService ServiceFor(string folder)
    {
        string full = Normalise(folder);

        // These variables name the folders OneDrive itself manages. Each is checked on its own, so
        // either a business or a personal root matches.
        foreach (var variable in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            string? root = Environment.GetEnvironmentVariable(variable);
            // Normalising the root as well lets a trailing separator or a relative value compare
            // equal to the normalised folder.
            if (!string.IsNullOrWhiteSpace(root) && IsUnder(full, Normalise(root)))
            {
                return SyncService.OneDrive;
            }
        }

        SyncService byName = ByFolderName(full);
        if (byName != SyncService.None)
        {
            return byName;
        }

        // Only when following links leads somewhere else is the name check repeated. The repeat
        // runs on the resolved path, so a link into a synced folder is still caught.
        string? resolved = ResolveLinks(full);
        if (resolved is not null && !resolved.Equals(full, StringComparison.OrdinalIgnoreCase))
        {
            return ByFolderName(resolved);
        }

        return SyncService.None;
    }

    /// <summary>
    /// The folder names the vendors reserve. A match on any component of the path means the
    /// folder is taken to be inside that service.
    /// </summary>
    private static SyncService ByFolderName(string full)
    {
        foreach (string part in full.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Uses a prefix so that "OneDrive - Name" style folders also match. "OneDriveBackup"
            // matches too.
            if (part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase))
            {
                return SyncService.OneDrive;
            }

            // The rules run per component, nearest the root first, so the outermost service-named
            // folder wins.
            if (part.StartsWith("GoogleDrive", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Google Drive", StringComparison.OrdinalIgnoreCase)
                || part.Equals("My Drive", StringComparison.OrdinalIgnoreCase))
            {
                return SyncService.GoogleDrive;
            }

            if (part.Equals("Dropbox", StringComparison.OrdinalIgnoreCase))
            {
                return SyncService.Dropbox;
            }

            if (part.Equals("com~apple~CloudDocs", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Mobile Documents", StringComparison.OrdinalIgnoreCase)
                || part.Equals("iCloud Drive", StringComparison.OrdinalIgnoreCase))
            {
                return SyncService.ICloudDrive;
            }
        }

        return SyncService.None;
    }

    /// <summary>
    /// Where the path leads once every directory link or junction along it is followed, one
    /// component at a time. Null when there is nothing to follow, which is the ordinary case:
    /// most save locations are plain folders.
    /// </summary>
    private static string? ResolveLinks(string full)
    {
        try
        {
            string? root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            string current = root;
            bool moved = false;
            // Walks one component at a time, because a link in the middle of the path changes
            // where every later component lives.
            foreach (string part in full[root.Length..]
                .Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                // returnFinalTarget follows chains of links, so "current" is always a real
                // directory, or a missing one, before the next part is added.
                FileSystemInfo? link = new DirectoryInfo(current).ResolveLinkTarget(returnFinalTarget: true);
                if (link is not null)
                {
                    // Later components are combined onto the target, not onto the link's own path.
                    current = link.FullName;
                    moved = true;
                }
            }

            // Null when no link was found, so the caller skips the second name check.
            return moved ? current.TrimEnd(Path.DirectorySeparatorChar) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>The full path without a trailing separator, or the path as given when it cannot be resolved.</summary>
    private static string Normalise(string path)
    {
        try
        {
            // Trims only the primary separator. On Windows, "C:\" becomes "C:", which still equals
            // a root trimmed the same way.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>Case-insensitive, with a separator after the root, so "C:\A\B" does not match "C:\A\Bee".</summary>
    private static bool IsUnder(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
