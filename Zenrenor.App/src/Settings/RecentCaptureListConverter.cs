namespace Zenrenor.App.Settings;

using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrenor.Core.Security;

/// <summary>
/// Seals <see cref="AppSettings.Recent"/> on its way to disk and opens it on the
/// way back.
///
/// <para><see cref="RecentCapture.Path"/> names a real file on this user's
/// machine, so the list is not written as readable JSON when a protector is
/// available.</para>
///
/// <para>Every other group stays readable. Only the list that records what the
/// operator has captured and where it lives is sealed.</para>
/// </summary>
internal sealed class RecentCaptureListConverter : JsonConverter<IReadOnlyList<RecentCapture>>
{
    /// <summary>
    /// The inner list is written with options of its own, so this converter is not invoked again on
    /// itself and the sealed bytes are compact JSON.
    /// </summary>
    private static readonly JsonSerializerOptions PlainOptions = new()
    {
        WriteIndented = false,
    };

    private readonly ILibraryKeyProtector? _protector;

    public RecentCaptureListConverter(ILibraryKeyProtector? protector)
    {
        _protector = protector;
    }

    public override IReadOnlyList<RecentCapture> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A list written before this group was protected is still a JSON array,
        // and refusing it here would leave every recent capture that already
        // existed unreadable.
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            return JsonSerializer.Deserialize<List<RecentCapture>>(ref reader, PlainOptions) ?? [];
        }

        // A sealed list is stored as one base64 string of the protected JSON bytes.
        if (reader.TokenType == JsonTokenType.String)
        {
            var sealedText = reader.GetString();

            if (string.IsNullOrEmpty(sealedText))
            {
                return [];
            }

            // No key: a settings file that was copied away opens on an empty
            // list rather than failing.
            if (_protector is null)
            {
                return [];
            }

            try
            {
                var bytes = Convert.FromBase64String(sealedText);

                return JsonSerializer.Deserialize<List<RecentCapture>>(_protector.Unprotect(bytes), PlainOptions) ?? [];
            }
            catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException or JsonException)
            {
                return [];
            }
        }

        // Any other token, null included, raises JsonException, which is the error that lets
        // Salvage drop just this group.
        throw new JsonException($"Unexpected token {reader.TokenType} reading the recent-captures list.");
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<RecentCapture> value, JsonSerializerOptions options)
    {
        // Without a protector the list is written as a plain array, which Read accepts again
        // later.
        if (_protector is null)
        {
            JsonSerializer.Serialize(writer, value, PlainOptions);
            return;
        }

        var sealedList = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(value, PlainOptions));

        writer.WriteStringValue(Convert.ToBase64String(sealedList));
    }
}
