/*
 * Installs, registers, launches and uninstalls a per-user program kept under the local application
 * data folder. With no recognised flag, Main starts the installed program with the status flag.
 * Uninstall runs in two stages. The installed launcher copies itself to the temp folder and starts
 * that copy as a worker. The worker asks for confirmation, takes a named mutex, stops the program,
 * and removes its files, shortcuts and uninstall registry entry. DesktopIntegration derives every
 * path and does the shortcut, registry, scheduled-task and process work, while InstallerEngine
 * stages payloads beside their targets, swaps them in and retries file operations that fail
 * transiently.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Launcher {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string destination, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetLongPathName(string path, StringBuilder buffer, int length);

    /// <summary>
    /// GetLongPathName expands short names; if it fails (returns 0) or needs more than the
    /// 1024-char buffer, GetFullPath is used instead. Trailing backslashes are trimmed because
    /// GetTempPath ends with one and GetDirectoryName does not.
    /// </summary>
    private static string LongPath(string path) {
        StringBuilder result = new StringBuilder(1024);
        int length = GetLongPathName(path, result, result.Capacity);
        return (length > 0 && length < result.Capacity ? result.ToString() : Path.GetFullPath(path)).TrimEnd('\\');
    }

    [STAThread]
    private static void Main(string[] args) {
        try {
            DesktopIntegration integration = new DesktopIntegration();
            string launcher = Assembly.GetExecutingAssembly().Location;
            // The worker runs only as a temp-folder copy with the prefix chosen by the --uninstall
            // branch below; any other start throws, and the outer catch shows the message.
            if (Array.IndexOf(args, "--uninstall-worker") >= 0) {
                if (!String.Equals(LongPath(Path.GetDirectoryName(launcher)), LongPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(launcher).StartsWith("NekoUninstall-", StringComparison.Ordinal))
                    throw new InvalidOperationException("请从 Windows 的已安装应用列表卸载。");
                // The result is ignored, so a failure here does not stop the uninstall.
                MoveFileEx(launcher, null, 4);
                // Uninstall and installation both require exclusive ownership of the program directory.
                if (MessageBox.Show("确定卸载猫娘视频遥控器吗？\n\n"
                    + "将移除程序、桌面和开始菜单快捷方式，并关闭登录自启动。\n"
                    + "视频关键词设置将保留，方便以后重新安装。", "卸载猫娘视频遥控器",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // owned is false when another process holds the mutex, and the code throws before
                // anything is removed.
                bool owned; using (new Mutex(true, "Local\\GenshinBiliCaps.Installer", out owned)) {
                    if (!owned) throw new IOException("安装或更新正在进行，请稍后再卸载。");
                    // Failures removing the startup task are swallowed, but errors from StopApp
                    // and Remove reach the error box.
                    try { integration.RemoveStartup("GenshinBiliCaps"); } catch (Exception) { }
                    integration.StopApp(); integration.Remove();
                }
                // Remove deletes only its listed files, so other content in DirectoryPath, such as
                // the keyword settings, stays there.
                MessageBox.Show("猫娘视频遥控器已卸载。\n关键词设置保留在：\n" + integration.DirectoryPath,
                    "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (Array.IndexOf(args, "--uninstall") >= 0) {
                // The random name keeps repeated uninstalls from colliding. Running outside the
                // program directory lets the worker delete the installed launcher.
                string cleanup = Path.Combine(Path.GetTempPath(), "NekoUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(launcher, cleanup);
                // This process returns right after starting the worker.
                Process.Start(new ProcessStartInfo(cleanup, "--uninstall-worker") {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                return;
            }
            if (!File.Exists(integration.Executable))
                throw new FileNotFoundException("未找到程序，请重新运行猫娘视频遥控器安装包。");
            Process.Start(new ProcessStartInfo(integration.Executable, "--show-status") {
                UseShellExecute = true, WorkingDirectory = integration.DirectoryPath
            });
        } catch (Exception ex) {
            // A failure in any branch sets exit code 1 and shows the innermost exception's
            // message.
            Environment.ExitCode = 1;
            MessageBox.Show(ex.GetBaseException().Message, "猫娘视频遥控器",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

internal sealed class DesktopIntegration {
    internal const string ProductName = "猫娘视频遥控器";
    internal const string LauncherName = "NekoLauncher.exe";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NekoVideoRemote";
    internal readonly string DirectoryPath;
    internal readonly string DesktopLink;
    internal readonly string StartLink;
    private readonly string registryKey;

    internal string Executable { get { return Path.Combine(DirectoryPath, "GenshinBiliCaps.exe"); } }
    internal string Launcher { get { return Path.Combine(DirectoryPath, LauncherName); } }

    /// <summary>
    /// Uses per-user locations: LocalApplicationData for the program, the user's desktop and Start
    /// menu Programs folders for links, and an HKCU uninstall key.
    /// </summary>
    internal DesktopIntegration() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GenshinBiliCaps"),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        UninstallKey) { }

    internal DesktopIntegration(string directory, string desktop, string programs, string key) {
        // Making DirectoryPath absolute lets SamePath comparisons and the stored InstallLocation
        // agree.
        DirectoryPath = Path.GetFullPath(directory);
        DesktopLink = Path.Combine(desktop, "猫娘视频遥控器.lnk");
        StartLink = Path.Combine(programs, "猫娘视频遥控器.lnk");
        registryKey = key;
    }

    /// <summary>
    /// GetAssemblyName throws unless the staged file is a loadable assembly, so a bad payload never
    /// replaces the launcher. The staged file is deleted on success and failure alike. Executable
    /// must already exist, because its version and size are read below.
    /// </summary>
    internal void Register(Stream launcherPayload) {
        string staged = Launcher + ".new";
        try {
            using (FileStream output = File.Create(staged)) launcherPayload.CopyTo(output);
            AssemblyName.GetAssemblyName(staged);
            // File.Replace needs an existing destination and File.Move needs an absent one, hence
            // the branch.
            InstallerEngine.Retry(delegate { if (File.Exists(Launcher)) File.Replace(staged, Launcher, null); else File.Move(staged, Launcher); });
        } finally { InstallerEngine.TryDelete(staged); }
        // Shortcut failures are ignored, including the refusal to overwrite a same-named link that
        // points elsewhere.
        foreach (string shortcut in new[] { DesktopLink, StartLink }) {
            try { CreateShortcut(shortcut); }
            catch (Exception) { }
        }

        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(registryKey)) {
            entry.SetValue("DisplayName", ProductName);
            // ToString(3) keeps major.minor.build.
            entry.SetValue("DisplayVersion", AssemblyName.GetAssemblyName(Executable).Version.ToString(3));
            entry.SetValue("Publisher", "ixnevo");
            entry.SetValue("InstallLocation", DirectoryPath);
            entry.SetValue("DisplayIcon", Executable + ",0");
            entry.SetValue("UninstallString", "\"" + Launcher + "\" --uninstall");
            entry.SetValue("URLInfoAbout", "https://genshin.ixnevo.example/");
            // The date is written only on first registration, so later updates keep it.
            if (entry.GetValue("InstallDate") == null)
                entry.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size is in kilobytes, rounded up. For example, files of 150,000 and 20,000 bytes
            // give (170,000 + 1023) / 1024 = 167.
            entry.SetValue("EstimatedSize", (int)((new FileInfo(Executable).Length + new FileInfo(Launcher).Length + 1023) / 1024), RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// An existing link is loaded and overwritten only if it already targets this install's
    /// launcher or program; otherwise this throws. FinalReleaseComObject runs even when Load or
    /// Save fails.
    /// </summary>
    private void CreateShortcut(string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        IShellLinkW shellLink = (IShellLinkW)new ShellLink();
        try {
            if (File.Exists(path)) {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Load(path, 0);
                if (!IsOwnedTarget(TargetOf(shellLink))) throw new IOException("同名快捷方式已被其他程序使用：" + path);
            }
            shellLink.SetPath(Launcher);
            shellLink.SetArguments(""); shellLink.SetWorkingDirectory(DirectoryPath);
            shellLink.SetIconLocation(Executable, 0);
            shellLink.SetDescription("猫娘视频遥控器：打开状态面板，控制 B站攻略视频");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Save(path, true);
        } finally { Marshal.FinalReleaseComObject(shellLink); }
    }

    /// <summary>
    /// Shortcut errors are ignored, but a file still locked after Retry's attempts aborts the rest,
    /// including the registry cleanup. The uninstall key is deleted only when its InstallLocation
    /// names this directory.
    /// </summary>
    internal void Remove() {
        foreach (string shortcut in new[] { DesktopLink, StartLink })
            try { RemoveShortcut(shortcut); } catch (Exception) { }
        foreach (string file in new[] { "GenshinBiliCaps.exe", "GenshinBiliCaps.exe.previous", "GenshinBiliCaps.exe.new", LauncherName, "NekoLauncher.exe.new", "startup.xml" })
            InstallerEngine.Retry(delegate { string path = Path.Combine(DirectoryPath, file); if (File.Exists(path)) File.Delete(path); });
        bool owned;
        using (RegistryKey old = Registry.CurrentUser.OpenSubKey(registryKey))
            owned = old != null && SamePath(old.GetValue("InstallLocation") as string, DirectoryPath);
        if (owned) Registry.CurrentUser.DeleteSubKeyTree(registryKey, false);
    }

    /// <summary>
    /// The COM object is released before the delete, and only links targeting this install are
    /// deleted.
    /// </summary>
    private void RemoveShortcut(string path) {
        if (!File.Exists(path)) return;
        IShellLinkW shellLink = (IShellLinkW)new ShellLink();
        string target;
        try { ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Load(path, 0); target = TargetOf(shellLink); }
        finally { Marshal.FinalReleaseComObject(shellLink); }
        if (IsOwnedTarget(target)) InstallerEngine.Retry(delegate { File.Delete(path); });
    }

    /// <summary>
    /// An empty target makes IsOwnedTarget false.
    /// </summary>
    private static string TargetOf(IShellLinkW link) {
        StringBuilder buffer = new StringBuilder(1024); link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
        return buffer.ToString();
    }

    private bool IsOwnedTarget(string path) { return SamePath(path, Launcher) || SamePath(path, Executable); }
    /// <summary>
    /// A null or empty first path never matches. The comparison ignores case after GetFullPath,
    /// which resolves relative segments.
    /// </summary>
    private static bool SamePath(string a, string b) { return !String.IsNullOrEmpty(a) && String.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
    private static object GetProperty(object value, string name) { return value.GetType().InvokeMember(name, BindingFlags.GetProperty, null, value, null); }

    /// <summary>
    /// The named stop event is signalled first, and its absence or denied access is ignored. Each
    /// matching process running this install's program then gets 10 seconds to exit before being
    /// killed. Processes from other paths, or whose module cannot be read, are skipped. A killed
    /// process still alive after 5 more seconds throws.
    /// </summary>
    internal void StopApp() {
        try { using (EventWaitHandle stop = EventWaitHandle.OpenExisting("Local\\GenshinBiliCaps.Stop")) stop.Set(); }
        catch (WaitHandleCannotBeOpenedException) { } catch (UnauthorizedAccessException) { }
        foreach (Process process in Process.GetProcessesByName("GenshinBiliCaps")) using (process) {
            string file;
            try { if (process.HasExited) continue; file = process.MainModule.FileName; }
            catch (Win32Exception) { continue; } catch (InvalidOperationException) { continue; }
            if (!SamePath(file, Executable) || process.WaitForExit(10000)) continue;
            try { process.Kill(); } catch (Win32Exception) { } catch (InvalidOperationException) { }
            if (!process.WaitForExit(5000)) throw new IOException("遥控器仍在运行，请先从托盘退出，再重试。");
        }
    }

    /// <summary>
    /// Late-binds to the Task Scheduler service and looks up the task in the root folder. A lookup
    /// failing with the HRESULT checked below returns quietly, and other failures rethrow. The task
    /// is deleted only when its first action runs this install's program; Item is 1-based. The
    /// finally releases the COM objects in reverse order of acquisition.
    /// </summary>
    internal void RemoveStartup(string taskName = "GenshinBiliCaps") {
        object service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
        object folder = null, task = null, definition = null, actions = null, action = null;
        try {
            service.GetType().InvokeMember("Connect", BindingFlags.InvokeMethod, null, service, null);
            folder = service.GetType().InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, service, new object[] { "\\" });
            try { task = folder.GetType().InvokeMember("GetTask", BindingFlags.InvokeMethod, null, folder, new object[] { taskName }); }
            catch (System.Reflection.TargetInvocationException ex) {
                if (ex.InnerException != null && ex.InnerException.HResult == -2147024894) return;
                throw;
            }
            definition = GetProperty(task, "Definition"); actions = GetProperty(definition, "Actions");
            action = actions.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, actions, new object[] { 1 });
            if (SamePath((string)GetProperty(action, "Path"), Executable))
                folder.GetType().InvokeMember("DeleteTask", BindingFlags.InvokeMethod, null, folder, new object[] { taskName, 0 });
        } finally { foreach (object value in new object[] { action, actions, definition, task, folder, service }) if (value != null) Marshal.FinalReleaseComObject(value); }
    }
}

internal static class InstallerEngine {
    /// <summary>
    /// The payload is written and validated before stop is called, so an invalid payload never
    /// stops a running copy. A fresh install moves the file in. An update uses File.Replace and
    /// keeps the old file as .previous. If a step fails after stop succeeds on an update, .previous
    /// is restored and relaunched. Recovery errors are swallowed, and the original exception is
    /// rethrown.
    /// </summary>
    internal static void Install(string directory, Stream payload, Action stop, Action<string> launch, bool update, bool showStatus) {
        Directory.CreateDirectory(directory);
        string executable = Path.Combine(directory, "GenshinBiliCaps.exe");
        string staged = executable + ".new";
        string backup = executable + ".previous";
        bool fresh = !File.Exists(executable), stopped = false, committed = false;
        try {
            using (FileStream output = File.Create(staged)) payload.CopyTo(output);
            AssemblyName.GetAssemblyName(staged);
            stop(); stopped = true;
            if (fresh) Retry(delegate { File.Move(staged, executable); });
            else Retry(delegate { File.Replace(staged, executable, backup); });
            committed = true;
            // A fresh non-update install with showStatus gives "--install --show-status". An
            // update with showStatus gives " --show-status", which Trim turns into
            // "--show-status".
            string args = (fresh && !update ? "--install" : "") + (showStatus ? " --show-status" : "");
            launch(args.Trim());
        } catch {
            if (stopped && !fresh) {
                try {
                    // The backup is restored when the swap finished and a later step failed, or
                    // when no program file is left. If the swap failed with the old file still in
                    // place, only the relaunch runs.
                    if (File.Exists(backup) && (committed || !File.Exists(executable))) Retry(delegate {
                        if (File.Exists(executable)) File.Replace(backup, executable, null); else File.Move(backup, executable);
                    });
                    launch("");
                } catch (Exception) { }
            }
            throw;
        } finally { TryDelete(staged); }
    }

    /// <summary>
    /// Makes up to 10 attempts, sleeping 300 ms after each IOException or
    /// UnauthorizedAccessException, so at most nine sleeps. The tenth failure escapes because the
    /// filters no longer match. Missing-file and missing-directory errors derive from IOException,
    /// so they are caught first and rethrown at once.
    /// </summary>
    internal static void Retry(Action action) {
        for (int attempt = 1; ; attempt++) {
            try { action(); return; }
            catch (FileNotFoundException) { throw; }
            catch (DirectoryNotFoundException) { throw; }
            catch (IOException) when (attempt < 10) { }
            catch (UnauthorizedAccessException) when (attempt < 10) { }
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Best effort: only IO and access errors are ignored.
    /// </summary>
    internal static void TryDelete(string path) {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
