/*
 * Validates identifier strings by weighted checksum. Each public check reduces the input to a
 * digit array through Digits, rejects wrong lengths, then applies its own weight table and
 * modulus. Digits is also used by Luhn, so the same separator rules hold there.
 */
using System.Collections.Generic;

namespace Zenrenor.Core.Redaction;

public static class AustralianIdentifiers
{
    private static readonly int[] TfnWeights = [1, 4, 3, 7, 5, 8, 6, 9, 10];
    private static readonly int[] AbnWeights = [10, 1, 3, 5, 7, 9, 11, 13, 15, 17, 19];
    private static readonly int[] AcnWeights = [8, 7, 6, 5, 4, 3, 2, 1];
    private static readonly int[] MedicareWeights = [1, 3, 7, 9, 1, 3, 7, 9];

    public static bool IsValidTaxFileNumber(string? candidate)
    {
        var digits = Digits(candidate);
        // A null digit array matches neither length pattern, so blank or malformed input returns
        // false. An 8-digit number uses only the first eight weights.
        if (digits is not ({ Length: 8 } or { Length: 9 })) return false;
        int sum = 0;
        for (int index = 0; index < digits.Length; index++) sum += digits[index] * TfnWeights[index];
        return sum % 11 == 0;
    }

    public static bool IsValidAbn(string? candidate)
    {
        var digits = Digits(candidate);
        if (digits is not { Length: 11 }) return false;
        if (digits[0] == 0) return false;
        // The leading digit is reduced by one before weighting, which is why a zero lead is
        // rejected first.
        int sum = (digits[0] - 1) * AbnWeights[0];
        for (int index = 1; index < 11; index++) sum += digits[index] * AbnWeights[index];
        return sum % 89 == 0;
    }

    public static bool IsValidAcn(string? candidate)
    {
        var digits = Digits(candidate);
        if (digits is not { Length: 9 }) return false;
        int sum = 0;
        for (int index = 0; index < 8; index++) sum += digits[index] * AcnWeights[index];
        // The ninth digit must equal the ten's complement of the weighted sum. For 00000001 the
        // sum is 1, so the check digit must be 9.
        return (10 - sum % 10) % 10 == digits[8];
    }

    public static bool IsValidMedicareNumber(string? candidate)
    {
        var digits = Digits(candidate);
        if (digits is not ({ Length: 9 } or { Length: 10 })) return false;
        // Only leading digits 2 to 6 pass.
        if (digits[0] is < 2 or > 6) return false;
        int sum = 0;
        for (int index = 0; index < 8; index++) sum += digits[index] * MedicareWeights[index];
        if (sum % 10 != digits[8]) return false;
        // A nine-digit number passes here; a tenth digit, when present, must not be zero.
        return digits.Length != 10 || digits[9] != 0;
    }

    /// <summary>
    /// Keeps ASCII digits and skips spaces, hyphens, dots and no-break spaces. It returns null for
    /// blank input, for any other character, or for input with no digits at all.
    /// </summary>
    internal static int[]? Digits(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        var values = new List<int>(candidate.Length);
        foreach (char c in candidate)
        {
            if (char.IsAsciiDigit(c)) values.Add(c - '0');
            else if (c is ' ' or '-' or '.' or '\u00A0') continue;
            else return null;
        }

        return values.Count == 0 ? null : values.ToArray();
    }
}
