using System.Text;
using System.Text.Json.Serialization;

namespace Zenrenor.Updater;

/// <summary>
/// A small detached signature published beside an update feed.
/// </summary>
public sealed class UpdateSignature
{
    public const string RequiredAlgorithm = "ECDSA-P384-SHA384";

    /// <summary>A detached signature is a few hundred bytes. Refusing oversize is not about the file, it is so a hostile one cannot stand in as our memory.</summary>
    public const int MaxSignatureJsonLength = 64 * 1024;

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; }

    [JsonPropertyName("keyId")]
    public string KeyId { get; set; }

    /// <summary>Base64 of the signed manifest bytes.</summary>
    [JsonPropertyName("manifest")]
    public string Manifest { get; set; }

    [JsonPropertyName("signature")]
    public string Signature { get; set; }

    private static readonly System.Text.Json.JsonSerializerOptions SerialiserOptions = new()
    {
        WriteIndented = true
    };

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, SerialiserOptions);

    /// <summary>False on anything that is too large or not valid JSON.</summary>
    public static bool TryParse(string json, out UpdateSignature signature)
    {
        // The out value is only meaningful when the method returns true; on every false path it is
        // left null.
        signature = null!;

        // Before the parser owns the bytes, not after.
        if (json.Length > MaxSignatureJsonLength)
        {
            // Length counts UTF-16 chars, so the cap is on characters rather than bytes.
            return false;
        }

        try
        {
            // A JSON literal null deserialises to null without throwing, which is why the next
            // check is needed.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<UpdateSignature>(json);
            if (parsed is null)
            {
                return false;
            }

            signature = parsed;
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The bytes are fully decoded before the length cap applies, so this overload does not limit
    /// memory on its own.
    /// </summary>
    public static bool TryParse(byte[] utf8Json, out UpdateSignature signature) =>
        TryParse(Encoding.UTF8.GetString(utf8Json), out signature);
}
