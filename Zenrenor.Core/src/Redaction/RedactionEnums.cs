namespace Zenrenor.Core.Redaction;

/// <summary>The kinds of sensitive information the detector looks for.</summary>
public enum PiiKind
{
    Email,
    PhoneNumber,
    CreditCard,
    TaxFileNumber,
    Abn,
    Acn,
    MedicareNumber,
    IpAddress,
    PostalAddress,
    DateOfBirth,
    ApiKey,
}

/// <summary>How sure a detection is. Ordered, so thresholds compare with <c>&gt;=</c>.</summary>
public enum PiiConfidence
{
    Low,
    Medium,
    High,
    Likely = Medium,
}

/// <summary>How a region is destroyed. Solid block, the safe choice, is the default.</summary>
public enum RedactionStyle
{
    SolidBlock,
    Pixelate,
}
