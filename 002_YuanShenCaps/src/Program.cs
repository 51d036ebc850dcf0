/*
 * Runs either a one-shot command-line mode or the single tray instance of the media remote,
 * depending on the switches passed to Main. The --diagnose, --inspect, --test-cycle and
 * --test-seek modes query Windows media sessions through the Media helpers and write their results
 * to text files under DataDir, then exit. The --stop mode signals a named event held by a running
 * instance. Otherwise Main optionally registers a logon scheduled task, takes a named mutex so
 * that only one instance runs, and starts the CapsApp message loop. Static fields are initialized
 * in declaration order, and SystemSummary reads Administrator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Media.Control;

internal static class Program
{
    /// <summary>
    /// Passed unquoted to schtasks /TN, so it must stay free of spaces.
    /// </summary>
    internal const string TaskName = "GenshinBiliCaps";
    internal const string DisplayName = "猫娘视频遥控器";
    /// <summary>
    /// Per-user folder under local application data. Main creates it before anything else, so every
    /// file write below assumes it exists.
    /// </summary>
    internal static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GenshinBiliCaps");
    internal static readonly string StateFile = Path.Combine(DataDir, "status.txt");
    internal static readonly string VersionText = typeof(Program).Assembly.GetName().Version.ToString(3);
    internal static readonly string SettingsFile = Path.Combine(DataDir, "settings.json");
    /// <summary>
    /// Must stay declared above SystemSummary because DescribeSystem reads it. If it were declared
    /// later, DescribeSystem would still see the default false and always report normal privileges.
    /// </summary>
    internal static readonly bool Administrator = IsAdministrator();
    internal static readonly string SystemSummary = DescribeSystem();

    [STAThread]
    private static void Main(string[] args)
    {
        Directory.CreateDirectory(DataDir);
        // Writes either the recognition report or the error text to recognition.txt, sets exit
        // code 1 on failure, and never starts the UI.
        if (args.Contains("--diagnose"))
        {
            try
            {
                Diagnose().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(DataDir, "recognition.txt"),
                    "无法读取 Windows 媒体信息：" + ex.Message);
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.Contains("--stop"))
        {
            try
            {
                // The stop event belongs to a running instance. If none exists, OpenExisting
                // throws WaitHandleCannotBeOpenedException, which counts as nothing to stop and
                // leaves exit code 0. An access denial yields exit code 1.
                using (var stop = EventWaitHandle.OpenExisting("Local\\GenshinBiliCaps.Stop"))
                    stop.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        // When --test-seek is combined with the other switches, it takes precedence. --test-cycle
        // means inspection plus a play/pause toggle. Any failure writes the full exception text to
        // StateFile.
        if (args.Contains("--inspect") || args.Contains("--test-cycle") || args.Contains("--test-seek"))
        {
            try
            {
                if (args.Contains("--test-seek")) TestSeek().GetAwaiter().GetResult();
                else Inspect(args.Contains("--test-cycle")).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                File.WriteAllText(StateFile, "ERROR: " + ex);
                Environment.ExitCode = 1;
            }
            return;
        }

        // A failed registration is recorded in install.txt but does not stop startup, and
        // execution falls through to the normal tray launch.
        if (args.Contains("--install"))
        {
            try
            {
                RegisterStartup();
            }
            catch (Exception ex)
            {
                TryWriteFile(Path.Combine(DataDir, "install.txt"), "ERROR\n" + ex);
            }
        }
        Mutex mutex;
        bool primary;
        try
        {
            // primary is true only when this call created the mutex, and the initial ownership is
            // then held until the using block ends with the process. An access denial is treated
            // the same as finding another instance.
            mutex = new Mutex(true, "Local\\GenshinBiliCaps.App", out primary);
        }
        catch (UnauthorizedAccessException)
        {
            mutex = null;
            primary = false;
        }
        // A using statement accepts a null mutex and simply skips Dispose.
        using (mutex)
        {
            if (!primary)
            {
                // If the running instance cannot be signalled, the user sees a message box
                // instead.
                bool shown = AppActivation.ShowExisting(AppActivation.EventName);
                if (!shown)
                    MessageBox.Show("遥控器已在运行，请点击托盘图标打开状态面板。",
                        DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RaisePriority();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var app = new CapsApp())
            {
                // Opens the status window before the message loop starts, so it appears at launch.
                if (args.Contains("--show-status")) app.ShowStatusWindow();
                Application.Run(app);
            }
        }
    }

    /// <summary>
    /// Builds a Task Scheduler definition that starts this executable at logon of the current
    /// user's SID with the highest available run level. IgnoreNew skips overlapping starts, battery
    /// rules are disabled, and PT0S removes the time limit. The /F switch overwrites an existing
    /// task of the same name.
    /// </summary>
    private static void RegisterStartup()
    {
        string sid = WindowsIdentity.GetCurrent().User.Value;
        // The path is inserted into XML text, so a character such as & or < in a folder name would
        // otherwise break the document.
        string exe = SecurityElement.Escape(Application.ExecutablePath);
        string taskXmlPath = Path.Combine(DataDir, "startup.xml");
        string taskXml =
            "<?xml version=\"1.0\" encoding=\"utf-16\"?>"
            + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
            + "<Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + sid + "</UserId></LogonTrigger></Triggers>"
            + "<Principals>"
            + "<Principal id=\"Author\"><UserId>" + sid + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>"
            + "</Principals>"
            + "<Settings>"
            + "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>"
            + "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
            + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>"
            + "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit>"
            + "<Priority>4</Priority>"
            + "<Enabled>true</Enabled>"
            + "</Settings>"
            + "<Actions Context=\"Author\"><Exec><Command>" + exe + "</Command></Exec></Actions>"
            + "</Task>";
        // Written as UTF-16 to match the encoding declared in the XML header.
        File.WriteAllText(taskXmlPath, taskXml, Encoding.Unicode);
        using (var process = Process.Start(new ProcessStartInfo("schtasks.exe",
            $"/Create /F /TN {TaskName} /XML \"{taskXmlPath}\"")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        }))
        {
            // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
            // block schtasks while this thread waits for it to exit.
            Task<string> outputText = process.StandardOutput.ReadToEndAsync();
            Task<string> errorText = process.StandardError.ReadToEndAsync();
            // After 20 seconds the process is killed, ignoring the errors raised if it already
            // exited, and the thrown timeout is recorded by Main in install.txt.
            if (!process.WaitForExit(20000))
            {
                try { process.Kill(); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                throw new TimeoutException("schtasks.exe did not respond.");
            }
            // install.txt holds the exit code on its first line, followed by the standard output
            // and error text.
            File.WriteAllText(Path.Combine(DataDir, "install.txt"),
                process.ExitCode + "\n" + outputText.Result + errorText.Result);
        }
    }

    private static void RaisePriority()
    {
        try
        {
            using (var current = Process.GetCurrentProcess())
            {
                var priority = current.PriorityClass;
                // Only raises the priority, so a process already at High or RealTime keeps its
                // class. A Win32Exception from reading or setting the class is ignored.
                if (priority == ProcessPriorityClass.Idle
                    || priority == ProcessPriorityClass.BelowNormal
                    || priority == ProcessPriorityClass.Normal)
                    current.PriorityClass = ProcessPriorityClass.AboveNormal;
            }
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private static bool IsAdministrator()
    {
        using (var identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(
                System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    private static string DescribeSystem()
    {
        string name = "";
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (key != null)
                    name = (key.GetValue("EditionID") + " " + key.GetValue("DisplayVersion")).Trim();
        }
        catch (Exception) { }
        return "Windows " + Environment.OSVersion.Version + (name.Length > 0 ? " " + name : "")
            + " · " + (Administrator ? "管理员权限" : "普通权限");
    }

    /// <summary>
    /// Only I/O and access errors are swallowed, and any other exception propagates to the caller.
    /// </summary>
    internal static void TryWriteFile(string path, string text)
    {
        try { File.WriteAllText(path, text); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static Task<GlobalSystemMediaTransportControlsSessionManager> RequestManager()
    {
        // WinRT requests have no fixed upper bound on some Windows builds.
        return Media.Within(
            GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask(),
            5000, "Windows 媒体服务没有响应，请稍后重试。");
    }

    private static async Task Diagnose()
    {
        var settings = AppSettings.Load(SettingsFile, out string settingsError);
        var manager = await RequestManager();
        // The keywords loaded from settings.json drive the recognition report.
        var result = await Media.Find(manager, settings.Keywords, false, null);
        File.WriteAllText(Path.Combine(DataDir, "recognition.txt"), result.Report);
    }

    /// <summary>
    /// Pauses a playing session and waits 500 ms so that positions read stably. It then seeks
    /// forward and back 5 seconds, reading the position 800 ms after each seek. Afterwards it
    /// always restores the starting position and play state before writing seek-test.txt.
    /// </summary>
    private static async Task TestSeek()
    {
        var manager = await RequestManager();
        var session = await Media.Select(manager, "示例UP主");
        if (session == null) throw new InvalidOperationException("No target video found.");
        var wasState = session.GetPlaybackInfo().PlaybackStatus;
        if (wasState == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
        {
            await session.TryPauseAsync();
            await Task.Delay(500);
        }
        double before = Media.Position(session);
        Exception error = null;
        string report = "Before=" + before;
        try
        {
            bool forwardAccepted = await Media.Seek(session, 5);
            await Task.Delay(800);
            report += "\nForwardAccepted=" + forwardAccepted
                + "\nAfterForward=" + Media.Position(session);
            bool backwardAccepted = await Media.Seek(session, -5);
            await Task.Delay(800);
            report += "\nBackwardAccepted=" + backwardAccepted
                + "\nAfterBackward=" + Media.Position(session);
        }
        catch (Exception ex) { error = ex; }
        // Seconds are converted to 100-nanosecond ticks, so 12.5 s becomes 125,000,000 ticks.
        bool restored = await session.TryChangePlaybackPositionAsync(
            TimeSpan.FromSeconds(before).Ticks);
        await Task.Delay(500);
        report += "\nRestoreAccepted=" + restored
            + "\nRestoredPosition=" + Media.Position(session)
            + "\nStatus=" + session.GetPlaybackInfo().PlaybackStatus;
        if (wasState == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
        {
            await session.TryPlayAsync();
        }
        File.WriteAllText(Path.Combine(DataDir, "seek-test.txt"), report);
        if (error != null) throw error;
    }

    /// <summary>
    /// Records the selected session's app id, title and playback status to StateFile. With toggle
    /// set, it first toggles play/pause once and then forces the session back to its starting
    /// state.
    /// </summary>
    private static async Task Inspect(bool toggle)
    {
        var manager = await RequestManager();
        var session = await Media.Select(manager, "示例UP主");
        if (session == null) throw new InvalidOperationException("No unambiguous Bilibili session found.");
        var props = await session.TryGetMediaPropertiesAsync();
        var info = session.GetPlaybackInfo();
        bool? accepted = null;
        var before = info.PlaybackStatus;
        var after = before;
        if (toggle)
        {
            // Only these two states are allowed because the restore step can return the session
            // only to playing or paused.
            if (before != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                && before != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused)
                throw new InvalidOperationException("Only test a playing or paused session.");
            Exception toggleError = null;
            try
            {
                accepted = await session.TryTogglePlayPauseAsync();
                await Task.Delay(500);
                after = session.GetPlaybackInfo().PlaybackStatus;
            }
            catch (Exception ex) { toggleError = ex; }
            // Always restore to the observed starting transport state.
            if (before == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) await session.TryPlayAsync();
            else await session.TryPauseAsync();
            // Waits so that the Restored line reflects the state after the restore command.
            await Task.Delay(500);
            if (toggleError != null) throw toggleError;
        }
        // When no toggle ran, accepted is null and its Accepted line is empty, because a null
        // bool? concatenates as an empty string.
        File.WriteAllText(StateFile,
            "App=" + session.SourceAppUserModelId + "\n" +
            "Title=" + props.Title + "\n" +
            "Before=" + before + "\n" +
            "Accepted=" + accepted + "\n" +
            "After=" + after + "\n" +
            "Restored=" + session.GetPlaybackInfo().PlaybackStatus);
    }
}
