using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

// Starts the built programs under Mono, drives the X display with xdotool, and waits for what the
// programs write.
internal static class Run
{
    // The local application data folder: the programs' data and the stand-ins' files.
    internal static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    internal static readonly string Sessions = Path.Combine(LocalData, "MediaSessions");

    private static readonly BlockingCollection<Action> desktopWork = new BlockingCollection<Action>();
    private static readonly Thread desktop = StartDesktop();

    // Every window of the tests lives on this one thread, as the program's live on its own: under
    // Mono the work that any window awaits comes back to the thread that made the first one.
    private static Thread StartDesktop()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action work in desktopWork.GetConsumingEnumerable()) work();
        }) { IsBackground = true, Name = "Desktop" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    internal static T OnDesktop<T>(Func<T> body)
    {
        T result = default(T);
        ExceptionDispatchInfo failure = null;
        using (var done = new ManualResetEventSlim())
        {
            desktopWork.Add(() =>
            {
                try { result = body(); }
                catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
                finally { done.Set(); }
            });
            done.Wait();
        }
        if (failure != null) failure.Throw();
        return result;
    }

    internal static void OnDesktop(Action body)
    {
        OnDesktop(() => { body(); return true; });
    }

    internal static Control Find(Control root, string name)
    {
        return root.Controls.Find(name, true).Single();
    }

    internal static Process Mono(string program, string arguments)
    {
        return Process.Start(new ProcessStartInfo("mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments) { UseShellExecute = false });
    }

    internal static string Tool(string file, string arguments)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }

    // Waits for a condition while the windows go on handling their messages.
    internal static bool Until(Func<bool> done, int milliseconds = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
            if (Thread.CurrentThread == desktop) Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    // A visible top-level window of any program on the display has this title.
    internal static bool Shows(string title)
    {
        bool found = false;
        Native.EnumWindows((window, data) =>
        {
            var text = new System.Text.StringBuilder(512);
            Native.GetWindowText(window, text, text.Capacity);
            found = Native.IsWindowVisible(window) && text.ToString() == title;
            return !found;
        }, IntPtr.Zero);
        return found;
    }

    internal static string Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return ""; }
    }

    internal static void StopRemotes()
    {
        foreach (Process remote in Process.GetProcessesByName("GenshinBiliCaps"))
            using (remote)
            {
                try { remote.Kill(); remote.WaitForExit(5000); }
                catch (InvalidOperationException) { }
            }
    }

    internal static string Session(string name, string lines)
    {
        Directory.CreateDirectory(Sessions);
        string path = Path.Combine(Sessions, name + ".session");
        File.WriteAllText(path, lines.Replace(";", "\n"));
        return path;
    }

    internal static void ClearSessions()
    {
        if (Directory.Exists(Sessions)) Directory.Delete(Sessions, true);
    }
}
