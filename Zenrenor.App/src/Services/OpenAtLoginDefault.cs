using Zenrenor.App.Settings;

namespace Zenrenor.App.Services;

/// <summary>
/// Decides and applies open-at-login-on-by-default: on a fresh
/// install where the platform can start the app at login, the entry is turned
/// on once, and never again after that — one decision per settings file,
/// hands off for ever after, so there is never a second entry.
/// 初回起動時にログイン時自動起動を既定ONで適用する（強制しない）。
/// </summary>
public static class OpenAtLoginDefault
{
    /// <summary>
    /// Serialises decisions across threads of this process. Exposed so a
    /// test can hold the gate while it races two decisions — two calls on
    /// two threads must still yield exactly one written entry.
    /// </summary>
    internal static readonly object Gate = new();

    /// <summary>
    /// What the decision amounted to, for a log line and for tests.
    /// 決定結果。ログと試験に用いる。
    /// </summary>
    public enum Outcome
    {
        AlreadyApplied,
        NotApplicable,
        LeftAsFound,
        TurnedOn,
        Refused,
    }

    /// <summary>
    /// Performs the one-time default unless one has been decided before. The
    /// person can answer the first-run panel immediately; this method must
    /// therefore reread inside the gate and stand down if the answer landed
    /// before the background task reached the lock.
    /// </summary>
    public static Outcome Apply(SettingsStore settings, IPlatformIntegration platform)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(platform);
        // This unlocked read is a fast exit only. The TurnOn branch rereads under Gate before
        // writing anything.
        if (settings.Current.OpenAtLoginDefaultApplied) return Outcome.AlreadyApplied;
        if (!platform.CanOpenAtLogin) return Outcome.NotApplicable;

        OpenAtLoginDefaultCheck check;
        // A throwing check is treated as NotApplicable. Nothing is recorded then, so a later
        // launch asks again.
        try { check = platform.CheckOpenAtLoginDefault(); }
        catch (Exception) { check = OpenAtLoginDefaultCheck.NotApplicable; }

        switch (check)
        {
            case OpenAtLoginDefaultCheck.AlreadyDecided:
                // When someone else already decided, that is recorded here so this method never
                // acts on this settings file again.
                settings.Update(current => current with { OpenAtLoginDefaultApplied = true });
                return Outcome.LeftAsFound;
            case OpenAtLoginDefaultCheck.TurnOn:
                lock (Gate)
                {
                    // The first-run answer or another thread may have landed since the first read.
                    // Rereading inside the lock is what guarantees a single entry.
                    if (settings.Current.OpenAtLoginDefaultApplied)
                        return Outcome.AlreadyApplied;
                    PlatformActionResult outcome;
                    try { outcome = platform.SetOpenAtLogin(true); }
                    catch (Exception) { outcome = PlatformActionResult.Fail("The system did not answer."); }
                    var result = outcome.Success ? Outcome.TurnedOn : Outcome.Refused;
                    // The flag is set even when the write was refused, so a refusal is never
                    // retried and never produces a second attempt.
                    settings.Update(current => current with { OpenAtLoginDefaultApplied = true });
                    return result;
                }
            default:
                return Outcome.NotApplicable;
        }
    }

    /// <summary>
    /// Whether this process runs from an app bundle in <c>/Applications</c>
    /// or the home folder's <c>Applications</c> — judged from where the
    /// executable is, not from a recorded transition.
    /// 実行パスから判定する。
    /// </summary>
    public static bool IsInstalledMacApp(string? executablePath, string? homeFolder = null)
    {
        if (string.IsNullOrEmpty(executablePath)) return false;
        int marker = executablePath.IndexOf(".app/Contents/MacOS/", StringComparison.Ordinal);
        if (marker < 0) return false;
        // The +4 keeps ".app", so "/Applications/X.app/Contents/MacOS/X" gives the bundle
        // "/Applications/X.app" and the folder "/Applications".
        string bundle = executablePath[..(marker + 4)];
        int cut = bundle.LastIndexOf('/');
        if (cut <= 0) return false;
        string folder = bundle[..cut];
        if (string.Equals(folder, "/Applications", StringComparison.Ordinal)) return true;
        // A trailing slash on the home folder is trimmed, so "/Users/a/" and "/Users/a" both match
        // "/Users/a/Applications".
        return !string.IsNullOrEmpty(homeFolder)
            && string.Equals(folder, homeFolder.TrimEnd('/') + "/Applications", StringComparison.Ordinal);
    }
}
