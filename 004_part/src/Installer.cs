/*
 * Installs a per-user desktop app into the local application data folder from resources embedded
 * in this executable, then starts it. Main takes a session-local mutex, checks the environment
 * unless run with --update, and passes InstallerEngine.Install two callbacks: one stops a running
 * copy through DesktopIntegration.StopApp, the other writes the launcher, shortcuts and uninstall
 * entry and starts the app hidden. Install stages the payload beside the target and swaps it in
 * with a backup. If a replacement fails after the old build was stopped, it restores the backup
 * and relaunches it. DesktopIntegration also removes shortcuts, files, the uninstall key and a
 * scheduled task, but only those that point at this install's paths.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Installer
{
    /// <summary>
    /// Called from SignedInUser; the buffer it returns must be released with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr server,
        int session,
        int infoClass,
        out IntPtr buffer,
        out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [STAThread]
    private static void Main(string[] args)
    {
        bool created;
        // The name has the Local prefix, so only one installer runs per session; a second copy
        // exits at once with exit code 0.
        using (Mutex setup = new Mutex(true, @"Local\GenshinBiliCaps.Installer", out created))
        {
            if (!created) return;
            // The environment prompts are skipped for --update runs, so an update started by the
            // app itself shows no dialog before installing.
            if (Array.IndexOf(args, "--update") < 0 && !ConfirmEnvironment())
            {
                Environment.ExitCode = 1;
                return;
            }
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.
                    SpecialFolder.LocalApplicationData), "GenshinBiliCaps");
                string executable = Path.Combine(directory, "GenshinBiliCaps.exe");
                DesktopIntegration integration = new DesktopIntegration();
                // The launch callback registers desktop integration before starting the app, and
                // runs only after the new executable is in place, because Register reads its
                // version and size. The trailing arguments set update only for --update, and
                // showStatus for every non-update run or when --show-status is also passed.
                using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("GenshinBiliCaps.exe"))
                {
                    InstallerEngine.Install(directory, payload, delegate
                    {
                        integration.StopApp();
                    }, delegate(string arguments)
                    {
                        using (Stream launcher = Assembly.GetExecutingAssembly().GetManifestResourceStream("NekoLauncher.exe"))
                            integration.Register(launcher);
                        Process child = Process.Start(new ProcessStartInfo(executable, arguments)
                        {
                            WorkingDirectory = directory,
                            WindowStyle = ProcessWindowStyle.Hidden
                        });
                        // Process.Start can return null without throwing; that case is turned into
                        // an error so Install rolls back.
                        if (child == null) throw new IOException("无法启动遥控器。");
                        child.Dispose();
                    }, Array.IndexOf(args, "--update") >= 0, Array.IndexOf(args, "--update") < 0 || Array.IndexOf(args, "--show-status") >= 0);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown after rollback, ends with exit code 1 and
                // its message in a dialog.
                Environment.ExitCode = 1;
                MessageBox.Show(ex.Message, "猫娘视频遥控器", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    private static bool ConfirmEnvironment()
    {
        if (!SupportedWindows())
        {
            MessageBox.Show("猫娘视频遥控器需要 64 位 Windows 10 1809 或更新版本" +
                "（包括 Windows 11）。\n当前系统版本过低，无法安装。", "猫娘视频遥控器",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        string signedIn = SignedInUser();
        // An empty name means the session query failed, and the install proceeds without asking.
        if (signedIn.Length == 0 || signedIn.Equals(Environment.UserName,
            StringComparison.OrdinalIgnoreCase)) return true;
        // The default button is No, so pressing Enter cancels an install under a different
        // account.
        return MessageBox.Show("安装程序正以 Windows 账户“" + Environment.UserName +
            "”运行，而当前登录的是“" + signedIn + "”。\n\n程序、快捷方式和设置会装到“" +
            Environment.UserName + "”名下，当前账户可能看不到快捷方式，遥控器也可能" +
            "无法正常使用。常见原因是当前账户不是管理员，或开启了 Windows 的" +
            "“管理员保护”。\n\n建议用管理员账户登录 Windows 后再安装。仍要继续吗？",
            "猫娘视频遥控器", MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private static bool SupportedWindows()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                // A missing key, a non-string value or an unparsable build number falls through to
                // the permissive result; only a parsed build below 17763 is rejected.
                if (key != null && int.TryParse(key.GetValue("CurrentBuildNumber")
                    as string, out build)) return build >= 17763;
            }
        }
        catch (Exception) {}
        // Unknown version information should not lock down a working user installation.
        return true;
    }

    private static string SignedInUser()
    {
        IntPtr name;
        int bytes;
        // On failure the empty string is returned and no buffer is freed, since none was
        // allocated.
        if (!WTSQuerySessionInformation(IntPtr.Zero, -1, 5, out name, out bytes))
            return "";
        try
        {
            return Marshal.PtrToStringUni(name) ?? "";
        }
        finally
        {
            // Freed in finally, so the buffer is released even if conversion throws.
            WTSFreeMemory(name);
        }
    }
}

// Installer transaction primitives: staging, retry policy, and rollback.
internal static class InstallerEngine
{
    /// <summary>
    /// Order matters: the payload is written and validated before stop runs, so a bad payload never
    /// takes down the running app.
    /// </summary>
    internal static void Install(string directory, Stream payload, Action stop,
        Action<string> launch, bool update, bool showStatus)
    {
        Directory.CreateDirectory(directory);
        string executable = Path.Combine(directory, "GenshinBiliCaps.exe");
        string staged = executable + ".new";
        string backup = executable + ".previous";
        // Sampled before any file work; it decides between a plain move and a replace with backup,
        // and whether rollback is possible.
        bool first = !File.Exists(executable);
        bool stopped = false;
        bool committed = false;
        try
        {
            using (FileStream output = File.Create(staged)) payload.CopyTo(output);
            // Throws if the staged file is not a loadable assembly, aborting before the running
            // app is touched.
            AssemblyName.GetAssemblyName(staged);
            stop();
            stopped = true;
            if (first) Retry(delegate
            {
                File.Move(staged, executable);
            });
            else Retry(delegate
            {
                // The previous build is kept as the backup file, which rollback swaps back in.
                File.Replace(staged, executable, backup);
            });
            committed = true;
            // Example: a first normal run with showStatus gives "--install --show-status"; an
            // update with showStatus gives " --show-status", which Trim turns into
            // "--show-status".
            string arguments = (first && !update ? "--install" : "");
            if (showStatus) arguments += " --show-status";
            launch(arguments.Trim());
        }
        catch
        {
            // First installs have no backup to restore, so they only clean up and rethrow.
            if (stopped && !first)
            {
                try
                {
                    // If committed, the new build is in place but launch failed; if the executable
                    // is missing, the replace failed midway. Either way the backup goes back.
                    if (File.Exists(backup) && (committed || !File.Exists(executable)))
                        Retry(delegate
                        {
                            // Replacing with a null backup consumes the backup file, leaving only
                            // the restored executable.
                            if (File.Exists(executable)) File.Replace(backup, executable, null);
                            else File.Move(backup, executable);
                        });
                    // A failed update relaunches the previous version without install arguments.
                    launch("");
                }
                catch (Exception) {}
            }
            // Rollback errors are swallowed so the caller always sees the original exception.
            throw;
        }
        finally
        {
            // Runs on success too; after a successful move or replace the staged file is already
            // gone and this does nothing.
            TryDelete(staged);
        }
    }

    /// <summary>
    /// Retries transient file errors up to ten attempts with 300 ms between them, about 2.7 seconds
    /// of waiting in all; the tenth failure is rethrown.
    /// </summary>
    internal static void Retry(Action action)
    {
        for (int attempt = 1;; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (FileNotFoundException)
            {
                // These derive from IOException, so they are caught first and rethrown
                // immediately, as a missing file will not appear by waiting.
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (IOException)
            {
                if (attempt >= 10) throw;
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt >= 10) throw;
            }
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Best-effort cleanup; IO and access errors are ignored, while other exceptions still
    /// propagate.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
    }
}

// The normal user should see a desktop icon and the ordinary program list, not Setup.exe.
internal sealed class DesktopIntegration
{
    internal const string ProductName = "猫娘视频遥控器";
    internal const string LauncherName = "NekoLauncher.exe";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NekoVideoRemote";
    /// <summary>
    /// Built from the constructor arguments, so tests or other callers can point the whole
    /// integration at other folders and registry keys.
    /// </summary>
    internal readonly string DirectoryPath;
    internal readonly string DesktopLink;
    internal readonly string StartLink;
    private readonly string registryKey;

    internal string Executable { get { return Path.Combine(DirectoryPath, "GenshinBiliCaps.exe"); } }
    internal string Launcher { get { return Path.Combine(DirectoryPath, LauncherName); } }

    internal DesktopIntegration() :
        this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GenshinBiliCaps"),
             Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
             Environment.GetFolderPath(Environment.SpecialFolder.Programs),
             UninstallKey)
    {
    }

    internal DesktopIntegration(string directory, string desktop, string programs, string key)
    {
        // Normalised once so SamePath comparisons against shortcut targets and registry values
        // match.
        DirectoryPath = Path.GetFullPath(directory);
        DesktopLink = Path.Combine(desktop, ProductName + ".lnk");
        StartLink = Path.Combine(programs, ProductName + ".lnk");
        registryKey = key;
    }

    /// <summary>
    /// Installs the launcher the same way the engine installs the app, staged, validated and then
    /// swapped, before shortcuts and the uninstall entry are written.
    /// </summary>
    internal void Register(Stream launcherPayload)
    {
        string staged = Launcher + ".new";
        try
        {
            using (FileStream output = File.Create(staged))
                launcherPayload.CopyTo(output);
            AssemblyName.GetAssemblyName(staged);
            InstallerEngine.Retry(delegate
            {
                if (File.Exists(Launcher)) File.Replace(staged, Launcher, null);
                else File.Move(staged, Launcher);
            });
        }
        finally
        {
            InstallerEngine.TryDelete(staged);
        }

        // Each shortcut is attempted independently; a failure on the desktop one does not skip the
        // Start menu one.
        foreach (string shortcut in new string[] { DesktopLink, StartLink })
        {
            try { CreateShortcut(shortcut); }
            catch (Exception) { /* Shortcut creation failure does not invalidate the program. */ }
        }

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryKey))
        {
            key.SetValue("DisplayName", ProductName);
            // ToString(3) keeps major, minor and build, e.g. 1.4.2 from 1.4.2.0.
            key.SetValue("DisplayVersion", AssemblyName.GetAssemblyName(Executable).Version.ToString(3));
            key.SetValue("Publisher", "ixnevo");
            key.SetValue("InstallLocation", DirectoryPath);
            key.SetValue("DisplayIcon", Executable + ",0");
            key.SetValue("UninstallString", "\"" + Launcher + "\" --uninstall");
            key.SetValue("URLInfoAbout", "https://genshin.ixnevo.example/");
            // Only set when absent, so reinstalls and updates keep the first install date.
            if (key.GetValue("InstallDate") == null)
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd",
                    CultureInfo.InvariantCulture));
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size is in kilobytes rounded up: e.g. 150000 + 20000 bytes gives (170000 + 1023) /
            // 1024 = 167.
            key.SetValue("EstimatedSize", (int)((new FileInfo(Executable).Length +
                new FileInfo(Launcher).Length + 1023) / 1024), RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Creates or rewrites a .lnk that starts the launcher with no arguments; an existing link
    /// aimed elsewhere raises an error instead of being overwritten.
    /// </summary>
    private void CreateShortcut(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        IShellLinkW link = (IShellLinkW)(new ShellLink());
        try
        {
            if (File.Exists(path))
            {
                ((IPersistFile)link).Load(path, 0);
                if (!IsOwnedTarget(TargetOf(link)))
                    throw new IOException("同名快捷方式已被其他程序使用：" + path);
            }
            link.SetPath(Launcher);
            link.SetArguments("");
            link.SetWorkingDirectory(DirectoryPath);
            link.SetIconLocation(Executable, 0);
            link.SetDescription("猫娘视频遥控器：打开状态面板，控制 B站攻略视频");
            ((IPersistFile)link).Save(path, true);
        }
        finally
        {
            // Releases the COM object whether Load, the ownership check or Save throws.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// File deletions go through Retry, so a file still locked after ten attempts stops removal and
    /// leaves the uninstall key in place.
    /// </summary>
    internal void Remove()
    {
        foreach (string shortcut in new string[] { DesktopLink, StartLink })
        {
            try { RemoveShortcut(shortcut); }
            catch (Exception) { /* A foreign or locked shortcut must not prevent file removal. */ }
        }
        foreach (string child in new string[] { "GenshinBiliCaps.exe", "GenshinBiliCaps.exe.previous",
            "GenshinBiliCaps.exe.new", LauncherName, "NekoLauncher.exe.new", "startup.xml" })
        {
            string path = Path.Combine(DirectoryPath, child);
            InstallerEngine.Retry(delegate { if (File.Exists(path)) File.Delete(path); });
        }
        bool owned;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryKey))
            owned = key != null && SamePath(key.GetValue("InstallLocation") as string, DirectoryPath);
        // The key is deleted only when its install location matches this directory, so an entry
        // written by an install elsewhere survives.
        if (owned) Registry.CurrentUser.DeleteSubKeyTree(registryKey, false);
    }

    private void RemoveShortcut(string path)
    {
        if (!File.Exists(path)) return;
        IShellLinkW link = (IShellLinkW)(new ShellLink());
        string target;
        try
        {
            ((IPersistFile)link).Load(path, 0);
            target = TargetOf(link);
        }
        finally
        {
            // The link object is released before the file is deleted, so it no longer holds the
            // shortcut open.
            Marshal.FinalReleaseComObject(link);
        }
        // Only shortcuts aimed at the launcher or executable here are deleted; others are left and
        // no error is raised.
        if (IsOwnedTarget(target)) InstallerEngine.Retry(delegate { File.Delete(path); });
    }

    private static string TargetOf(IShellLinkW link)
    {
        // The target is read into a 1024-character buffer; a longer path is cut off and then fails
        // the ownership comparison.
        StringBuilder path = new StringBuilder(1024);
        link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
        return path.ToString();
    }

    private bool IsOwnedTarget(string path)
    {
        return SamePath(path, Launcher) || SamePath(path, Executable);
    }

    /// <summary>
    /// An empty or null first path is never equal; both sides are made full paths and compared
    /// case-insensitively.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        return !string.IsNullOrEmpty(a) && string.Equals(Path.GetFullPath(a),
            Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Late-bound property read, used for the task scheduler objects that have no compiled
    /// interface here.
    /// </summary>
    private static object GetProperty(object value, string name)
    {
        return value.GetType().InvokeMember(name, BindingFlags.GetProperty, null, value, null);
    }

    /// <summary>
    /// Asks the app to quit through a named event, then waits up to 10 seconds per matching process
    /// before killing it and waiting 5 more; a process still alive after that fails the install.
    /// </summary>
    internal void StopApp()
    {
        try
        {
            // A missing event or denied access is ignored; the process loop still handles any copy
            // that is running.
            using (EventWaitHandle stop = EventWaitHandle.OpenExisting(@"Local\GenshinBiliCaps.Stop"))
                stop.Set();
        }
        catch (WaitHandleCannotBeOpenedException) {}
        catch (UnauthorizedAccessException) {}

        foreach (Process process in Process.GetProcessesByName("GenshinBiliCaps"))
            using (process)
            {
                string fileName;
                try
                {
                    // Processes that exit or whose module cannot be read, such as another user's,
                    // are skipped.
                    if (process.HasExited) continue;
                    fileName = process.MainModule.FileName;
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                {
                    continue;
                }
                // Same-named processes from other folders are left running; only a copy of this
                // executable is waited for.
                if (!SamePath(fileName, Executable) || process.WaitForExit(10000))
                    continue;
                // A hidden update must never leave the old build running after replacing it.
                try { process.Kill(); }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) {}
                if (!process.WaitForExit(5000))
                    throw new IOException("遥控器仍在运行，请先从托盘退出，再重试。");
            }
    }

    /// <summary>
    /// Deletes the named scheduled task from the root folder, but only when its first action runs
    /// this install's executable.
    /// </summary>
    internal void RemoveStartup(string taskName = "GenshinBiliCaps")
    {
        object service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
        object folder = null, task = null, definition = null, actions = null, action = null;
        try
        {
            service.GetType().InvokeMember("Connect", BindingFlags.InvokeMethod, null,
                service, null);
            folder = service.GetType().InvokeMember("GetFolder",
                BindingFlags.InvokeMethod, null, service, new object[] { @"\" });
            try
            {
                // GetTask failures arrive wrapped by reflection; the 0x80070002 HRESULT is treated
                // as no such task and the method returns quietly.
                task = folder.GetType().InvokeMember("GetTask", BindingFlags.InvokeMethod,
                    null, folder, new object[] { taskName });
            }
            catch (TargetInvocationException exception)
            {
                if (exception.InnerException != null &&
                    exception.InnerException.HResult == unchecked((int)0x80070002)) return;
                throw;
            }
            definition = GetProperty(task, "Definition");
            actions = GetProperty(definition, "Actions");
            // The actions collection is 1-based, so index 1 is the first action.
            action = actions.GetType().InvokeMember("Item", BindingFlags.GetProperty,
                null, actions, new object[] { 1 });
            // Only remove our autorun; a future same-name task by another version/publisher is theirs.
            if (SamePath((string)GetProperty(action, "Path"), Executable))
                folder.GetType().InvokeMember("DeleteTask", BindingFlags.InvokeMethod, null,
                    folder, new object[] { taskName, 0 });
        }
        finally
        {
            // Released from the innermost object outward; any not reached are still null and
            // skipped.
            foreach (object value in new object[] { action, actions, definition, task, folder, service })
                if (value != null) Marshal.FinalReleaseComObject(value);
        }
    }
}
