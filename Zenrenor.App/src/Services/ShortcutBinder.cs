namespace Zenrenor.App.Services;

using Zenrenor.Capture;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;

/// <summary>
/// Wires the saved capture presets to their shortcuts through the platform's
/// <see cref="IHotkeyService"/>, and keeps the list a settings page can show.
///
/// Nothing is registered here that the user did not choose: an empty
/// <see cref="CapturePreset.Hotkey"/> is left unregistered.
///
/// Refusal is a status, not an error. Print Screen is almost always taken by
/// Windows or by the screenshot tool that is already running; the user is told,
/// in terms a person can act on, and every other shortcut carries on.
/// </summary>
public sealed class ShortcutBinder
{
    private readonly IHotkeyService? _hotkeys;
    private readonly Dictionary<string, ShortcutAction> _actions = new();
    private readonly List<BoundShortcut> _bound = new();

    /// <param name="hotkeys">
    /// The registrar, or null where the platform has none yet. That is treated
    /// as a reason, not a failure: every capture action still runs from the
    /// capture window's own buttons, and the settings page says plainly that
    /// the keyboard is not wired.
    /// </param>
    public ShortcutBinder(IHotkeyService? hotkeys)
    {
        _hotkeys = hotkeys;
    }

    /// <summary>
    /// What is currently bound — including, and most usefully, what is not and
    /// why. A settings page renders this directly.
    /// </summary>
    public IReadOnlyList<BoundShortcut> Bound => _bound;

    /// <summary>True when a registrar is wired and global shortcuts actually work.</summary>
    public bool IsAvailable => _hotkeys is not null;

    /// <summary>
    /// Registers the action a shortcut performs. <c>run</c> executes on the UI
    /// thread, because every capture action touches Avalonia.
    /// </summary>
    public ShortcutBinder AddAction(string id, string name, Hotkey defaultHotkey, Action run)
        => AddAction(id, name, defaultHotkey, run, null);

    /// <summary>
    /// Registers the action a shortcut performs, with acceptable alternates.
    ///
    /// The alternates exist because a global variant of a key is the one a user
    /// legitimately loses to another running program. Losing the preferred
    /// variant must not cost the action its shortcut: the next alternate that
    /// registers takes its place.
    /// </summary>
    public ShortcutBinder AddAction(string id, string name, Hotkey defaultHotkey, Action run,
        IReadOnlyList<Hotkey>? alternates)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(run);

