using Zenrenor.App.Services;
using Zenrenor.Capture;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;

namespace Zenrenor.App.Services;

/// <summary>
/// Catches a capture key pressed while the app is still starting, so the press
/// is remembered rather than silently dropped.
/// </summary>
/// <remarks>
/// Each preset's key is registered early under its own id, before the real
/// registrations exist. A press while held records the preset; releasing the
/// hold unregisters the early keys and hands that preset to the caller to run
/// once the app is ready.
/// </remarks>
public sealed class EarlyPressCatcher
{
    /// <summary>
    /// The prefix keeps early ids from clashing with the real registrations, which use the bare
    /// preset id.
    /// </summary>
    private const string IdPrefix = "early:";

    private readonly IHotkeyService _hotkeys;
    private readonly List<string> _registered = new();
    private readonly object _gate = new();
    private string? _heldPresetId;
    private int _presses;
    private bool _released;

    public EarlyPressCatcher(IHotkeyService hotkeys) => _hotkeys = hotkeys;

    /// <summary>How many presses were held back, in total.</summary>
    public int Presses
    {
        get { lock (_gate) return _presses; }
    }

    /// <summary>Holds the capture keys until <see cref="Release"/> is called.</summary>
    public void Catch(IReadOnlyList<CapturePreset> presets, IReadOnlyDictionary<string, Hotkey>? overrides)
    {
        ArgumentNullException.ThrowIfNull(presets);
        foreach (CapturePreset preset in presets)
        {
            // A stored rebinding takes precedence over the preset's own default key.
            Hotkey? key = overrides is not null && overrides.TryGetValue(preset.Id, out Hotkey stored)
                ? stored
                : preset.Hotkey;
            // Presets with no key, or an empty one, are skipped and never registered.
            if (key is not { IsEmpty: false } bound)
            {
                continue;
            }

            string id = IdPrefix + preset.Id;
            // The id is copied into a local so the callback captures the string and not the loop
            // variable.
            string presetId = preset.Id;
            if (_hotkeys.Register(id, bound, () => Held(presetId)).Status == HotkeyStatus.Registered)
            {
                // Only registrations that actually succeeded are recorded, so Release unregisters
                // nothing it never owned.
                _registered.Add(id);
            }
        }

        CrashLog.Write($"Holding {_registered.Count} capture key(s) while the app starts, so an early press is not lost.");
    }

    /// <summary>
    /// Drops the early hold, then returns the preset last pressed while it
    /// was held, if any - which the caller runs once the real
    /// <c>CaptureController</c> exists.
    /// </summary>
    public string? Release()
    {
        foreach (string id in _registered)
        {
            _hotkeys.Unregister(id);
        }

        _registered.Clear();
        lock (_gate)
        {
            // Once this is set, any press still in flight is ignored by Held instead of being
            // stored after the hand-over.
            _released = true;
            // If several keys were pressed, only the last one is returned, although Presses counts
            // all of them.
            string? result = _heldPresetId;
            _heldPresetId = null;
            return result;
        }
    }

    private void Held(string presetId)
    {
        lock (_gate)
        {
            if (_released)
            {
                return;
            }

            _heldPresetId = presetId;
            _presses++;
        }

        CrashLog.Write("A capture key (" + presetId + ") was pressed while the app was starting. It will run when the app is ready.");
    }
}
