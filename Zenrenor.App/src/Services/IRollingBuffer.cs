using Zenrenor.Core.Buffering;

namespace Zenrenor.App.Services;

/// <summary>The rolling buffer as the app drives it: on, off, and getting back what it held.</summary>
public interface IRollingBuffer
{
    RollingFrameBuffer Buffer { get; }

    bool IsRunning { get; }

    /// <summary>Raised with a sentence for the person when the buffer stopped without being asked to.</summary>
    event EventHandler<string>? StoppedOnItsOwn;

    /// <summary>Starts it; null when it started, otherwise the sentence saying why not.</summary>
    string? Start(string disclosureShownToUser);

    void Stop();

    /// <summary>Saves what the buffer holds into the library.</summary>
    BufferRecoveryReport Recover();
}
