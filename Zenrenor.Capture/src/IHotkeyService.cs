/*
 * Maps action ids to hotkeys and callbacks, returning each registration and listing all current
 * ones; disposable.
 */
using Zenrenor.Core.Input;

namespace Zenrenor.Capture;

public interface IHotkeyService : IDisposable
{
    HotkeyRegistration Register(string actionId, Hotkey hotkey, Action callback);
    void Unregister(string actionId);
    IReadOnlyCollection<HotkeyRegistration> Registrations { get; }
}
