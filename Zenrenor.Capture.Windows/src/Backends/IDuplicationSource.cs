namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Where <see cref="DesktopDuplicationBackend"/> gets the duplication of a display's output from, and
/// hands it back to. Kept apart so a test can supply one.
/// </summary>
internal interface IDuplicationSource
{
    /// <summary>
    /// The duplication of the output showing <paramref name="monitor"/>, or null with the reason.
    /// <paramref name="transientRefusal"/> says the refusal may clear on its own a moment later.
    /// </summary>
    Direct3DInterop.IDxgiOutputDuplication? TryDuplicate(GraphicsDevice device, MonitorInfo monitor, out string reason, out bool transientRefusal);

    /// <summary>Lets go of a duplication this source handed out.</summary>
    void Release(Direct3DInterop.IDxgiOutputDuplication duplication);
}
