namespace Zenrenor.Core.Redaction;

/// <summary>One piece of sensitive information found in text.</summary>
public sealed record PiiMatch
{
    /// <summary>What kind of information this is.</summary>
    public required PiiKind Kind { get; init; }

    /// <summary>The value exactly as it appears in the original text.</summary>
    public required string Text { get; init; }

    /// <summary>Index of the first character of the value.</summary>
    public required int Start { get; init; }

    /// <summary>Length of the value, in characters.</summary>
    public required int Length { get; init; }

    /// <summary>How sure the detector is that this is genuine.</summary>
    public required PiiConfidence Confidence { get; init; }

    /// <summary>
    /// Why the value was flagged ("failed the Luhn checksum", "ends in 000", ...).
    /// Shown to the user so they can make their own judgement.
    /// </summary>
    public string Reason { get; init; }

    /// <summary>
    /// This is exclusive: the character at End is the first one after the value.
    /// </summary>
    public int End => Start + Length;

    /// <summary>
    /// Any kind not listed here falls back to a generic label rather than throwing.
    /// </summary>
    public string Label => Kind switch
    {
        PiiKind.Email => "Email address",
        PiiKind.PhoneNumber => "Phone number",
        PiiKind.CreditCard => "Credit card number",
        PiiKind.IpAddress => "IP address",
        PiiKind.ApiKey => "API key or token",
        PiiKind.DateOfBirth => "Date of birth",
        PiiKind.PostalAddress => "Postal address",
        PiiKind.TaxFileNumber => "Tax File Number",
        PiiKind.Abn => "ABN",
        PiiKind.Acn => "ACN",
        PiiKind.MedicareNumber => "Medicare number",
        _ => "Sensitive value"
    };
}
