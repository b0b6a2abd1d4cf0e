using System.Text;

namespace Zenrenor.Core;

/// <summary>
/// Owns the filename-safety rule in one place: which characters may not appear in a
/// final path component.
/// </summary>
public static class PortableFileName
{
	// The Windows invalid-name set, including '/' so the rule holds on every platform.
	private static readonly char[] Invalid = BuildInvalid();

	public static ReadOnlySpan<char> InvalidCharacters => Invalid;

	public static bool IsInvalid(char c) => Array.IndexOf(Invalid, c) >= 0;

	/// <summary>
	/// Replace only the invalid characters and keep the supplied text exactly. The result may
	/// still be empty, a legacy device stem, over-length, leading-dot, reserved by Windows, or
	/// differ only by case; those cases are policy decisions for a concrete caller and disk.
	/// </summary>
	public static string Sanitise(string name, char replacement = '_')
	{
		// Null throws. An empty name returns empty.
		ArgumentNullException.ThrowIfNull(name);
		var builder = new StringBuilder(name.Length);
		foreach (var value in name)
		{
			// Each character maps to exactly one character, so the length and position of every
			// valid character are kept.
			builder.Append(IsInvalid(value) ? replacement : value);
		}

		return builder.ToString();
	}

	private static char[] BuildInvalid()
	{
		var values = new List<char> { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
		// Adds the control characters U+0000 to U+001F, giving 41 invalid characters in all.
		for (var value = '\0'; value < ' '; value++)
		{
			values.Add(value);
		}

		return values.ToArray();
	}
}
