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

    private static int Finish(Process process)
    {
        using (process)
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    private static bool Running()
    {
        return Run.Until(() => Run.Read(Program.StateFile).StartsWith("Running"));
    }

    [Fact]
    public void TrayStartOpensTheStatusPanel()
    {
        using (Run.Mono("GenshinBiliCaps.exe", "--show-status"))
        {
            Assert.True(Running());
            Assert.True(Run.Until(() => Run.Tool("xdotool", "search --name 状态面板").Length > 0));
        }
    }

    [Fact]
    public void DiagnoseWritesTheRecognitionReport()
    {
        Run.Session("client", "App=bilibili;Title=深渊攻略;Artist=影月月;State=Playing;Duration=300");

        Assert.Equal(0, Finish(Run.Mono("GenshinBiliCaps.exe", "--diagnose")));

        Assert.Contains("结果：已识别《深渊攻略》", File.ReadAllText(Path.Combine(Program.DataDir, "recognition.txt")));
    }

    [Fact]
    public void TestSeekMovesTheVideoAndPutsItBack()
    {
        string session = Run.Session("chrome", "App=chrome.exe;Title=示例视频;Artist=示例UP主;State=Paused;Position=60;Duration=300;Seekable=true");

        Assert.Equal(0, Finish(Run.Mono("GenshinBiliCaps.exe", "--test-seek")));

        string report = File.ReadAllText(Path.Combine(Program.DataDir, "seek-test.txt"));
        Assert.Contains("ForwardAccepted=True\nAfterForward=65", report);
        Assert.Contains("BackwardAccepted=True\nAfterBackward=60", report);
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
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenshinBiliCaps.exe"), integration.Executable);

        Assert.Equal(0, Finish(Run.Mono("NekoLauncher.exe", "")));

        Assert.True(Running());
    }
}
