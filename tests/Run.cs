using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// Starts the built programs under Mono, drives the X display with xdotool, and waits for what the
// programs write.
internal static class Run
{
    internal static readonly string Sessions = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaSessions");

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

    // Waits for a condition while this thread's windows go on handling their messages.
    internal static bool Until(Func<bool> done, int milliseconds = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
            Application.DoEvents();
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
