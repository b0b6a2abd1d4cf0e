/*
 * Checks card-style numbers. IsValid runs the mod-10 digit sum over 13 to 19 digits, and
 * HasKnownIssuerPrefix separately matches the leading digits against length rules. Both parse
 * through AustralianIdentifiers.Digits, so separators are tolerated.
 */
namespace Zenrenor.Core.Redaction;

public static class Luhn
{
    public const int MinimumLength = 13;
    public const int MaximumLength = 19;

    public static bool IsValid(string? candidate)
    {
        var digits = AustralianIdentifiers.Digits(candidate);
        if (digits is null || digits.Length is < MinimumLength or > MaximumLength) return false;

        int sum = 0;
        bool doubleDigit = false;
        // Walks from the rightmost digit, doubling every second one and subtracting 9 from results
        // over 9. For 4111111111111111 the doubled digits give 8 + 7×2 = 22 and the rest give 8,
        // so the sum of 30 passes.
        for (int index = digits.Length - 1; index >= 0; index--)
        {
            int value = digits[index];
            if (doubleDigit)
            {
                value *= 2;
                if (value > 9) value -= 9;
            }

            sum += value;
            doubleDigit = !doubleDigit;
        }

        return sum % 10 == 0;
    }

    public static bool HasKnownIssuerPrefix(string? candidate)
    {
        var digits = AustralianIdentifiers.Digits(candidate);
        if (digits is null || digits.Length < MinimumLength) return false;

        // The minimum of 13 digits guarantees digits[3] exists for firstFour.
        int first = digits[0];
        int firstTwo = first * 10 + digits[1];
        int firstFour = firstTwo * 100 + digits[2] * 10 + digits[3];

        // Each case pairs a prefix range with its allowed lengths. For example, 2221... gives
        // firstFour = 22×100 + 2×10 + 1 = 2221, which must have exactly 16 digits.
        return first switch
        {
            4 => digits.Length is 13 or 16 or 19,
            5 => firstTwo is >= 51 and <= 55 && digits.Length == 16,
            2 => firstFour is >= 2221 and <= 2720 && digits.Length == 16,
            3 when firstTwo is 34 or 37 => digits.Length == 15,
            3 when firstTwo is 30 or 36 or 38 => digits.Length is 14 or 16,
            6 when firstFour is 6011 || firstTwo is 65 => digits.Length is 16 or 19,
            _ => false
        };
    }
}
