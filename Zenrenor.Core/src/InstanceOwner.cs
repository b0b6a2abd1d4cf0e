using System.IO;

namespace Zenrenor.Core;

/// <summary>
/// Records which copy has won this data root's named instance marker, so the copy that is
/// refused can say so.
///
/// Deliberately best-effort: every failure here degrades to a finite sentence.
/// </summary>
public static class InstanceOwner
{
	/// <summary>Overwrite any previously recorded owner. True when the file was written.</summary>
	public static bool Record(string path, string version, string executablePath, int processId)
	{
		try
		{
			// A bare file name has no directory part, so nothing is created and the file is
			// written relative to the current directory.
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			var text = string.Join(
					Environment.NewLine,
					"version=" + version,
					"exe=" + (executablePath ?? "unknown"),
					"pid=" + processId,
					"identity=" + AppPaths.SignalIdentity,
					"data=" + AppPaths.Local(),
					"since=" + DateTimeOffset.Now.ToString("O"));
			// Overwrites the whole file, so only the latest owner is ever described.
			File.WriteAllText(path, text);
			return true;
		}
		catch (Exception)
		{
			// The owner file is a diagnostic, never a precondition. A copy that cannot write it
			// is still a copy that should run.
			return false;
		}
	}

	/// <summary>
	/// Name the copy recorded in <paramref name="path"/>. A missing, empty or unreadable file is
	/// described as such, never returned as an empty string.
	/// </summary>
	public static string Describe(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				return "unknown - no owner file was found, so the copy holding the lock predates " +
						"this build or could not write one";
			}

			var text = File.ReadAllText(path).Trim();
			// Joins the recorded lines into one, for example "version=...; exe=...; pid=...".
			return text.Length == 0 ? "unknown - the owner file is empty" : text.ReplaceLineEndings("; ");
		}
		catch (Exception exception)
		{
			return "unreadable (" + exception.Message + ")";
		}
	}

	/// <summary>
	/// The sentence the not-starting notice is built from.
	/// </summary>
	public static string NotStartingMessage(string lockName, string version, string ownerPath)
	{
		// Describe catches its own failures, so this message can always be built.
		return "Not starting: another copy already holds " + lockName + ". " +
				"This copy is version " + version + " reading " + AppPaths.Local() + ". " +
				"The copy holding it reports: " + Describe(ownerPath);
	}
}
