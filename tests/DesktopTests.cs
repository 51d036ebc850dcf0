/*
 * Runs the real tray remote on the desktop thread and checks it from outside. Each test writes
 * settings to Program.SettingsFile, builds a CapsApp, and waits with Run.Until for its windows to
 * appear in Application.OpenForms. It then clicks controls, sends keys and pointer moves with
 * xdotool, or writes media session and pad files. Results are read back from control texts, the
 * saved settings file, or the session file through Run.Read. The constructor and Dispose clear
 * sessions, the pad file and the settings file so no state crosses tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tray remote as it runs: CapsApp with its hooks, timers and windows, on the X display through
// the desktop stand-in, driven by xdotool the way a person would.
public class DesktopTests : IDisposable
{
    /// <summary>
    /// Tests write the pad state here as three numbers, the first a button mask.
    /// </summary>
    private static readonly string PadFile = Path.Combine(Run.LocalData, "xinput-pad0");
    /// <summary>
    /// Kept so Dispose can release the remote even when a test fails midway.
    /// </summary>
    private CapsApp app;

    public DesktopTests()
    {
        Run.ClearSessions();
        File.Delete(PadFile);
        File.Delete(Program.SettingsFile);
    }

    public void Dispose()
    {
        // Forms belong to the desktop thread, so they are disposed there. ToList copies OpenForms
        // first because disposing a form changes that collection.
        Run.OnDesktop(() =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            if (app != null) app.Dispose();
        });
        File.Delete(PadFile);
    }

    private CapsApp Start(AppSettings settings)
    {
        // Saved before CapsApp is built, since the remote is handed no settings object.
        settings.Save(Program.SettingsFile);
        app = new CapsApp();
        return app;
    }

    private static T Open<T>() where T : Form
    {
        // Single fails the test if two windows of the type are open at once.
        Assert.True(Run.Until(() => Application.OpenForms.OfType<T>().Any()));
        return Application.OpenForms.OfType<T>().Single();
    }

    /// <summary>
    /// Goes depth first, each control before its own children, so nested controls are reached too.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in AllControls(child)) yield return inner;
        }
    }

    // Without a window manager the window under the pointer is the one in front.
    private static void PointAt(Form form)
    {
        // Converts the client centre to screen coordinates for xdotool. The wait makes later key
        // presses land while this form is in front.
        Point centre = form.PointToScreen(new Point(form.ClientSize.Width / 2, form.ClientSize.Height / 2));
        Run.Tool("xdotool", "mousemove " + centre.X + " " + centre.Y);
        Assert.True(Run.Until(() => Native.GetForegroundWindow() == form.Handle));
    }

    // A window of this process stands in for the game; the settings name this process as the target.
    private static Form Game()
    {
        // Manual placement keeps the given bounds, clear of the point 900,400 that later stands
        // for the bare desktop.
        var game = new Form { Text = "game", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(20, 20, 300, 200) };
        game.Show();
        PointAt(game);
        return game;
    }

    private static AppSettings ForThisProcess()
    {
        // The process name carries no .exe, so the game form counts as a target program. The using
        // block disposes the Process.
        using (Process own = Process.GetCurrentProcess()) return new AppSettings { Programs = new[] { own.ProcessName } };
    }

    private static bool Says(string session, string line)
    {
        // Matching whole lines keeps Position=65 from matching a longer value such as
        // Position=650.
        return Run.Read(session).Split('\n').Contains(line);
    }

    [Fact]
    public void StatusPanelShowsTheBindingsAndFollowsTheToggle()
    {
        Run.OnDesktop(() =>
        {
            // With both shoulders and a seek of 10, the panel should show LB+RB and a backward
            // button labelled with 10 seconds.
            Start(new AppSettings { GamepadToggle = GamepadChords.LeftShoulder | GamepadChords.RightShoulder, SeekSeconds = 10 }).ShowStatusWindow();
            StatusWindow panel = Open<StatusWindow>();

            Assert.Equal("Caps Lock", Run.Find(panel, "Key0").Text);
            Assert.Equal("LB+RB", Run.Find(panel, "Chord0").Text);
            Assert.Contains(AllControls(panel), control => control.Text == "后退 10 秒");
            ((Button)Run.Find(panel, "ToggleHotkeys")).PerformClick();

            // After the click the hotkeys are paused and the button offers to enable them again.
            Assert.True(Run.Until(() => Run.Find(panel, "HotkeyState").Text.Contains("暂停")));
            Assert.Equal("启用快捷键", Run.Find(panel, "ToggleHotkeys").Text);
        });
    }

    [Fact]
    public void SettingsRecordAKeyThroughTheHookAndSave()
    {
        Run.OnDesktop(() =>
        {
            Start(new AppSettings()).ShowSettingsWindow();
            SettingsWindow settings = Open<SettingsWindow>();
            ((Button)Run.Find(settings, "Key0")).PerformClick();
            PointAt(settings);

            // While Key0 is recording, the press reaches the settings window through the remote's
            // keyboard hook.
            Run.Tool("xdotool", "key F8");

            Assert.True(Run.Until(() => Run.Find(settings, "Key0").Text == "F8"));
            ((Button)Run.Find(settings, "SeekSeconds")).PerformClick();
            ((Button)Run.Find(settings, "SaveSettings")).PerformClick();
            Assert.True(settings.IsDisposed);
            string warning;
            AppSettings saved = AppSettings.Load(Program.SettingsFile, out warning);
            // 0x77 is the virtual-key code of F8, and one click on SeekSeconds moved the default 5
            // to 10.
            Assert.Equal(0x77, saved.ToggleKey);
            Assert.Equal(10, saved.SeekSeconds);
        });
    }

    [Fact]
    public void ChangelogOpensFromTheSettings()
    {
        Run.OnDesktop(() =>
        {
            Start(new AppSettings()).ShowSettingsWindow();
            ((Button)Run.Find(Open<SettingsWindow>(), "ShowChangelog")).PerformClick();

            ChangelogWindow changelog = Open<ChangelogWindow>();

            Assert.StartsWith("v1.2.11", Run.Find(changelog, "ReleaseHistory").Text);
        });
    }

    [Fact]
    public void DiagnosticsShowTheRecognitionReport()
    {
        Run.OnDesktop(() =>
        {
            // A paused session whose artist matches the default keyword, so the report should show
            // it as recognised.
            Run.Session("client", "App=bilibili;Title=深渊攻略;Artist=影月月;State=Paused;Duration=300");
            Start(new AppSettings()).ShowDiagnosticsWindow();
            DiagnosticsWindow diagnostics = Open<DiagnosticsWindow>();
            TextBox report = AllControls(diagnostics).OfType<TextBox>().Single();

            Assert.True(Run.Until(() => report.Text.Contains("结果：已识别《深渊攻略》")));
        });
    }

    [Fact]
    public void ProgramPickerAddsARunningProgramNotYetChosen()
    {
        Run.OnDesktop(() =>
        {
            var running = new List<RunningProgram>
            {
                new RunningProgram { Name = "YuanShen", Title = "原神" },
                new RunningProgram { Name = "notepad", Title = "记事本" }
            };
            // The picker is given the names already chosen and a function listing running
            // programs. Both programs are listed, but the chosen one cannot be added.
            using (var picker = new ProgramPicker(new[] { "YuanShen" }, () => running))
            {
                picker.Show();
                Assert.True(Run.Until(() => picker.Count == 2));
                Button add = (Button)Run.Find(picker, "AddProgram");

                picker.Pick("YuanShen");
                Assert.False(add.Enabled);
                picker.Pick("notepad");
                add.PerformClick();

                Assert.Equal(DialogResult.OK, picker.DialogResult);
                Assert.Equal("notepad", picker.Chosen);
            }
        });
    }

    [Fact]
    public void HotKeysControlTheVideoOnlyWhileTheGameIsInFront()
    {
        Run.OnDesktop(() =>
        {
            // The session starts paused at 60 s. Right, the default forward key, should seek 5 s
            // to 65, and Caps Lock should start playback.
            string session = Run.Session("chrome", "App=chrome.exe;Title=深渊攻略;State=Paused;Position=60;Duration=300;Seekable=true");
            Start(ForThisProcess());
            Form game = Game();

            Run.Tool("xdotool", "key Right");
            Assert.True(Run.Until(() => Says(session, "Position=65")));
            Run.Tool("xdotool", "key Caps_Lock");
            Assert.True(Run.Until(() => Says(session, "State=Playing")));

            // Over the bare desktop no target program is in front, and the key passes through.
            Run.Tool("xdotool", "mousemove 900 400");
            Run.Tool("xdotool", "key Caps_Lock");
            // With a 2000 ms limit, Until waits the full time and returns false if the session
            // never pauses.
            Assert.False(Run.Until(() => Says(session, "State=Paused"), 2000));
            game.Dispose();
        });
    }

    [Fact]
    public void GamepadChordTogglesTheVideo()
    {
        Run.OnDesktop(() =>
        {
            string session = Run.Session("client", "App=bilibili;Title=深渊攻略;State=Playing;Duration=300");
            // Starts with no buttons held, and Current reads 0 once the reader has found the pad.
            File.WriteAllText(PadFile, "0 0 0");
            AppSettings settings = ForThisProcess();
            settings.GamepadToggle = GamepadChords.LeftShoulder | GamepadChords.RightShoulder;
            // Reads the private gamepad field by reflection, so renaming that field breaks this
            // test.
            var reader = (GamepadReader)typeof(CapsApp).GetField("gamepad", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Start(settings));
            Game();
            // The reader looks for a pad that isn't connected yet about once a second.
            Assert.True(Run.Until(() => reader.Current == 0));

            File.WriteAllText(PadFile, "0x0300 0 0");
            // Holds the chord for about 300 ms and then releases it, after which the playing
            // session should be paused.
            Run.Until(() => false, 300);
            File.WriteAllText(PadFile, "0 0 0");

            Assert.True(Run.Until(() => Says(session, "State=Paused")));
        });
    }

    [Fact]
    public void TrayMenuPausesStopsTheLogonStartAndExits()
    {
        Run.OnDesktop(() =>
        {
            string task = Path.Combine(Path.GetTempPath(), "startup.xml");
            File.WriteAllText(task, "<Task/>");
            // Registers a logon task for the menu to remove, and the stored copy under LocalData
            // shows the task exists.
            Run.Tool("schtasks.exe", "/Create /F /TN GenshinBiliCaps /XML \"" + task + "\"");
            string stored = Path.Combine(Run.LocalData, "schtasks", "GenshinBiliCaps.xml");
            Assert.True(File.Exists(stored));
            CapsApp remote = Start(new AppSettings());
            bool exited = false;
            // Set when the remote ends its thread, which the exit item should cause.
            remote.ThreadExit += delegate { exited = true; };
            var tray = (NotifyIcon)typeof(CapsApp).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(remote);
            Func<string, ToolStripItem> item = text => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

            // This item pauses the hotkeys, and the tray tooltip then ends with the paused
            // wording.
            item("启用快捷键").PerformClick();
            Assert.EndsWith("已暂停", tray.Text);
            item("关闭登录自启动").PerformClick();
            Assert.True(Run.Until(() => !File.Exists(stored)));
            item("退出遥控器").PerformClick();
            Assert.True(exited);
        });
    }
}
