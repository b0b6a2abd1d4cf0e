/*
 * Tells whether LicenceSeam.Check found a licence file; Absent leaves Verdict null.
 */
namespace Zenrenor.Updater.Licensing;

public enum LicencePresence
{
    Absent,
    Present,
}
