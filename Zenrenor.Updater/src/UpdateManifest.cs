using System.Globalization;
using System.Text;

namespace Zenrenor.Updater;

/// <summary>
/// What a signed update says about one release package: the app and channel it is for, its
/// version, and the file's name, size and SHA-256.
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>The marker that says these bytes are an update manifest; it precedes every field.</summary>
    public const string FormatMarker = "zenrenor-update-manifest/1";

    public required string AppId { get; init; }

    public required string Channel { get; init; }

    public required string Version { get; init; }

    public required string FileName { get; init; }

    public required long Size { get; init; }

    /// <summary>Hex SHA-256 of the package.</summary>
    public required string Sha256 { get; init; }

    /// <summary>The bytes that are signed: the marker, then <c>&lt;field&gt;=&lt;value&gt;</c> lines joined by '\n', no trailing newline.</summary>
    public byte[] ToCanonicalBytes()
    {
        var text = new StringBuilder()
            .Append(FormatMarker).Append('\n')
            .Append(AppIdField).Append('=').Append(AppId).Append('\n')
            .Append(ChannelField).Append('=').Append(Channel).Append('\n')
            .Append(VersionField).Append('=').Append(Version).Append('\n')
            .Append(FileNameField).Append('=').Append(FileName).Append('\n')
            .Append(SizeField).Append('=').Append(Size.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append(Sha256Field).Append('=').Append(Sha256)
            .ToString();

        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Parses the canonical form; never throws on malformed input.</summary>
    public static bool TryParse(byte[] manifestBytes, out UpdateManifest? manifest)
    {
        manifest = null;
        string text;
        try
        {
            text = Encoding.UTF8.GetString(manifestBytes);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Line endings are signed, so a CRLF form is rejected rather than normalised.
        if (text.Contains('\r'))
        {
            return false;
        }

        var lines = text.Split('\n');
        if (lines.Length != FieldNames.Length + 1 || lines[0] != FormatMarker)
        {
            return false;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf('=');
            if (separator <= 0 || !fields.TryAdd(line[..separator], line[(separator + 1)..]))
            {
                return false;
            }
        }

        if (FieldNames.Any(name => !fields.ContainsKey(name)))
        {
            return false;
        }

        // Digits only: no sign, spaces or separators in a signed size.
        if (!long.TryParse(fields[SizeField], NumberStyles.None, CultureInfo.InvariantCulture, out var size))
        {
            return false;
        }

        manifest = new UpdateManifest
        {
            AppId = fields[AppIdField],
            Channel = fields[ChannelField],
            Version = fields[VersionField],
            FileName = fields[FileNameField],
            Size = size,
            Sha256 = fields[Sha256Field],
        };
        return true;
    }

    // These names are part of the signed bytes; renaming one invalidates every signed release.
    private const string AppIdField = "appid";
    private const string ChannelField = "channel";
    private const string VersionField = "version";
    private const string FileNameField = "filename";
    private const string SizeField = "size";
    private const string Sha256Field = "sha256";

    private static readonly string[] FieldNames =
        [AppIdField, ChannelField, VersionField, FileNameField, SizeField, Sha256Field];
}
