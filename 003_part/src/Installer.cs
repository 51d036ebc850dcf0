/*
 * Installs or updates a per-user copy of an executable embedded as a manifest resource, and a
 * named mutex lets only one installer run at a time. InstallerEngine gets the resource stream and
 * two callbacks: Stop, which signals a named event and waits for matching processes, and a
 * launcher that starts the installed file hidden. Any failure sets exit code 1 and shows its
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Installer {
    [STAThread]
    static void Main(string[] args) {
        using (Mutex mutex = new Mutex(true, @"Local\GenshinBiliCaps.Installer", out bool owned)) {
            // A second concurrent installer returns at once, leaving the exit code at 0.
            if (!owned) return;
            try {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GenshinBiliCaps");
                string executable = Path.Combine(directory, "GenshinBiliCaps.exe");
                using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("GenshinBiliCaps.exe"))
                    InstallerEngine.Install(directory, payload, () => Stop(executable), arguments => {
                        Process process = Process.Start(new ProcessStartInfo(executable, arguments) { WorkingDirectory = directory, WindowStyle = ProcessWindowStyle.Hidden });
                        if (process == null) throw new IOException("无法启动遥控器。");
                        process.Dispose();
                    }, Array.IndexOf(args, "--update") >= 0, Array.IndexOf(args, "--show-status") >= 0);
            } catch (Exception error) {
                Environment.ExitCode = 1;
                MessageBox.Show(error.Message, "猫娘视频遥控器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
    static void Stop(string executable) {
        try { using (EventWaitHandle stop = EventWaitHandle.OpenExisting(@"Local\GenshinBiliCaps.Stop")) stop.Set(); }
        catch (WaitHandleCannotBeOpenedException) { }
        foreach (Process process in Process.GetProcessesByName("GenshinBiliCaps")) using (process) {
            if (process.HasExited) continue;
            // Only copies running from the installed path are waited on, up to 10 seconds each,
            // and a timeout aborts before any file is replaced.
            if (string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase) && !process.WaitForExit(10000))
                throw new InvalidOperationException("请先从托盘退出遥控器，然后重试更新。");
        }
    }
}
