namespace Zenrenor.Capture.Mac.Native;

/// <summary>What <see cref="SampleBufferDelegate.Close"/> did.</summary>
internal enum CloseOutcome
{
    /// <summary>Called from inside a delivery; the close runs later on the thread pool.</summary>
    Deferred,

    /// <summary>Another close had already claimed teardown.</summary>
    AlreadyClosed,

    /// <summary>A step did not finish in time, so the object was left allocated.</summary>
    Leaked,

    /// <summary>Everything drained; the object and its handle are freed.</summary>
    Retired,
}
