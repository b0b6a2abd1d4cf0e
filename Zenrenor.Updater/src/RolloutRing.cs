using System.Security.Cryptography;
using System.Text;

namespace Zenrenor.Updater;

/// <summary>
/// Which part of the audience a machine falls in when only some of it is being offered a release.
/// </summary>
/// <remarks>
/// Cohorts have to be stable between checks (so a machine is not pushed in
/// and out of a release by its own next poll) and nested as the fraction grows (so a step from
/// 10% to 50% does not withdraw anything from the 10% that already has it).
/// Nesting is what an interval test gives for free: a machine in the first 10 slots is in both
/// the 10% audience and the 50% audience.
/// </remarks>
public static class RolloutRing
{
    /// <summary>The size of the audience the fractions are taken over.</summary>
    public const int Everyone = 100;

    /// <summary>
    /// A number in 0..99 that is stable between calls for one machine and one release.
    /// </summary>
    /// <remarks>
    /// Keyed by the release as well as the machine, so that the same devices are not always
    /// first release after release: the same names would always be the test case.
    /// 31 bits rather than 32, because the top bit would make the hash, and so the slot, negative.
    /// </remarks>
    public static int SlotFor(string machineIdentity, string releaseVersion)
    {
        // Identity is trimmed and lowercased, but the version is only trimmed. So "MyPC" and "mypc
        // " share a slot, while "1.0-RC" and "1.0-rc" may not.
        string key = (machineIdentity ?? string.Empty).Trim().ToLowerInvariant()
            + "|"
            + (releaseVersion ?? string.Empty).Trim();

        // Reads the first 4 bytes of the digest in the platform's byte order. Masking with
        // int.MaxValue clears the sign bit, so for example -5 becomes 2147483643, and the slot is
        // 43.
        int hash = BitConverter.ToInt32(
            SHA256.HashData(Encoding.UTF8.GetBytes(key)),
            0) & int.MaxValue;

        // Keeps the slot in 0..99, where the modulo adds a very small bias toward lower slots.
        return hash % Everyone;
    }

    /// <summary>
    /// True when this machine is inside a plan that has reached <paramref name="percent"/> percent.
    /// </summary>
    public static bool HasReached(string machineIdentity, string releaseVersion, int percent)
    {
        // Handled before hashing, so values above 100 also mean everyone.
        if (percent >= Everyone)
        {
            return true;
        }

        if (percent <= 0)
        {
            // Nothing has reached anybody. Holding is the same answer regardless of identity,
            // so this is not a hash comparison in disguise.
            return false;
        }

        // Slots 0..percent-1 pass. For example, a percent of 10 lets slots 0 to 9 through, which
        // is why rings nest as the percent rises.
        return SlotFor(machineIdentity, releaseVersion) < percent;
    }
}
