using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Zenrenor.Core.Security;

/// <summary>
/// Obtains the library's data key, generating and persisting one on first use.
/// The protected key is stored beside the database on the machine itself — it
/// only exists to stop a casual copy of the folder from yielding the contents,
/// not to defeat the person who owns the account.
/// </summary>
public sealed class LibraryKeyStore : ILibraryKeyProvider
{
    private const string LibraryKeyFileName = "library.key";
    private const int TransientRetryAttempts = 3;
    private const int MaxSetAsideKeys = 5;
    private static readonly TimeSpan TransientRetryDelay = TimeSpan.FromMilliseconds(150);

    private readonly string _keyPath;
    private readonly ILibraryKeyProtector _protector;
    private byte[]? _cached;

    public LibraryKeyStore(string databasePath, ILibraryKeyProtector protector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(protector);
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        _keyPath = Path.Combine(string.IsNullOrEmpty(directory) ? "." : directory, LibraryKeyFileName);
        _protector = protector;
    }

    /// <summary>
    /// When the key on disk could not be used and a new one was put in its
    /// place, what that costs and — where possible — where the old one went.
    /// Null when an existing key was used, or one was simply created because
    /// there was none to speak of.
    /// </summary>
    public string? LastNotice { get; private set; }

    /// <summary>
    /// Returns the same array instance on every later call; a caller that changes its bytes changes
    /// the key this store hands out afterwards.
    /// </summary>
    public byte[] GetOrCreateKey()
    {
        if (_cached is { } cached)
        {
            return cached;
        }

        // Cleared only on a call that actually reads disk, so a notice from a replacement survives
        // until the next uncached call.
        LastNotice = null;
        var existing = TryReadExistingKey();
        if (existing.Key is { } key)
        {
            _cached = key;
            return key;
        }

        if (existing.Unrecoverable)
        {
            // Refusing to start here would leave the library unusable. A fresh
            // key is the only route out, and everything encrypted under the old
            // key is lost. The old key file is set aside rather than destroyed.
            var setAside = SetAsideAndReplace();
            LastNotice = setAside is null
                ? "The capture library's encryption key could not be read and a new one was created. Existing titles, URLs, recognised text and thumbnails could not be carried over and will be rebuilt from the images themselves."
                : $"The capture library's encryption key could not be read and a new one was created. The old key was kept at {setAside} in case it can help recover anything. Existing titles, URLs, recognised text and thumbnails could not be carried over and will be rebuilt from the images themselves.";
            // SetAsideAndReplace always assigns _cached before returning, or throws from Persist,
            // so the suppression holds.
            return _cached!;
        }

        // Reached only when no key file exists, which is a first run and gets no notice.
        var fresh = RandomNumberGenerator.GetBytes(32);
        Persist(fresh);
        _cached = fresh;
        return fresh;
    }

