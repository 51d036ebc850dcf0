using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// What the status panel shows, as the app has it at the moment of reading.
/// </summary>
internal sealed class StatusInfo
{
    internal readonly bool Enabled;
    internal readonly bool Administrator;
    internal readonly string LastAction;
    internal readonly AppSettings Settings;

    internal StatusInfo(bool enabled, bool administrator, string lastAction, AppSettings settings)
    {
        Enabled = enabled;
        Administrator = administrator;
        LastAction = lastAction;
        Settings = settings;
    }
}

// The tray's status panel: whether the hot keys are on, the three bindings and where they
// work, and the last thing the remote did. It reads the app again while it is open.
internal sealed class StatusWindow : ScaledForm
{
    private readonly Func<StatusInfo> read;
    private readonly Action toggle;
    private readonly Card stateCard = new Card();
    private readonly SmoothLabel state = new SmoothLabel { Name = "HotkeyState", TextAlign = ContentAlignment.MiddleLeft };
    private readonly SmoothLabel rights = new SmoothLabel { Name = "Rights", TextAlign = ContentAlignment.MiddleLeft };
    private readonly SmoothLabel scope = new SmoothLabel { Name = "Scope", ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleRight };
    private readonly SmoothLabel last = new SmoothLabel { Name = "LastAction" };
    private readonly SmoothLabel[] actions = new SmoothLabel[3];
    private readonly Pill[] keys = new Pill[3];
    private readonly SmoothLabel[] chords = new SmoothLabel[3];
    private readonly SoftButton toggleButton = new SoftButton { Name = "ToggleHotkeys" };
    // Twice a second is quick enough to follow a hot key press or a saved setting.
    private readonly Timer follow = new Timer { Interval = 500 };

    internal StatusWindow(Func<StatusInfo> read, Action toggle, Icon icon, Action openSettings) : base(new Size(560, 584), false)
    {
        this.read = read;
        this.toggle = toggle;
        Text = "猫娘视频遥控器 · 状态面板";
        Icon = icon;

        Add(this, new SmoothLabel { Text = "猫娘视频遥控器", TextAlign = ContentAlignment.MiddleLeft },
            28, 20, 380, 36, 22, FontStyle.Bold);
        Add(this, new Pill { Name = "Version", Text = "v" + Program.VersionText }, 448, 27, 92, 24, 12, FontStyle.Bold);

        Add(this, stateCard, 20, 72, 520, 92);
        Add(stateCard, state, 20, 16, 330, 28, 16, FontStyle.Bold);
        Add(stateCard, rights, 20, 50, 330, 24, 13);
        toggleButton.Click += (sender, e) => { toggle(); RefreshStatus(); };
        Add(stateCard, toggleButton, 368, 26, 132, 40);

        // The last action comes first; the app's opening message points to the keys below it.
        var recent = Add(this, new Card(), 20, 180, 520, 104);
        Add(recent, new SmoothLabel { Text = "最近操作", ForeColor = Theme.Muted }, 20, 14, 200, 20, 12, FontStyle.Bold);
        Add(recent, last, 20, 40, 480, 52, 13);

        var bindings = Add(this, new Card(), 20, 300, 520, 208);
        Add(bindings, new SmoothLabel { Text = "快捷键", TextAlign = ContentAlignment.MiddleLeft }, 20, 14, 120, 24, 15, FontStyle.Bold);
        Add(bindings, scope, 140, 14, 360, 24, 13);
        Add(bindings, new SmoothLabel { Text = "功能", ForeColor = Theme.Muted }, 20, 48, 140, 18, 12);
        Add(bindings, new SmoothLabel { Text = "键盘 / 鼠标", ForeColor = Theme.Muted }, 170, 48, 150, 18, 12);
        Add(bindings, new SmoothLabel { Text = "手柄", ForeColor = Theme.Muted }, 340, 48, 160, 18, 12);
        for (int i = 0; i < 3; i++)
        {
            int y = 72 + i * 42;
            actions[i] = Add(bindings, new SmoothLabel { TextAlign = ContentAlignment.MiddleLeft }, 20, y, 140, 32, 14, FontStyle.Bold);
            keys[i] = Add(bindings, new Pill { Name = "Key" + i }, 170, y, 150, 32, 13, FontStyle.Bold);
            chords[i] = Add(bindings, new SmoothLabel { Name = "Chord" + i, TextAlign = ContentAlignment.MiddleLeft }, 340, y, 160, 32, 13);
        }

        var settings = new SoftButton { Name = "OpenSettings", Text = "设置与更新…" };
        settings.Click += (sender, e) => openSettings();
        Add(this, settings, 284, 524, 132, 40);
        var close = new SoftButton { Name = "CloseStatus", Text = "关闭" };
        close.Click += (sender, e) => Close();
        Add(this, close, 428, 524, 112, 40);
        CancelButton = close;

        RefreshStatus();
        follow.Tick += (sender, e) => RefreshStatus();
        follow.Start();
    }

    internal void Present()
    {
        RefreshStatus();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Show alone may not bring back a window hidden natively, so it is shown again through the
        // window handle before activating.
        Native.ShowWindow(Handle, Native.SW_SHOW);
        Activate();
    }

    private void RefreshStatus()
    {
        StatusInfo info = read();
        AppSettings settings = info.Settings;
        // Paused hot keys and missing rights both mean a key press in the game may do nothing, so
        // either one tints the state card.
        Color fill = info.Enabled && info.Administrator ? Theme.Card : Theme.WarningSoft;
        if (stateCard.Fill != fill)
        {
            stateCard.Fill = fill;
            stateCard.Invalidate(true);
        }
        Put(state, info.Enabled ? "快捷键已启用" : "快捷键已暂停", info.Enabled ? Theme.Ink : Theme.Warning, info.Enabled ? Theme.Accent : Theme.Warning);
        Put(rights, info.Administrator ? "管理员权限运行" : "缺少管理员权限，游戏内可能收不到按键",
            info.Administrator ? Theme.Muted : Theme.Danger, Color.Empty);
        if (toggleButton.Text != (info.Enabled ? "暂停快捷键" : "启用快捷键"))
        {
            toggleButton.Text = info.Enabled ? "暂停快捷键" : "启用快捷键";
            toggleButton.Primary = !info.Enabled;
            toggleButton.Invalidate();
        }

        Put(scope, "仅在" + TargetPrograms.Scope(settings.Programs) + "生效", Theme.Muted, Color.Empty);
        string[] names = { "暂停 / 继续", "后退 " + settings.SeekSeconds + " 秒", "前进 " + settings.SeekSeconds + " 秒" };
        int[] bound = Hotkeys.KeysFor(settings);
        int[] pads = GamepadChords.For(settings);
        for (int i = 0; i < 3; i++)
        {
            Put(actions[i], names[i], Theme.Ink, Color.Empty);
            keys[i].Text = Hotkeys.Label(bound[i]);
            // An unset chord reads "未设置" and is drawn faint, like the settings' placeholder.
            Put(chords[i], GamepadChords.Label(pads[i]), pads[i] == 0 ? Theme.Faint : Theme.Ink, Color.Empty);
        }
        Put(last, info.LastAction ?? "", Theme.Ink, Color.Empty);
    }

    // Repaints a label only when something it shows has changed, so the timer does not flicker it.
    private static void Put(SmoothLabel label, string text, Color ink, Color dot)
    {
        if (label.Text == text && label.ForeColor == ink && label.Dot == dot) return;
        label.Text = text;
        label.ForeColor = ink;
        label.Dot = dot;
        label.Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            follow.Dispose();
        }
        base.Dispose(disposing);
    }
}
