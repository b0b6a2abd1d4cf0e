namespace Zenrenor.StandInHost.Tests;

/// <summary>The stand-in host's single-copy guard, as its Main uses it.</summary>
public sealed class OneCopyTests
{
    [Fact]
    public void A_second_start_is_refused_and_brings_the_first_forward()
    {
        string folder = Path.Combine(Path.GetTempPath(), "zenrenor-standinhost-tests", Guid.NewGuid().ToString("N")[..8]);
        using var cameForward = new ManualResetEventSlim();

        Assert.True(OneCopy.TryClaim(folder, cameForward.Set));
        Assert.False(OneCopy.TryClaim(folder, () => { }));
        Assert.True(cameForward.Wait(TimeSpan.FromSeconds(5)));
    }
}
