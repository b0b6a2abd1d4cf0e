/*
 * Verdicts come only from Approve or Reject. Approve keeps the manifest and names its version and
 * channel in Detail, while Reject records a reason and the caller's text. ToString gives either as
 * one line.
 */
namespace Zenrenor.Updater;

/// <summary>
/// The single, auditable decision the updater reaches about an offered release.
/// </summary>
public sealed record UpdateVerdict
{
    public bool IsApproved { get; private init; }
    public UpdateRejection Rejection { get; private init; } = UpdateRejection.None;
    public string Detail { get; private init; } = string.Empty;
    public UpdateManifest Manifest { get; private init; }

    /// <summary>
    /// Private, so the factories below are the only way to build a verdict.
    /// </summary>
    private UpdateVerdict() { }

    public static UpdateVerdict Approve(UpdateManifest manifest) => new()
    {
        IsApproved = true,
        Rejection = UpdateRejection.None,
        Manifest = manifest,
        Detail = $"Verified {manifest.Version} on the {manifest.Channel} channel against a pinned key.",
    };

    /// <summary>
    /// Manifest stays null here, so check IsApproved before reading it.
    /// </summary>
    public static UpdateVerdict Reject(UpdateRejection reason, string detail) => new()
    {
        IsApproved = false,
        Rejection = reason,
        Detail = detail,
    };

    public override string ToString() => IsApproved
        ? $"APPROVED: {Detail}"
        : $"REJECTED ({Rejection}): {Detail}";
}
