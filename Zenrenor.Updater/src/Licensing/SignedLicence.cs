using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrenor.Updater.Licensing;

/// <summary>
/// A detached ECDSA signature over the canonical licence manifest bytes. The wrapping
/// document is presentation; the signed manifest bytes are what counts.
/// </summary>
public sealed class SignedLicence
{
    /// <summary>The only algorithm this build will verify -- exactly one, never <c>alg</c>-driven.</summary>
    public const string RequiredAlgorithm = "ECDSA-P384-SHA384";

    /// <summary>The largest signed-licence document this build will look at before handing anything to the JSON parser.</summary>
    public const int MaxDocumentLength = 16384;

    [JsonPropertyName("algorithm")]
    public string? Algorithm { get; set; }

    /// <summary>
    /// Read and written but never consulted by verification; every pinned key is tried regardless.
    /// </summary>
    [JsonPropertyName("keyId")]
    public string? KeyId { get; set; }

    /// <summary>Base64 of the licence manifest's canonical bytes (<see cref="LicenceManifest.ToCanonicalBytes"/>).</summary>
    [JsonPropertyName("manifest")]
    public string? Manifest { get; set; }

    /// <summary>Base64 of the raw 96-byte <c>r||s</c> ECDSA over <see cref="Manifest"/>'s bytes.</summary>
    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, SerialiserOptions);

    /// <summary>
    /// Parses a signed licence document. <c>false</c> is a valid answer.
    /// </summary>
    public static bool TryParse(string json, out SignedLicence? licence)
    {
        licence = null;
        // Counts UTF-16 chars, not bytes, so the limit is 16384 characters.
        if (json.Length > MaxDocumentLength)
        {
            return false;
        }

        try
        {
            // Unknown properties are ignored and missing ones stay null; the verifier checks for
            // nulls afterwards.
            var parsed = JsonSerializer.Deserialize<SignedLicence>(json);
            if (parsed is null)
            {
                return false;
            }

            licence = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Invalid UTF-8 is replaced rather than thrown on, so this never fails before the JSON parse.
    /// </summary>
    public static bool TryParse(byte[] utf8Json, out SignedLicence? licence)
        => TryParse(Encoding.UTF8.GetString(utf8Json), out licence);

    private static readonly JsonSerializerOptions SerialiserOptions = new() { WriteIndented = true };
}
