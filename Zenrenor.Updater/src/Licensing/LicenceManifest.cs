using System.Text;

namespace Zenrenor.Updater.Licensing;

/// <summary>
/// What a signed licence says, after it has been verified: which licence it is, the
/// product it was issued for, who it was issued to, and when.
/// </summary>
public sealed record LicenceManifest
{
    /// <summary>
    /// The marker that says these bytes are a licence manifest rather than anything else
    /// signed by the same key. The signed bytes carry it before any field.
    /// </summary>
    public const string FormatMarker = "zenrenor-licence-manifest/1";

    public required string LicenceId { get; init; }

    /// <summary>Which product this was issued for. A licence issued for another product is rejected, not silently accepted.</summary>
    public required string ProductId { get; init; }

    public required string IssuedTo { get; init; }

    public required string IssuedAtUtc { get; init; }

    /// <summary>The bytes that are actually signed: the marker, then <c>&lt;field&gt;=&lt;value&gt;</c> lines.</summary>
    public byte[] ToCanonicalBytes()
    {
        // A value holding a newline would add a line, so the parser's exact line count rejects it;
        // an equals sign inside a value survives because parsing splits on the first one only.
        var text = new StringBuilder()
            .Append(FormatMarker).Append('\n')
            .Append(LicenceIdField).Append('=').Append(LicenceId).Append('\n')
            .Append(ProductIdField).Append('=').Append(ProductId).Append('\n')
            .Append(IssuedToField).Append('=').Append(IssuedTo).Append('\n')
            .Append(IssuedAtField).Append('=').Append(IssuedAtUtc)
            .ToString();

        // Verification is over these exact bytes, so field order, the '\n' separators and the
        // absence of a trailing newline are all part of the format.
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Parses the canonical form. <c>false</c> is a valid answer; this never throws on
    /// malformed input.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> canonical, out LicenceManifest? manifest)
    {
        manifest = null;
        string text;
        try
        {
            // The default UTF8 decoder replaces invalid bytes rather than throwing, so this catch
            // seldom fires; the later checks still bound what is accepted.
            text = Encoding.UTF8.GetString(canonical);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // No carriage returns. Line endings are signed too, so a CRLF form is rejected rather than normalised.
        if (text.Contains('\r'))
        {
            return false;
        }

        var lines = text.Split('\n');
        // Exactly marker plus four lines; a trailing newline yields an extra empty line and fails
        // here.
        if (lines.Length != FieldCount + 1)
        {
            return false;
        }

        if (lines[0] != FormatMarker)
        {
            return false;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines.Skip(1)) // the marker is checked above
        {
            var separator = line.IndexOf('=');
            // Zero rejects an empty field name and -1 a line with no '='; an empty value is still
            // accepted.
            if (separator <= 0)
            {
                return false;
            }

            // A repeated field name fails the parse rather than letting the later value win.
            if (!fields.TryAdd(line[..separator], line[(separator + 1)..]))
            {
                return false;
            }
        }

        // With the line count fixed at four and duplicates refused, this catches a known field
        // replaced by an unknown one.
        foreach (var key in new[] { LicenceIdField, ProductIdField, IssuedToField, IssuedAtField })
        {
            if (!fields.ContainsKey(key))
            {
                return false;
            }
        }

        manifest = new LicenceManifest
        {
            LicenceId = fields[LicenceIdField],
            ProductId = fields[ProductIdField],
            IssuedTo = fields[IssuedToField],
            IssuedAtUtc = fields[IssuedAtField],
        };
        return true;
    }

    /// <summary>
    /// These names are part of the signed bytes; renaming one invalidates every licence already
    /// issued.
    /// </summary>
    private const string LicenceIdField = "licenceid";
    private const string ProductIdField = "productid";
    private const string IssuedToField = "issuedto";
    private const string IssuedAtField = "issuedat";

    // Field count of the canonical form, not counting the marker line.
    private const int FieldCount = 4;
}
