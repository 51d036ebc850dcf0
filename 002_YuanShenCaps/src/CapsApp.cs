/*
 * Runs a tray-only remote that lets global keyboard, mouse and gamepad input control a video
 * playing through Windows media sessions while a chosen program is in front. Low-level hooks pass
 * each key or mouse event to HandleInput, which asks the HotkeyRouter whether to swallow it and
 * queues any triggered command. A 60 ms timer polls two named events, drains gamepad commands into
 * the same queue and sends at most one command at a time to the media session found by Media.Find.
 * The queue, the busy flag and the cached session manager are shared between the hooks and the
 * timer, which all run on the UI thread's message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Media.Control;
using YuanShenCaps;
using Timer = System.Windows.Forms.Timer;

internal sealed class CapsApp : ApplicationContext
{
    /// <summary>
    /// Auto-reset named event that Tick polls each tick; once signalled, the next tick ends the
    /// message loop.
    /// </summary>
    private readonly EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\GenshinBiliCaps.Stop");
    /// <summary>
    /// When this named event is signalled, the next tick opens the status window.
    /// </summary>
    private readonly EventWaitHandle showStatus = new EventWaitHandle(false, EventResetMode.AutoReset, AppActivation.EventName);
    private readonly NotifyIcon tray;
    private readonly Icon trayIcon;
    private readonly ToolStripMenuItem enabled = new ToolStripMenuItem("启用快捷键") { Checked = true, CheckOnClick = true };
    private readonly HotkeyRouter input = new HotkeyRouter();
    private readonly GamepadReader gamepad = new GamepadReader();
    /// <summary>
    /// Both hook delegates are kept in fields because native code holds pointers to them, and a
    /// delegate that was only a local could be collected while the hooks are still live.
    /// </summary>
    private readonly Native.HookProc callback;
    private readonly Native.HookProc mouseCallback;
    private readonly Timer timer;
    /// <summary>
    /// Holds at most 12 commands: both HandleInput and Tick refuse to enqueue once the count
    /// reaches 12.
    /// </summary>
    private readonly Queue<VideoCommand> pending = new Queue<VideoCommand>();
    private nint hook;
    private nint mouseHook;
    /// <summary>
    /// Counts timer ticks; at 500 ticks of 60 ms, about every 30 seconds, the hooks are installed
    /// again.
    /// </summary>
    private int hookAge;
    /// <summary>
    /// True while a command is in flight, so later ticks leave the queue alone; the update check
    /// also waits while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Cached between commands and set back to null after any failure, so the next command asks for
    /// a fresh manager.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager manager;
    private StatusWindow statusWindow;
    private SettingsWindow settingsWindow;
    private DiagnosticsWindow diagnosticsWindow;
    private AppSettings settings;
    private string lastAction = "还没有操作。回到游戏，试试下方的快捷键。";
    private readonly UpdateService updater;
    private readonly Timer updateTimer;
    /// <summary>
    /// Cache of the last foreground window, its process id and process name, so a process lookup
    /// happens only when one of the first two changes.
    /// </summary>
    private nint foregroundWindow;
    private uint foregroundProcess;
    private string foregroundName = "";

    public CapsApp()
    {
        string loadWarning;
        settings = AppSettings.Load(Program.SettingsFile, out loadWarning);
        gamepad.SetChords(settings);
        // A settings load warning takes priority over the notice about running without
        // administrator rights.
        if (loadWarning.Length > 0) lastAction = loadWarning;
        else if (!Program.Administrator) lastAction = "当前为普通权限，游戏内可能收不到按键。请从托盘退出后，用桌面快捷方式重新打开遥控器。";
        using (var iconStream = typeof(CapsApp).Assembly.GetManifestResourceStream("AppIcon.ico"))
        using (var icon = new Icon(iconStream, SystemInformation.SmallIconSize)) trayIcon = (Icon)icon.Clone();
        // Lets the TaskbarCreated broadcast through the message filter even when the process runs
        // elevated, so the tray icon can be added again after the taskbar is recreated.
        Native.ChangeWindowMessageFilter(Native.RegisterWindowMessage("TaskbarCreated"), Native.MessageFilterAdd);
        tray = new NotifyIcon { Icon = trayIcon, Text = "猫娘视频遥控器 v" + Program.VersionText + " · 已启用", Visible = true };
        enabled.CheckedChanged += delegate { tray.Text = "猫娘视频遥控器 v" + Program.VersionText + (enabled.Checked ? " · 已启用" : " · 已暂停"); };
        // Updates may only run while no target program is in front, no command is in flight, no
        // input is held down and the diagnostics window is closed.
        updater = new UpdateService(() => settings, () => !TargetForeground() && !busy && !input.HasHeldInput && (diagnosticsWindow == null || diagnosticsWindow.IsDisposed), message => tray.ShowBalloonTip(3500, "猫娘视频遥控器", message, ToolTipIcon.Info));
        var menu = new ContextMenuStrip { Font = new Font(Theme.FontName, 10f), Renderer = new MenuRenderer() };
        menu.Items.Add(new ToolStripMenuItem("猫娘视频遥控器 v" + Program.VersionText) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(enabled);
        menu.Items.Add("打开状态面板", null, delegate { ShowStatusWindow(); });
        menu.Items.Add("设置与更新…", null, delegate { ShowSettingsWindow(); });
        menu.Items.Add("视频识别诊断…", null, delegate { ShowDiagnosticsWindow(); });
        menu.Items.Add("关闭登录自启动", null, delegate
        {
            try {
                // The balloon appears once schtasks has started; the process is not waited on, so
                // a failed delete is not reported.
                var start = new ProcessStartInfo("schtasks.exe", "/Delete /F /TN " + Program.TaskName);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                using (Process.Start(start)) { }
                tray.ShowBalloonTip(2000, "猫娘视频遥控器", "已请求关闭 Windows 登录自启动。", ToolTipIcon.Info);
            } catch (System.ComponentModel.Win32Exception) {
                tray.ShowBalloonTip(3000, "猫娘视频遥控器", "无法调用 Windows 任务计划程序，请稍后重试。", ToolTipIcon.Warning);
            }
        });
        menu.Items.Add("退出遥控器", null, delegate { ExitThread(); });
        foreach (ToolStripItem item in menu.Items) if (!(item is ToolStripSeparator)) item.Padding = new Padding(4, 5, 4, 5);
        tray.ContextMenuStrip = menu;
        tray.MouseClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowStatusWindow(); };
        callback = OnKey;
        // Thread id 0 makes this a global low-level hook; a zero handle means installation failed.
        hook = Native.SetWindowsHookEx(Native.WhKeyboardLL, callback, Native.GetModuleHandle(null), 0);
        if (hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        mouseCallback = OnMouse;
        mouseHook = Native.SetWindowsHookEx(Native.WhMouseLL, mouseCallback, Native.GetModuleHandle(null), 0);
        if (mouseHook == IntPtr.Zero)
        {
            // The error code is read before unhooking so that call cannot overwrite it, and the
            // keyboard hook is removed so no half-installed pair is left.
            int error = Marshal.GetLastWin32Error();
            Native.UnhookWindowsHookEx(hook);
            throw new System.ComponentModel.Win32Exception(error);
        }
        timer = new Timer { Interval = 60 };
        timer.Tick += Tick;
        timer.Start();
        updateTimer = new Timer { Interval = 30000 };
        updateTimer.Tick += async delegate
        {
            if (settingsWindow == null || settingsWindow.IsDisposed) await updater.TickAsync();
        };
        updateTimer.Start();
        // Records the running state and the labels of all bound keys.
        Program.TryWriteFile(Program.StateFile, "Running\nBindings=" + string.Join(", ", System.Linq.Enumerable.Select(Hotkeys.KeysFor(settings), Hotkeys.Label)));
        tray.ShowBalloonTip(2500, "猫娘视频遥控器", "已在托盘待命。在" + TargetPrograms.Describe(settings.Programs) + "中按 " + Hotkeys.Label(settings.ToggleKey) + " 暂停 / 继续。可在设置中更换键盘键或鼠标侧键。", ToolTipIcon.Info);
    }

    internal void ShowStatusWindow()
    {
        // Created on demand and reused until disposed; the lambdas read the current fields each
        // time, so the panel sees later changes to settings and to the last action.
        if (statusWindow == null || statusWindow.IsDisposed) statusWindow = new StatusWindow(() => new StatusInfo(enabled.Checked, Program.Administrator, lastAction, settings), () => { enabled.Checked = !enabled.Checked; }, trayIcon, ShowSettingsWindow);
        statusWindow.Present();
    }

    internal void ShowSettingsWindow()
    {
        // The new settings are saved first, then compared with the old ones before they are
        // replaced, so the updater is told only when its address or automatic options changed.
        if (settingsWindow == null || settingsWindow.IsDisposed) settingsWindow = new SettingsWindow(settings, value =>
        {
            value.Save(Program.SettingsFile);
            var updaterChanged = settings.UpdateUrl != value.UpdateUrl || settings.AutoCheck != value.AutoCheck || settings.AutoInstall != value.AutoInstall;
            settings = value;
            gamepad.SetChords(value);
            // Commands queued under the old bindings or target programs are dropped.
            pending.Clear();
            if (updaterChanged) updater.SettingsChanged();
            lastAction = "设置已保存。" + (settings.Keywords.Length == 0 ? "视频内容不限。" : "视频关键词：" + settings.Keywords);
        }, updater, trayIcon, () => gamepad.Current);
        settingsWindow.Present();
    }

    internal void ShowDiagnosticsWindow()
    {
        if (diagnosticsWindow == null || diagnosticsWindow.IsDisposed) diagnosticsWindow = new DiagnosticsWindow(async delegate
        {
            // Each diagnostic run requests its own manager rather than using the cached one.
            var selection = await Media.Find(await Program.RequestManager(), settings.Keywords, false);
            return selection.Report;
        }, trayIcon);
        diagnosticsWindow.Present();
    }

    /// <summary>
    /// The first field of the hook data is the virtual-key code; returning 1 swallows the event,
    /// and a negative code must always go on to the next hook unchanged.
    /// </summary>
    private nint OnKey(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            int key = Marshal.ReadInt32(data);
            int value = (int)message;
            bool down = value == Native.WmKeyDown || value == Native.WmSysKeyDown;
            bool up = value == Native.WmKeyUp || value == Native.WmSysKeyUp;
            if (HandleInput(key, down, up)) return 1;
        }
        return Native.CallNextHookEx(hook, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            bool down, up;
            // Offset 8 is the mouseData field, read after the two-int cursor point;
            // Hotkeys.MouseKey returns 0 for events that map to no key, and those are passed on.
            int key = Hotkeys.MouseKey((int)message, (uint)Marshal.ReadInt32(data, 8), out down, out up);
            if (key != 0 && HandleInput(key, down, up)) return 1;
        }
        return Native.CallNextHookEx(mouseHook, code, message, data);
    }

    private bool HandleInput(int key, bool down, bool up)
    {
        Func<int, bool> capture = null;
        // Keys are captured for recording only while the settings window is recording and is
        // itself the foreground window.
        if (settingsWindow != null && !settingsWindow.IsDisposed && settingsWindow.IsRecording && Native.GetForegroundWindow() == settingsWindow.Handle) capture = settingsWindow.RecordKey;
        bool known = Hotkeys.CommandFor(settings, key).HasValue;
        VideoCommand? triggered;
        // A command may fire only on key down of a bound key while enabled; short-circuiting means
        // the foreground process is checked only once all of those hold.
        bool suppress = input.Handle(key, down, up, settings, down && known && enabled.Checked && TargetForeground(), ModifiersDown(), capture, out triggered);
        if (triggered.HasValue && pending.Count < 12) pending.Enqueue(triggered.Value);
        return suppress;
    }

    private static bool ModifiersDown()
    {
        // The high bit of GetAsyncKeyState is set while a key is held down.
        foreach (int key in new[] { Native.VK_SHIFT, Native.VK_CONTROL, Native.VK_MENU, Native.VK_LWIN, Native.VK_RWIN }) if ((Native.GetAsyncKeyState(key) & 0x8000) != 0) return true;
        return false;
    }

    private bool TargetForeground()
    {
        nint window = Native.GetForegroundWindow();
        uint processId;
        Native.GetWindowThreadProcessId(window, out processId);
        if (window != foregroundWindow || processId != foregroundProcess)
        {
            // If the process cannot be opened the method returns false and leaves the cache
            // untouched, so the lookup is tried again on the next call.
            try { using (Process process = Process.GetProcessById((int)processId)) foregroundName = process.ProcessName; }
            catch (Exception) { return false; }
            foregroundWindow = window;
            foregroundProcess = processId;
        }
        return TargetPrograms.Contains(settings.Programs, foregroundName);
    }

    private void RefreshHooks()
    {
        nint module = Native.GetModuleHandle(null);
        // Each new hook is installed before the old one is removed, so input is never unhooked in
        // between; if installing fails, the old hook stays in place.
        nint next = Native.SetWindowsHookEx(Native.WhKeyboardLL, callback, module, 0);
        if (next != IntPtr.Zero)
        {
            Native.UnhookWindowsHookEx(hook);
            hook = next;
        }
        nint nextMouse = Native.SetWindowsHookEx(Native.WhMouseLL, mouseCallback, module, 0);
        if (nextMouse != IntPtr.Zero)
        {
            Native.UnhookWindowsHookEx(mouseHook);
            mouseHook = nextMouse;
        }
    }

    private async void Tick(object sender, EventArgs args)
    {
        // The stop request is checked before anything else, so no further command is sent once
        // exit is requested.
        if (stop.WaitOne(0)) { ExitThread(); return; }
        if (showStatus.WaitOne(0)) ShowStatusWindow();
        if (++hookAge >= 500) { hookAge = 0; RefreshHooks(); }
        VideoCommand queuedGamepad;
        // Gamepad commands are always drained, but one is queued only when enabled, not recording,
        // the queue has room and a target program is in front.
        while (gamepad.TryDequeue(out queuedGamepad))
        {
            bool capturing = settingsWindow != null && !settingsWindow.IsDisposed && settingsWindow.IsRecording;
            if (enabled.Checked && !capturing && pending.Count < 12 && TargetForeground()) pending.Enqueue(queuedGamepad);
        }
        // Tick is async void and the timer keeps firing while a command is awaited, so busy is
        // what keeps two commands from overlapping.
        if (busy || pending.Count == 0) return;
        VideoCommand command = pending.Dequeue();
        busy = true;
        try
        {
            Task work = ControlVideo(command);
            // After 4 seconds a notice is shown, but the command is still awaited to the end and
            // its errors still land in the catch.
            Task finished = await Task.WhenAny(work, Task.Delay(4000));
            if (finished != work) tray.ShowBalloonTip(2000, "视频控制等待中", "浏览器响应较慢，请稍候。", ToolTipIcon.Info);
            await work;
        }
        catch (Exception problem)
        {
            lastAction = DateTime.Now.ToString("HH:mm:ss") + "  控制失败：" + problem.Message;
            Program.TryWriteFile(Program.StateFile, DateTime.Now + "\n" + problem.Message);
            manager = null;
            // Timeout and unsupported errors carry messages meant for the user, so they are shown
            // as they are; any other failure gets a general hint instead.
            string detail = problem is TimeoutException || problem is NotSupportedException ? problem.Message : "请先在浏览器手动播放一次 B站视频，然后重试。";
            tray.ShowBalloonTip(2000, "视频控制失败", detail, ToolTipIcon.Warning);
        }
        finally { busy = false; }
    }

    private async Task ControlVideo(VideoCommand command)
    {
        bool reused = manager != null;
        if (!reused) manager = await Program.RequestManager();
        MediaSelectionResult selection = await Media.Find(manager, settings.Keywords, true);
        // A cached manager that reports no sessions is replaced once and the search is repeated,
        // in case the cached manager no longer sees current sessions.
        if (selection.Session == null && reused && selection.Reason == MediaSelectionReason.NoSessions)
        {
            manager = await Program.RequestManager();
            selection = await Media.Find(manager, settings.Keywords, true);
        }
        GlobalSystemMediaTransportControlsSession session = selection.Session;
        if (session == null)
        {
            lastAction = selection.Message;
            tray.ShowBalloonTip(5000, "暂时无法确定目标视频", selection.Message + " 可从托盘打开视频识别诊断。", ToolTipIcon.Info);
            return;
        }
        const string slowBrowser = "浏览器长时间没有响应，请稍后重试。";
        int seek = settings.SeekSeconds;
        // Each request gets 5 seconds; with SeekSeconds of 10, Backward seeks by -10 and Forward
        // by 10.
        bool accepted = command == VideoCommand.Toggle
            ? await Media.Within(Media.TogglePlayback(session), 5000, slowBrowser)
            : await Media.Within(Media.Seek(session, command == VideoCommand.Backward ? -seek : seek), 5000, slowBrowser);
        string detail = "已切换暂停 / 继续播放。";
        if (command == VideoCommand.Backward) detail = "已后退 " + seek + " 秒。";
        else if (command == VideoCommand.Forward) detail = "已前进 " + seek + " 秒。";
        lastAction = DateTime.Now.ToString("HH:mm:ss") + "  " + (accepted ? detail : "浏览器未接受控制请求。");
        Program.TryWriteFile(Program.StateFile, DateTime.Now + "\nKey=" + command + "\nAccepted=" + accepted);
        // The outcome is written before throwing, and Tick's catch shows the message; a refused
        // seek in the Bilibili client gets its own message, since that client handles only pause
        // and resume.
        if (!accepted && command != VideoCommand.Toggle && Media.IsBilibiliClient(session)) throw new NotSupportedException("B站客户端只支持暂停 / 继续，不支持通过 Windows 调整进度。需要前进 / 后退时，请在 Chrome / Edge 中播放。");
        if (!accepted) throw new InvalidOperationException("浏览器未接受控制请求。");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both timers are stopped before the hooks are removed; the tray is hidden before it
            // is disposed so its icon leaves the notification area.
            updateTimer.Stop();
            updateTimer.Dispose();
            if (settingsWindow != null) settingsWindow.Dispose();
            if (diagnosticsWindow != null) diagnosticsWindow.Dispose();
            updater.Dispose();
            gamepad.Dispose();
            timer.Stop();
            timer.Dispose();
            Native.UnhookWindowsHookEx(hook);
            Native.UnhookWindowsHookEx(mouseHook);
            if (statusWindow != null) statusWindow.Dispose();
            tray.Visible = false;
            tray.Dispose();
            trayIcon.Dispose();
            stop.Dispose();
            showStatus.Dispose();
        }
        base.Dispose(disposing);
    }
}
