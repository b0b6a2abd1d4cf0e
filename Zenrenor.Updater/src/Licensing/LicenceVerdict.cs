namespace Zenrenor.Updater.Licensing;

/// <summary>
/// The answer to whether a licence can be used -- either approved for this product, or
/// rejected with a reason.
/// </summary>
public sealed record LicenceVerdict
{
    /// <summary>
    /// The private constructor forces every verdict through Approve or Reject.
    /// </summary>
    private LicenceVerdict() { }

    public bool IsApproved { get; private init; }

    public LicenceRejection Rejection { get; private init; }

    /// <summary>
    /// The detail message for diagnostics. <b>Does not</b> affect whether <see cref="IsApproved"/>
    /// is <c>true</c> or <c>false</c>.
    /// </summary>
    public string Detail { get; private init; } = string.Empty;

    /// <summary>What the licence, once verified, declared. Only present when approved.</summary>
    public LicenceManifest? Manifest { get; private init; }

    public static LicenceVerdict Approve(LicenceManifest manifest) => new()
    {
        IsApproved = true,
        Rejection = LicenceRejection.None,
        Detail = $"Licence {manifest.LicenceId} for {manifest.ProductId}, issued to {manifest.IssuedTo}.",
        Manifest = manifest,
    };

    public static LicenceVerdict Reject(LicenceRejection reason, string detail) => new()
    {
        IsApproved = false,
        Rejection = reason,
        Detail = detail,
    };

    /// <summary>
    /// Rejection shows only for a rejected verdict, since an approval always carries None.
    /// </summary>
    public override string ToString() => IsApproved
        ? "APPROVED: " + Detail
        : $"REJECTED ({Rejection}): {Detail}";
}
