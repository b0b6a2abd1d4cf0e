namespace Zenrenor.Capture;

/// <summary>What a backend can do, for choosing among several <see cref="ICaptureBackend"/>s.</summary>
public interface IBackendCapabilities
{
    bool CanCaptureWindows { get; }

    /// <summary>True when the last failure came from the situation (a locked screen, say), not from the backend.</summary>
    bool LastFailureWasTransient { get; }
}
