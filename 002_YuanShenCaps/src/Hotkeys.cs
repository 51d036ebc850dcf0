/*
 * Works with integer key codes treated as System.Windows.Forms.Keys values, with 4, 5 and 6
 * standing for the mouse middle and side buttons. MouseKey turns mouse hook messages into those
 * codes, and Validate checks the three configured keys. Label names keys for display, and
 * CommandFor maps a key to its VideoCommand.
 */
using System;
using System.Windows.Forms;

internal static class Hotkeys {
    internal static bool IsSupported(int key) {
        switch (key) {
            case 4: case 5: case 6: case 8: case 9: case 13: case 19: case 20:
            return true;
        }
        // Any code outside the listed values and ranges is rejected, so Validate refuses it.
        return (key >= 32 && key <= 40) || key == 45 || key == 46 ||
            (key >= 48 && key <= 57) || (key >= 65 && key <= 90) ||
            (key >= 96 && key <= 135) || key == 144 || key == 145 ||
            (key >= 166 && key <= 179) || (key >= 186 && key <= 192) ||
            (key >= 219 && key <= 222);
    }

    internal static string Label(int key) {
        switch (key) {
            case 4: return "鼠标中键";
            case 5: return "鼠标侧键 4";
            case 6: return "鼠标侧键 5";
            case 8: return "Backspace";
            case 13: return "Enter";
            case 20: return "Caps Lock";
            case 32: return "空格";
            case 33: return "Page Up";
            case 34: return "Page Down";
            case 37: return "←";
            case 38: return "↑";
            case 39: return "→";
            case 40: return "↓";
            case 166: return "浏览器后退";
            case 167: return "浏览器前进";
            case 173: return "静音";
            case 174: return "音量减";
            case 175: return "音量加";
            case 176: return "下一曲";
            case 177: return "上一曲";
            case 178: return "停止播放";
            case 179: return "播放 / 暂停";
            case 186: return ";";
            case 187: return "=";
            case 188: return ",";
            case 189: return "-";
            case 190: return ".";
            case 191: return "/";
            case 192: return "`";
            case 219: return "[";
            case 220: return "\\";
            case 221: return "]";
            case 222: return "'";
        }
        // Digits become their character, e.g. 53 gives 5, and other codes fall back to the Keys
        // name, e.g. 65 gives A.
        return key >= 48 && key <= 57 ? ((char)key).ToString() : ((Keys)key).ToString();
    }

    internal static int[] KeysFor(AppSettings settings) {
        return new[] { settings.ToggleKey, settings.BackwardKey, settings.ForwardKey };
    }

    internal static void Validate(AppSettings settings) {
        int[] keys = KeysFor(settings);
        foreach (int key in keys) {
            if (!IsSupported(key)) throw new ArgumentException("请选择单个键盘键、鼠标中键或侧键 4 / 5。");
        }
        // The three keys must be pairwise different, since CommandFor stops at the first match.
        if (keys[0] == keys[1] || keys[0] == keys[2] || keys[1] == keys[2]) {
            throw new ArgumentException("三个功能需要使用不同的按键，请调整重复的按键。");
        }
    }

    internal static int MouseKey(int message, uint mouseData, out bool down, out bool up) {
        // down and up are set from the message alone, so an unrecognised side button still reports
        // a press or release while returning 0.
        down = message == 0x020B || message == 0x0207;
        up = message == 0x020C || message == 0x0208;
        if (message == 0x0207 || message == 0x0208) return 4;
        if (message == 0x020B || message == 0x020C) {
            // The high 16 bits of mouseData pick side button 1 or 2, which map to codes 5 and 6.
            uint button = mouseData >> 16;
            if (button == 1) return 5;
            if (button == 2) return 6;
        }
        return 0;
    }

    internal static VideoCommand? CommandFor(AppSettings settings, int key) {
        // Keys are checked in toggle, backward, forward order, and a key matching none yields
        // null.
        if (key == settings.ToggleKey) return VideoCommand.Toggle;
        if (key == settings.BackwardKey) return VideoCommand.Backward;
        if (key == settings.ForwardKey) return VideoCommand.Forward;
        return null;
    }
}
