namespace Zenrenor.App.Services;

/// <summary>
/// Builds the one address every platform hands to its mail program (ticket .17);
/// exists as a type because it is the wiring that can be wrong, and it should be
/// one testable method rather than several near-identical private ones.
/// メール作成用mailto URL構築（複数プラットフォーム共通、テスト可能）。
/// </summary>
public static class MailtoLink
{
    /// <summary>
    /// What most clients can carry. The body is shortened until the whole
    /// address fits, so the window does not open empty, which is the one
    /// outcome nobody asked for.
    /// Outlookは約1900文字を超えると空のまま開くので、1800で余裕を持たせる。
    /// </summary>
    public const int MostUrl = 1800;

    /// <summary>
    /// Builds a <c>mailto:</c> address with the subject and as much of the
    /// body as fits under <see cref="MostUrl"/>; null when the recipient is
    /// not a plain address.
    /// </summary>
    public static string? Build(string to, string subject, string body)
    {
        // The recipient is joined in unescaped, so the character check in IsAPlainAddress is what
        // keeps '?', '&' or '%' out of the head.
        if (!IsAPlainAddress(to)) return null;
        string head = "mailto:" + to + "?subject=" + Uri.EscapeDataString(subject ?? string.Empty) + "&body=";
        string kept = body ?? string.Empty;
        // This trims roughly a tenth per pass until the escaped body fits. If the head alone is
        // over MostUrl, the body drops to empty and the address is returned over the limit.
        while (kept.Length > 0 && head.Length + Uri.EscapeDataString(kept).Length > MostUrl)
        {
            // At least one char goes each pass, so the loop ends. A 1000-char body becomes 900,
            // and a 5-char body becomes 4.
            int cut = Math.Max(0, kept.Length - Math.Max(1, kept.Length / 10));
            // 絵文字等が高位サロゲートで切れて居残らないよう境界を広げる。
            if (cut > 0 && char.IsHighSurrogate(kept[cut - 1])) cut--;
            kept = kept[..cut];
        }
        return head + Uri.EscapeDataString(kept);
    }

    /// <summary>
    /// One part on each side of exactly one <c>@</c>, and nothing else that
    /// could end the address early. Strict on purpose: this string is about
    /// to be handed to the system, and "looks like an email" is not a test a
    /// string built elsewhere should be trusted with.
    /// </summary>
    public static bool IsAPlainAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        // 254 is the longest address accepted. Anything longer is refused before any parsing.
        if (address.Length > 254) return false;
        int at = address.IndexOf('@');
        // There must be exactly one '@', and it cannot be first or last.
        if (at <= 0 || at != address.LastIndexOf('@') || at == address.Length - 1) return false;
        // The part after '@' must contain a dot, so "a@b" is refused.
        if (!address[(at + 1)..].Contains('.')) return false;
        foreach (char c in address)
        {
            if (char.IsAsciiLetterOrDigit(c)) continue;
            if (c is '.' or '-' or '_' or '+' or '@') continue;
            return false;
        }
        return true;
    }
}