    /// <summary>
    /// Failures worth retrying — a transient lock on the file or a refused
    /// access — are told apart from the ones which are not. Everything else
    /// (a corrupt or half-written file, a key that cannot be unprotected, a read
    /// that came back the wrong length) is final, and the caller treats it as
    /// unrecoverable.
    /// </summary>
    private KeyReadResult TryReadExistingKey()
    {
        // A missing file is the ordinary first-run case, not damage, so it yields no key and no
        // replacement notice.
        if (!File.Exists(_keyPath))
        {
            return new KeyReadResult(null, Unrecoverable: false);
        }

        for (var attempt = 1; attempt <= TransientRetryAttempts; attempt++)
        {
            try
            {
                var protectedKey = File.ReadAllBytes(_keyPath);
                var key = _protector.Unprotect(protectedKey);
                // Decoding succeeded but a wrong length can never become right on a retry, so it
                // is final like a bad decode.
                return key.Length == 32
                    ? new KeyReadResult(key, Unrecoverable: false)
                    : new KeyReadResult(null, Unrecoverable: true);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // Readable file, undecodable contents: going round again would
                // hand back the same bytes and fail the same way.
                return new KeyReadResult(null, Unrecoverable: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Lock and access failures are rethrown rather than treated as unrecoverable, so a
                // busy file never causes the key to be replaced and the library lost.
                if (attempt == TransientRetryAttempts)
                {
                    throw;
                }

                // A short, synchronous wait before trying again.
                System.Threading.Thread.Sleep(TransientRetryDelay);
            }
        }

        // Unreachable: the loop above always returns on its final iteration,
        // whether by success or by throwing.
        throw new InvalidOperationException("Unreachable: TryReadExistingKey's retry loop exited without returning or throwing.");
    }

    /// <summary>
    /// Moves the unreadable key file out of the way instead of overwriting it,
    /// then creates and stores a fresh key. Returns where the old file went —
    /// null when the move was impossible (a file locked by something else, a
    /// read-only volume).
    /// </summary>
    private string? SetAsideAndReplace()
    {
        string? setAside = null;
        try
        {
            var directory = Path.GetDirectoryName(_keyPath);
            // Millisecond precision, not whole seconds: two replacements inside
            // the same second would otherwise collide on the same name.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            var destination = $"{_keyPath}.unreadable-{stamp}";
            // Numbering starts at 2 so the unnumbered name counts as the first; a stamp that
            // already exists gets "-2", "-3" and so on.
            for (var counter = 2; File.Exists(destination); counter++)
            {
                destination = $"{_keyPath}.unreadable-{stamp}-{counter}";
            }

            // With overwrite off, a file that appears between the check above and this move
            // throws, and the key is then written over in place instead.
            File.Move(_keyPath, destination, overwrite: false);
            setAside = destination;
            // Runs only after a successful move; a failure before this point leaves setAside null.
            TryRestrictToCurrentUser(destination);
            // Pruning runs after the new file is in place, so the file just set aside is counted
            // among the kept ones.
            PruneOldSetAsideKeys(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file could not be moved; the fresh key is written over it below.
        }

        // Runs whether or not the move worked; when it failed, Persist replaces the unreadable
        // file, and that copy is lost.
        var replacement = RandomNumberGenerator.GetBytes(32);
        Persist(replacement);
        _cached = replacement;
        return setAside;
    }

    /// <summary>
    /// Keeps the most recent set-aside keys, removes the rest, so repeated
    /// replacements do not accumulate files forever.
    /// </summary>
    private void PruneOldSetAsideKeys(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }

        // Files with a "-2" counter suffix sort just after their unsuffixed sibling with the same
        // stamp, so the order among same-stamp files is by name rather than by age.
        var pattern = Path.GetFileName(_keyPath) + ".unreadable-*";
        // The timestamps sort correctly as plain text, newest first.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles(pattern)
                     .OrderByDescending(info => info.Name, StringComparer.Ordinal)
                     .Skip(MaxSetAsideKeys)
                     .ToList())
        {
            try
            {
                // At most MaxSetAsideKeys (5) are kept; a sixth replacement deletes the oldest.
                file.Delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort tidying of a file that is expendable by definition.
            }
        }
    }

    /// <summary>
    /// On Windows, limits the set-aside key file to the current user only.
    /// </summary>
    private static void TryRestrictToCurrentUser(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var info = new FileInfo(path);
            var access = info.GetAccessControl();
            // Removes inherited entries and leaves only the explicit rule added below, so nobody
            // but the current user keeps access.
            access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            access.AddAccessRule(new FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            info.SetAccessControl(access);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or SystemException)
        {
            // The file has been moved already; a locked-down ACL is a refinement.
        }
    }

    /// <summary>
    /// Writing to a uniquely named temp file and then moving it over the key means readers see
    /// either the old file or the complete new one, never a half-written key.
    /// </summary>
    private void Persist(byte[] key)
    {
        var directory = Path.GetDirectoryName(_keyPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Protection happens before any file is written, so a throwing protector leaves the
        // existing key file untouched.
        var protectedKey = _protector.Protect(key);
        var tempPath = _keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tempPath, protectedKey);
        File.Move(tempPath, _keyPath, overwrite: true);
    }

    private readonly record struct KeyReadResult(byte[]? Key, bool Unrecoverable);
}
