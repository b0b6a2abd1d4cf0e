using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Zenrenor.App.Services;

/// <summary>
/// Answers "which build is this?" without the build number ever having to be typed.
///
/// Where the number comes from, in order of preference:
///
///   1. AssemblyInformationalVersionAttribute.
///   2. The executable's own FileVersion resource, which survives a build where the
///      assembly metadata has been stripped.
///   3. The assembly version, in case something between has removed both.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// The version number, without branding. For text that is already a sentence
    /// and would otherwise read "Version ScreenSnip 2026.0801.1000".
    /// </summary>
    public static string Number() => Number(null);

    public static string Number(Assembly? from)
    {
        // A null argument reads the entry assembly, and this assembly when there is no entry
        // assembly (for example under some test hosts).
        var assembly = from ?? Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A blank informational version counts as missing, so the file version gets its turn.
        if (!string.IsNullOrWhiteSpace(informational)) return informational;

        // Reading the file version touches the file system; any failure just moves on to the
        // assembly version.
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion)) return fileVersion;
            }
        }
        catch { /* version display is cosmetic */ }

        // "unknown" is the last resort when the assembly carries no version at all.
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// When this build was made, read from the executable's write time, for the one
    /// thing a version number cannot say: which image is actually running.
    ///
    /// null when the stamp cannot be read. It is display text; no caller may refuse
    /// to start because it has no answer.
    /// </summary>
    public static DateTime? BuiltOn()
    {
        // Any I/O or permission error yields null, which callers must accept as "no date".
        try
        {
            var exe = Environment.ProcessPath;
            // The write time is local time, so the date shown follows the machine's time zone.
            return !string.IsNullOrWhiteSpace(exe) && File.Exists(exe)
                ? File.GetLastWriteTime(exe)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For window titles, About text and anywhere else a person will read on one
    /// line: the number and, where it can be read, the day the image was made.
    /// </summary>
    public static string Display() => Display(null);

    /// <summary>
    /// The same line with the build's channel passed in. Any channel but "stable"
    /// is named, so a preview never reads exactly like a release.
    /// </summary>
    public static string Display(string? channel)
    {
        var built = BuiltOn();
        // Two spaces either side of the dot keep the separator readable in a title bar.
        var core = built is null
            ? "ScreenSnip " + Number()
            : $"ScreenSnip {Number()}  ·  built {built.Value:d MMMM yyyy}";

        var c = channel?.Trim();
        // Null, blank and "stable" in any case all print no channel; anything else is lower-cased,
        // so "Beta" reads "beta channel".
        return string.IsNullOrEmpty(c) || string.Equals(c, "stable", StringComparison.OrdinalIgnoreCase)
            ? core
            : $"{core}  ·  {c.ToLowerInvariant()} channel";
    }
}
