/*
 * Converts XInput readings into bit-mask chords, labels and vets them, and turns them into
 * commands. Problem and Validate check the settings' three chords against each other.
 * GamepadRouter fires on the poll where a chord becomes fully held, and GamepadRecorder gathers a
 * chord until every button is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class GamepadChords {
    internal const int LeftShoulder = 0x0100;
    internal const int RightShoulder = 0x0200;
    /// <summary>
    /// Trigger bits sit above the 16-bit button word, so they never overlap a button bit.
    /// </summary>
    internal const int LeftTrigger = 0x10000;
    internal const int RightTrigger = 0x20000;

    private static readonly int[] Buttons = { LeftShoulder, RightShoulder, LeftTrigger, RightTrigger,
        0x0020, 0x0010, 0x0040, 0x0080, 0x0001, 0x0002, 0x0004, 0x0008, 0x1000, 0x2000, 0x4000, 0x8000 };
    private static readonly string[] Names = { "LB", "RB", "LT", "RT", "View", "Menu", "LS", "RS",
        "十字↑", "十字↓", "十字←", "十字→", "A", "B", "X", "Y" };
    private static readonly int Known = Buttons.Aggregate(0, (all, button) => all | button);

    internal static int FromXInput(ushort buttons, byte leftTrigger, byte rightTrigger) {
        // Unlisted button bits are dropped, and a trigger counts as pressed only above 30: a
        // reading of 31 sets its bit and 30 does not.
        return (buttons & Known) | (leftTrigger > 30 ? LeftTrigger : 0) | (rightTrigger > 30 ? RightTrigger : 0);
    }

    internal static int Count(int chord) { return Buttons.Count(button => (chord & button) != 0); }

    internal static string Label(int chord) {
        if (chord == 0) return "未设置";
        return string.Join("+", Buttons.Select((button, i) => (chord & button) != 0 ? Names[i] : null).Where(name => name != null));
    }

    internal static int[] For(AppSettings settings) {
        return new[] { settings.GamepadToggle, settings.GamepadBackward, settings.GamepadForward };
    }

    internal static string Problem(int chord, int[] others) {
        if (chord == 0) return null;
        if ((chord & ~Known) != 0) return "无法识别这个手柄按键。";
        if (Count(chord) > 3) return "手柄组合最多 3 个键。";
        // Two chords conflict when either holds all of the other's buttons, e.g. LB (0x0100)
        // against LB+A (0x1100).
        if (others.Any(other => other != 0 && ((chord & other) == chord || (chord & other) == other))) {
            return "手柄组合不能与其他功能相同，也不能包含另一组的全部按键。";
        }
        return null;
    }

    internal static void Validate(AppSettings settings) {
        int[] keys = For(settings);
        for (int i = 0; i < keys.Length; i++) {
            string problem = Problem(keys[i], keys.Where((_, j) => j != i).ToArray());
            if (problem != null) throw new ArgumentException(problem);
        }
    }
}

internal sealed class GamepadRouter {
    /// <summary>
    /// There is one slot per controller, so controller must be 0 to 3.
    /// </summary>
    private readonly int[] previous = new int[4];

    internal List<VideoCommand> Update(int controller, int buttons, int[] chords) {
        var commands = new List<VideoCommand>();
        int before = previous[controller];
        previous[controller] = buttons;
        // Position i is cast straight to VideoCommand, and a chord that stays held across polls
        // fires only once.
        for (int i = 0; i < chords.Length; i++)
            if (chords[i] != 0 && (buttons & chords[i]) == chords[i] && (before & chords[i]) != chords[i]) commands.Add((VideoCommand)i);
        return commands;
    }
}

internal sealed class GamepadRecorder {
    private int held;
    internal int Held { get { return held; } }

    internal int Feed(int buttons) {
        // Bits are OR-ed while anything is held, e.g. feeding 0x0100, then 0x1100, then 0 returns
        // 0x1100 and clears the state.
        if (buttons > 0) { held |= buttons; return 0; }
        int result = held;
        held = 0;
        return result;
    }
}
