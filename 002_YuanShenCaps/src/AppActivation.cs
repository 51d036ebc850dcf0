using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

internal static class AppActivation
{
    internal const string EventName = @"Local\GenshinBiliCaps.ShowStatus";

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    internal static bool ShowExisting(string eventName = EventName)
    {
        // Lets the other running copy take the foreground. The copy that is signalled shows its
        // own window, and Windows may refuse that otherwise.
        foreach (Process other in Process.GetProcessesByName("GenshinBiliCaps"))
            using (other)
                if (other.Id != Process.GetCurrentProcess().Id)
                    AllowSetForegroundWindow(other.Id);

        // A usage launch can overlap an install/update stop. Wait briefly for
        // the old event to close rather than silently opening a second copy.
        for (int i = 0; i < 40; i++)
        {
            // Up to 40 tries, 50 ms apart, about two seconds in all.
            try
            {
                // Setting the event asks the running copy to show its status panel.
                using (var show = EventWaitHandle.OpenExisting(eventName)) show.Set();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(50);
            }
            catch (UnauthorizedAccessException)
            {
                // The event exists but cannot be opened from this process, so it cannot be
                // signalled.
                return false;
            }
        }
        return false;
    }
}
