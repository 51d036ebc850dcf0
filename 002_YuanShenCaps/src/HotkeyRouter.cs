/*
 * Decides whether a key event is swallowed, returning true for consumed events and setting command
 * only for a newly pressed mapped key.
 */
using System;
using System.Collections.Generic;

internal sealed class HotkeyRouter {
    private readonly HashSet<int> held = new HashSet<int>();
    internal bool HasHeldInput { get { return held.Count > 0; } }

    internal bool Handle(int key, bool down, bool up, AppSettings settings, bool active, bool modifiers, Func<int, bool> capture, out VideoCommand? command) {
        command = null;
        // A key taken on press, whether captured or mapped, stays swallowed through auto-repeat
        // and its release.
        if (up && held.Remove(key)) return true;
        if (!down) return false;
        if (held.Contains(key)) return true;
        if (capture != null && capture(key)) {
            held.Add(key);
            return true;
        }
        if (!active || modifiers) return false;
        command = Hotkeys.CommandFor(settings, key);
        if (!command.HasValue) return false;
        held.Add(key);
        return true;
    }
}
