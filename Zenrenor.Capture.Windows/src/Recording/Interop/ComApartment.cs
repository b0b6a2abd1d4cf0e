using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Recording.Interop;

/// <summary>
/// COM entered on the calling thread (multithreaded apartment) for as long as this lives.
/// Dispose leaves it again on the same thread. A thread already in a single-threaded apartment
/// keeps it: COM refuses the change and there is nothing to leave.
/// </summary>
internal sealed class ComApartment : IDisposable
{
    private const uint CoinitMultithreaded = 0x0;

    private bool _entered;

    private ComApartment(bool entered) => _entered = entered;

    public static ComApartment Enter()
    {
        // S_OK and S_FALSE (already initialised) both take a reference that CoUninitialize
        // balances; RPC_E_CHANGED_MODE takes none.
        return new ComApartment(CoInitializeEx(0, CoinitMultithreaded) >= 0);
    }

    public void Dispose()
    {
        if (!_entered) return;
        _entered = false;
        CoUninitialize();
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoUninitialize();
}
