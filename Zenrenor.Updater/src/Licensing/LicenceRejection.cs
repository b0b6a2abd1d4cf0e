/*
 * Why a licence was refused; LicenceVerdict.Approve sets None on approval.
 */
namespace Zenrenor.Updater.Licensing;

public enum LicenceRejection
{
    None,
    NoPinnedKey,
    Unsigned,
    MalformedDocument,
    UnsupportedAlgorithm,
    MalformedManifest,
    NotSignedByPinnedKey,
    ProductMismatch,
}
