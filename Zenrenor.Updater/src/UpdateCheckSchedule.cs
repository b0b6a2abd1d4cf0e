using System.Security.Cryptography;
using System.Text;

namespace Zenrenor.Updater;

/// <summary>
/// When a machine is asked whether there is a release to take, and whether it is inside a
/// rollout, both on the machine's stable bucket.
/// </summary>
public static class UpdateCheckSchedule
{
    /// <summary>
    /// How long after launch a product may ask for releases, at most.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(2);

    /// <summary>
    /// The stable offset, measured from launch, at which this machine asks.
    ///
    /// Stable because the identity is the machine name, so the same machine always asks at
    /// the same offset.
    ///
    /// A post-launch offset rather than an absolute time of day, because the check fires at
    /// launch.
    /// </summary>
    public static TimeSpan OffsetFor(string machineIdentity)
    {
        // With 720 buckets over 2 hours, each bucket is 10 seconds apart. Bucket 359 asks at 3590
        // s and bucket 719 at 7190 s, just inside the window.
        return TimeSpan.FromSeconds(BucketFor(machineIdentity, BucketCount) * (Window.TotalSeconds / BucketCount));
    }

    /// <summary>
    /// Which of <paramref name="buckets"/> buckets this machine falls in.
    ///
    /// One function rather than two producing the same hash by hand, so the two cannot
    /// disagree.
    /// </summary>
    public static int BucketFor(string machineIdentity, int buckets)
    {
        // Zero or negative bucket counts throw, so the modulo below never divides by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(buckets, 1);

        // Harmless while the key is the machine name; it is here because the key might not
        // always be.
        var key = (machineIdentity ?? string.Empty).Trim().ToLowerInvariant();

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));

        // Four bytes rather than one, read as unsigned, and a modulo rather than a mask
        // because the bucket count need not be a power of two.
        var value = (uint)((hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3]);
        return (int)(value % (uint)buckets);
    }

    /// <summary>
    /// Whether a machine is inside a rollout percentage, on that machine's stable bucket.
    ///
    /// A percentage rather than a named set of machines, on purpose: "roll out to 10% of the
    /// fleet" is the whole policy in one number. 0 is off, 100 or more is everyone.
    /// </summary>
    public static bool IsInRollout(int bucket, int percentage)
    {
        if (percentage <= 0)
        {
            return false;
        }

        if (percentage >= 100)
        {
            return true;
        }

        // Compares the bucket directly with the percentage, so it only means "percent of machines"
        // when the bucket came from BucketFor with 100 buckets. With 100 buckets, 10% admits
        // buckets 0 to 9.
        return bucket < percentage;
    }

    /// <summary>How many buckets the check window is divided into.</summary>
    private const int BucketCount = 720;
}