        // A repeated id replaces the earlier action rather than adding a second one.
        _actions[id] = new ShortcutAction(id, name, defaultHotkey, run, alternates ?? []);
        return this;
    }

    /// <summary>
    /// Binds every preset that has a shortcut, then every registered action.
    /// Returns the result, which is also <see cref="Bound"/>.
    ///
    /// Re-binding first unbinds, so calling this again after a settings change
    /// leaves no stale registration behind.
    /// </summary>
    /// <param name="overrides">
    /// Shortcuts the user has changed, keyed by id. An override replaces the
    /// hotkey, and an empty one switches the shortcut off without losing the
    /// default.
    /// </param>
    public IReadOnlyList<BoundShortcut> BindAll(
        IReadOnlyList<CapturePreset> presets,
        Action<CapturePreset> run,
        IReadOnlyDictionary<string, Hotkey>? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(run);

        // Unbinding first means a second call never leaves a key registered twice, and Bound never
        // shows rows from an earlier call.
        UnbindAll();

        if (_hotkeys is null)
        {
            // Only presets with a saved shortcut are listed, each as Unavailable, so the settings
            // page can still show what would have been bound; registered actions are not listed
            // here.
            _bound.AddRange(presets
                .Where(p => p.Hotkey.HasValue)
                .Select(p => new BoundShortcut
                {
                    Id = p.Id,
                    Name = p.Name,
                    Hotkey = p.Hotkey!.Value,
                    Status = HotkeyStatus.Unavailable,
                    Detail = "Global shortcuts are not available in this build."
                }));
            return _bound;
        }

        foreach (var preset in presets)
        {
            var hotkey = Resolve(preset.Id, preset.Hotkey, overrides);

            // Empty is not the same as unbound. Overriding a key to nothing is
            // the user saying "never take this capture by keyboard", so the
            // preset's default is not used in its place.
            if (hotkey is null || hotkey.Value.IsEmpty)
            {
                continue;
            }

            // Each preset gets its own local, so every registered callback runs the preset it was
            // bound for.
            var captured = preset;
            Bind(preset.Id, preset.Name, hotkey.Value, () => run(captured));
        }

        foreach (var action in _actions.Values)
        {
            var hotkey = Resolve(action.Id, action.DefaultHotkey, overrides);
            if (hotkey is null || hotkey.Value.IsEmpty)
            {
                continue;
            }

            Bind(action.Id, action.Name, hotkey.Value, action.Run);

            // A remap is the user's decision and is honoured exactly; there is
            // nothing to alternate towards, and Bind above has already said
            // plainly whether the chosen key was refused.
            if (overrides is not null && overrides.ContainsKey(action.Id))
            {
                continue;
            }

            foreach (var candidate in action.Alternates)
            {
                // The list is mutated as rows are appended, so the refusal to
                // exit on is the entry just recorded rather than one captured
                // once before the loop began.
                if (_bound[^1].IsActive)
                {
                    break;
                }

                // Skipping the key already refused avoids a second registration attempt and a
                // second "NOT registered" log line for the same key.
                if (candidate.IsEmpty || candidate == hotkey)
                {
                    continue;
                }

                // The refused row is set aside while the alternate is tried. If
                // the alternate takes, it replaces the refused row and names the
                // key it stands in for; otherwise the refused row is put back.
                var refused = _bound[^1];
                // Removing the refused row first keeps one row per action, so Bound never lists
                // the same id twice and UnbindAll unregisters the id once per row.
                _bound.RemoveAt(_bound.Count - 1);

                Bind(action.Id, action.Name, candidate, action.Run);

                if (_bound[^1].IsActive)
                {
                    // The replacement keeps the alternate's status but swaps the platform's detail
                    // for a sentence naming both keys, for example "PrintScreen is taken by
                    // another program, so this is on Ctrl+PrintScreen instead."
                    _bound[^1] = _bound[^1] with
                    {
                        Detail = $"{refused.Hotkey} is taken by another program, so this is on {candidate} instead."
                    };
                }
                else
                {
                    // The alternate's own failed row is discarded, so the row the user sees keeps
                    // naming the key they chose rather than a fallback they never asked for.
                    _bound[^1] = refused;
                }
            }
        }

        return _bound;
    }

    /// <summary>
    /// Decides whether <paramref name="hotkey"/> can be registered under <paramref name="id"/>,
    /// without registering it — what the settings page asks as a key is captured,
    /// so a refused key can be named before anyone is surprised by it.
    ///
    /// Names what it knows: a collision with another bound action is checked
    /// first, then anything too common to register on its own.
    /// What only bites at registration time — a combination Windows or another
    /// program already owns — still arrives as the bind result a moment later.
    /// </summary>
    public ShortcutCheck Check(string id, Hotkey hotkey)
    {
        if (hotkey.IsEmpty)
        {
            // An empty key means switching the shortcut off, which is always allowed.
            return new ShortcutCheck(true, null);
        }

        // The same id is excluded, so re-capturing the key an action already holds is not reported
        // as a clash with itself.
        var taken = _bound.FirstOrDefault(b => b.Hotkey == hotkey && !string.Equals(b.Id, id, StringComparison.Ordinal));
        if (taken is not null)
        {
            return new ShortcutCheck(false, $"{taken.Name} already uses {hotkey}.");
        }

        // A bare letter or digit cannot be registered globally: it would take
        // that key away from every program.
        if (hotkey.Key is >= HotkeyKey.A and <= HotkeyKey.Z or >= HotkeyKey.D0 and <= HotkeyKey.D9
            && hotkey.Modifiers == HotkeyModifiers.None)
        {
            return new ShortcutCheck(false,
                $"{hotkey} would take that key away from every other program. " +
                "Add Ctrl, Alt or Shift.");
        }

        return new ShortcutCheck(true, null);
    }

    /// <summary>
    /// Holds Esc as a global shortcut for the length of a take, so a delayed
    /// capture can be stood down from outside the app, while the window that
    /// draws the counter is hidden.
    ///
    /// It is taken only until the returned handle is disposed, so Esc stays an
    /// ordinary key at every other time. Null where there is no registrar, or
    /// where Esc could not be taken — in both cases the caller wires its local
    /// handler instead.
    /// </summary>
    public IDisposable? WatchEscapeBriefly(Action onEscape)
    {
        ArgumentNullException.ThrowIfNull(onEscape);

        if (_hotkeys is null)
        {
            return null;
        }

        // A fresh id per call keeps two overlapping countdowns from unregistering each other's
        // Esc.
        var id = "countdown-escape-" + Guid.NewGuid().ToString("N");
        var escape = new Hotkey(HotkeyModifiers.None, HotkeyKey.Escape);

        // Only an Active registration counts; anything else is undone at once so a half-taken Esc
        // is never left behind.
        if (!_hotkeys.Register(id, escape, onEscape).IsActive)
        {
            _hotkeys.Unregister(id);
            return null;
        }

        return new Unregister(_hotkeys, id);
    }

    /// <summary>Unhooks every registration and forgets them.</summary>
    public void UnbindAll()
    {
        if (_hotkeys is not null)
        {
            foreach (var shortcut in _bound)
            {
                _hotkeys.Unregister(shortcut.Id);
            }
        }

        _bound.Clear();
    }

    private static Action OnUiThread(Action run)
        => () =>
        {
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                run();
            }
            else
            {
                // Post queues the action rather than blocking the registrar's thread while the UI
                // is busy.
                Avalonia.Threading.Dispatcher.UIThread.Post(run);
            }
        };

    private void Bind(string id, string name, Hotkey hotkey, Action run)
    {
        // Callbacks are wrapped here, so whichever thread the registrar fires on, the action
        // itself runs on the Avalonia UI thread.
        var registration = _hotkeys!.Register(id, hotkey, OnUiThread(run));

        // An unregistered shortcut says nothing else: the key is read, the feature never runs,
        // and the settings page that would explain why is the screen the user is not on.
        CrashLog.Write(registration.Status == HotkeyStatus.Active
            ? $"Shortcut registered: {name} ({hotkey}) -> {id}"
            : $"Shortcut NOT registered: {name} ({hotkey}) -> {id}. {registration.Status}: " +
              $"{(string.IsNullOrWhiteSpace(registration.Detail) ? "no detail given" : registration.Detail)} " +
              "The key will silently do nothing until this is resolved.");

        _bound.Add(new BoundShortcut
        {
            Id = id,
            Name = name,
            Hotkey = hotkey,
            Status = registration.Status,
            Detail = registration.Detail
        });
    }

    /// <summary>
    /// An explicit override wins. Otherwise the fallback stands.
    /// </summary>
    private static Hotkey? Resolve(string id, Hotkey? fallback, IReadOnlyDictionary<string, Hotkey>? overrides)
        => overrides is not null && overrides.TryGetValue(id, out var remapped)
            ? remapped
            : fallback;

    /// <summary>
    /// Takes back a registration made by <see cref="ShortcutBinder.WatchEscapeBriefly"/>.
    /// Once only, and safe from either thread that might call it.
    /// </summary>
    private sealed class Unregister : IDisposable
    {
        private readonly IHotkeyService _hotkeys;
        private readonly string _id;
        private int _done;

        public Unregister(IHotkeyService hotkeys, string id)
        {
            _hotkeys = hotkeys;
            _id = id;
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose through, so a second or concurrent call never
            // unregisters twice.
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                _hotkeys.Unregister(_id);
            }
        }
    }

    /// <summary>A registered action, held separately from presets so it can be re-bound.</summary>
    private sealed record ShortcutAction(
        string Id, string Name, Hotkey DefaultHotkey, Action Run, IReadOnlyList<Hotkey> Alternates);
}
