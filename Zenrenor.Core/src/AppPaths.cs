using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zenrenor.Core;

/// <summary>
/// The single place that decides where the application's data lives outside the executable:
/// roaming and local application data, documents, captures and scratch files.
/// </summary>
public static class AppPaths
{
	/// <summary>
	/// Environment variable that redirects every data root at once. When it is unset or blank,
	/// nothing changes.
	/// </summary>
	public const string DataRootVariable = "ZENRENOR_DATA_ROOT";

	/// <summary>The current identity's data folder name.</summary>
	public const string CurrentFolderName = "ScreenSnip";

	/// <summary>
	/// The legacy identity's data folder name. Windows can still bind to it until the one-time
	/// migration records <see cref="MigrationSentinelPath"/>.
	/// </summary>
	public static string LegacyFolderName =>
		OperatingSystem.IsWindows()
			? "MITERIO Snap"
			: CurrentFolderName;

	/// <summary>The folder under the user's Pictures folder that screen captures go into.</summary>
	public const string CaptureFolderName = "Screenshots";

	/// <summary>
	/// The marker file whose presence records that the one-time rebrand migration has completed
	/// for this identity. Until it exists the legacy folder remains authoritative.
	/// </summary>
	public static string MigrationSentinelPath =>
		Path.Combine(LocalBase, CurrentFolderName, ".rebrand-complete");

	/// <summary>True once this identity's rebrand migration has completed.</summary>
	public static bool MigrationComplete => File.Exists(MigrationSentinelPath);

	/// <summary>
	/// The identity's folder under the roaming/local/document trees, selected once per data root:
	/// the legacy folder before the migration completes, the current one after it.
	/// </summary>
	public static string FolderName
	{
		get
		{
			// Root is read once, before taking the lock, so the value cached below and the key it
			// is stored under come from the same read of the environment variable.
			var root = Root;
			lock (IdentityGate)
			{
				// The memoised name is reused only while the data root is unchanged. If the
				// variable changes, or ForgetResolvedIdentity runs, the sentinel is checked again.
				// Otherwise, creating the sentinel mid-run does not move this process to the new
				// folder.
				if (_identityRoot == root && _identity != null)
				{
					return _identity;
				}

				_identityRoot = root;
				// MigrationSentinelPath is built from CurrentFolderName, not FolderName, so this
				// check cannot re-enter this getter. Off Windows both branches give "ScreenSnip".
				_identity = MigrationComplete ? CurrentFolderName : LegacyFolderName;
				return _identity;
			}
		}
	}

	/// <summary>
	/// Forget the memoised identity, so the next read of <see cref="FolderName"/> resolves it again.
	/// </summary>
	internal static void ForgetResolvedIdentity()
	{
		// The fields are cleared under the same lock that FolderName takes, so a reader never sees
		// one field reset without the other.
		lock (IdentityGate)
		{
			_identity = null;
			_identityRoot = null;
		}
	}

	private static readonly object IdentityGate = new();
	private static string? _identity;
	private static string? _identityRoot;

	/// <summary>The redirected data root, or null when the variable is unset or blank.</summary>
	private static string? Root
	{
		get
		{
			var value = Environment.GetEnvironmentVariable(DataRootVariable);
			return string.IsNullOrWhiteSpace(value) ? null : value;
		}
	}

	/// <summary>True when a redirect is active.</summary>
	public static bool IsRedirected => Root is not null;

	/// <summary>
	/// With a redirect, the four bases become sibling folders under one root, for example
	/// root\roaming and root\local, so nothing falls back to the user's real folders.
	/// </summary>
	private static string RoamingBase =>
			Root is not null
				? Path.Combine(Root, "roaming")
				: Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

	private static string LocalBase =>
			Root is not null
				? Path.Combine(Root, "local")
				: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	private static string DocumentsBase =>
			Root is not null
				? Path.Combine(Root, "documents")
				: Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

	private static string PicturesBase =>
			Root is not null
				? Path.Combine(Root, "pictures")
				: Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

	/// <summary>Roaming application data - settings that should follow the user between machines.</summary>
	public static string Roaming(params string[] parts) =>
			Combine(Path.Combine(RoamingBase, FolderName), parts);

	/// <summary>Local application data - logs and other machine-specific state.</summary>
	public static string Local(params string[] parts) =>
			Combine(Path.Combine(LocalBase, FolderName), parts);

	/// <summary>The user's capture folder.</summary>
	public static string Captures(params string[] parts) =>
			Combine(Path.Combine(PicturesBase, CaptureFolderName), parts);

	/// <summary>The user's Documents folder, for anything the user should be able to see.</summary>
	public static string Documents(params string[] parts) =>
			Combine(Path.Combine(DocumentsBase, FolderName), parts);

	/// <summary>Scratch space under the system temp folder.</summary>
	public static string Scratch(params string[] parts) =>
			Combine(Path.Combine(Path.GetTempPath(), FolderName), parts);

	/// <summary>
	/// The same three roots with a caller-supplied folder name, for the tools whose folders
	/// predate this class and are already user-visible. Keeping the root logic here keeps the
	/// redirect applying to every caller without forcing a folder migration.
	/// </summary>
	public static (string Roaming, string Local, string Documents) Under(string folderName) =>
			(Path.Combine(RoamingBase, folderName),
			 Path.Combine(LocalBase, folderName),
			 Path.Combine(DocumentsBase, folderName));

	/// <summary>
	/// The single-instance marker and its activation and quit signals. Under a redirect all three
	/// also carry the data root's fingerprint, so separate data roots do not share them.
	/// </summary>
	public static string SingleInstanceName => SignalName("SingleInstance");
	public static string ActivationSignalName => SignalName("Activate");
	public static string QuitSignalName => SignalName("Quit");

	/// <summary>
	/// The folder name without spaces, used as the identity component of every named-object name.
	/// </summary>
	public static string SignalIdentity => FolderName.Replace(" ", string.Empty);

	private static string SignalName(string purpose)
	{
		// The fingerprint is the first 6 bytes of the hash as 12 hex characters. Two copies share
		// signals only if their roots match after lower-casing.
		if (Root is { } root)
		{
			return $@"Local\{SignalIdentity}.{purpose}.{Fingerprint(root)}";
		}

		// Without a redirect the names carry no fingerprint, so every copy using the default
		// folders contends for the same marker in the Local\ session namespace.
		return $@"Local\{SignalIdentity}.{purpose}";
	}

	/// <summary>
	/// A small file recording which copy owns this data root's single-instance lock, so a copy
	/// that is refused can name its owner.
	/// </summary>
	public static string InstanceOwnerPath => Local("instance-owner.txt");

	private static string Combine(string root, string[] parts)
	{
		// With no parts, the folder itself is returned unchanged.
		return parts.Length == 0 ? root : Path.Combine(new[] { root }.Concat(parts).ToArray());
	}

	/// <summary>
	/// Separates one data root's object names from another's. Lower-cased, so that two spellings
	/// of one path on a case-insensitive filesystem give the same root.
	/// </summary>
	private static string Fingerprint(string value) =>
			Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToLowerInvariant())), 0, 6);
}
