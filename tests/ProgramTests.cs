/*
 * Runs the three built programs (the remote GenshinBiliCaps, Setup and NekoLauncher) as separate
 * Mono processes and checks what each leaves behind: the state file, reports in the data folder,
 * the per-user uninstall registry entry and the windows on the display. Message boxes are answered
 * with xdotool through Answer. The two extern aliases let the tests use both the setup and the
 * launcher assemblies' DesktopIntegration, which share a type name. Each test starts with no
 * remote running, no media session files and an empty data folder.
 */
extern alias launcher;
extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The three programs as their users start them: each one runs under Mono as its own process.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Remotes are stopped before the data folder is deleted, so that no running copy writes into
    /// the new empty folder.
    /// </summary>
    public ProgramTests()
    {
        Run.StopRemotes();
        Run.ClearSessions();
        if (Directory.Exists(Program.DataDir)) Directory.Delete(Program.DataDir, true);
        Directory.CreateDirectory(Program.DataDir);
    }

    public void Dispose()
    {
        Run.StopRemotes();
    }

    /// <summary>
    /// A program that hangs fails the assert after 60 seconds instead of blocking the run. ExitCode
    /// is read before the process is disposed.
    /// </summary>
    private static int Finish(Process process)
    {
        using (process)
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    // Message boxes open in the middle of the screen, and the window under the pointer takes the keys.
    private static void Answer(string title, string keys)
    {
        Assert.True(Run.Until(() => Run.Shows(title)));
        Run.Tool("xdotool", "mousemove 640 400");
        // The 200 ms delay is between keys, so "Tab space" presses Tab, waits, then presses space.
        Run.Tool("xdotool", "key --delay 200 " + keys);
    }

    private static bool Running()
    {
        // Run.Read returns "" while the state file is missing or cannot be read, so the wait keeps
        // polling until a remote has written a state starting with "Running".
        return Run.Until(() => Run.Read(Program.StateFile).StartsWith("Running"));
    }

    [Fact]
    public void TrayStartOpensTheStatusPanel()
    {
        using (Run.Mono("GenshinBiliCaps.exe", "--show-status"))
        {
            Assert.True(Running());
            Assert.True(Run.Until(() => Run.Shows("猫娘视频遥控器 · 状态面板")));
        }
    }

    // A second start signals the running copy; when no copy answers, it has to say so itself.
    [Fact]
    public void SecondStartReportsWhetherTheRunningCopyWasSignalled()
    {
        // No event has this name, so there is no copy to signal.
        Assert.False(AppActivation.ShowExisting(@"Local\GenshinBiliCaps.NoSuchCopy"));
        // Creating the named auto-reset event plays the part of a running copy, and WaitOne(0)
        // below succeeds only if ShowExisting set it.
        using (var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\GenshinBiliCaps.TestShow"))
        {
            Assert.True(AppActivation.ShowExisting(@"Local\GenshinBiliCaps.TestShow"));
            Assert.True(show.WaitOne(0));
        }
    }

    [Fact]
    public void DiagnoseWritesTheRecognitionReport()
    {
        // Run.Session turns each ';' into a newline, so the session file holds one Name=Value pair
        // per line.
        Run.Session("client", "App=bilibili;Title=深渊攻略;Artist=影月月;State=Playing;Duration=300");

        Assert.Equal(0, Finish(Run.Mono("GenshinBiliCaps.exe", "--diagnose")));

        Assert.Contains("结果：已识别《深渊攻略》", File.ReadAllText(Path.Combine(Program.DataDir, "recognition.txt")));
    }

    [Fact]
    public void TestSeekMovesTheVideoAndPutsItBack()
    {
        string session = Run.Session("chrome", "App=chrome.exe;Title=示例视频;Artist=示例UP主;State=Paused;Position=60;Duration=300;Seekable=true");

        // On failure, the state file's contents become the assert message.
        Assert.True(0 == Finish(Run.Mono("GenshinBiliCaps.exe", "--test-seek")), Run.Read(Program.StateFile));

        string report = File.ReadAllText(Path.Combine(Program.DataDir, "seek-test.txt"));
        // Forward from 60 lands at 65, and backward returns to 60. The report's lines are
        // separated by '\n'.
        Assert.Contains("ForwardAccepted=True\nAfterForward=65", report);
        Assert.Contains("BackwardAccepted=True\nAfterBackward=60", report);
        // The session file is back at 60 too, so the test leaves the video where it was.
        Assert.Contains("Position=60", File.ReadAllText(session));
    }

    [Fact]
    public void SetupInstallsRegistersAndStartsTheRemote()
    {
        var integration = new setup::DesktopIntegration();

        Assert.Equal(0, Finish(Run.Mono("Setup.exe", "")));

        Assert.True(File.Exists(integration.Executable));
        Assert.True(File.Exists(integration.Launcher));
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(setup::DesktopIntegration.UninstallKey))
        {
            Assert.Equal("1.2.11", entry.GetValue("DisplayVersion"));
            // This is the command the uninstall test runs: the quoted launcher path followed by
            // --uninstall.
            Assert.Equal("\"" + integration.Launcher + "\" --uninstall", entry.GetValue("UninstallString"));
        }
        // A first install starts the remote with --install, which tries to register the logon task.
        Assert.True(Running());
        Assert.True(Run.Until(() => File.Exists(Path.Combine(Program.DataDir, "install.txt"))));
    }

    [Fact]
    public void LauncherOpensTheInstalledRemote()
    {
        var integration = new launcher::DesktopIntegration();
        // The remote is copied to the installed path directly, so the launcher has something to
        // open without running Setup.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenshinBiliCaps.exe"), integration.Executable);

        Assert.Equal(0, Finish(Run.Mono("NekoLauncher.exe", "")));

        Assert.True(Running());
    }

    [Fact]
    public void LauncherSaysWhenTheRemoteIsMissing()
    {
        // Without a remote at the installed path, the launcher shows a box titled with the
        // program's name and exits with 1 after Return is pressed.
        using (Process launcherProcess = Run.Mono("NekoLauncher.exe", ""))
        {
            Answer("猫娘视频遥控器", "Return");
            Assert.Equal(1, Finish(launcherProcess));
        }
    }

    [Fact]
    public void UninstallRemovesTheProgramAndKeepsTheSettings()
    {
        var integration = new launcher::DesktopIntegration();
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenshinBiliCaps.exe"), integration.Executable);
        // Register is given the launcher's bytes, so integration.Launcher becomes a real launcher
        // that can run --uninstall.
        using (Stream payload = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NekoLauncher.exe")))
            integration.Register(payload);
        new AppSettings { Keywords = "攻略" }.Save(Program.SettingsFile);

        // The launcher exits with 0 at once. The two boxes below come from its copy in the temp
        // folder.
        Assert.Equal(0, Finish(Run.Mono(integration.Launcher, "--uninstall")));
        // The copy in the temp folder asks first, with 否 as the default; Tab moves to 是.
        Answer("卸载猫娘视频遥控器", "Tab space");
        Answer("卸载完成", "Return");

        // The temp copy removes the launcher only after the last box is answered, so the test has
        // to wait for it.
        Assert.True(Run.Until(() => !File.Exists(integration.Launcher)));
        Assert.False(File.Exists(integration.Executable));
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(launcher::DesktopIntegration.UninstallKey))
            Assert.Null(entry);
        Assert.True(File.Exists(Program.SettingsFile));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "NekoUninstall-*.exe"));
    }
}
