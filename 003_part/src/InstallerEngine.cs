/*
 * Swaps in a new executable from a payload stream between the caller's stop and launch callbacks,
 * keeping a backup so an update can roll back.
 */
using System;
using System.IO;
using System.Reflection;

static class InstallerEngine {
    internal static void Install(string directory, Stream payload, Action stop, Action<string> launch, bool update, bool showStatus) {
        Directory.CreateDirectory(directory);
        string executable = Path.Combine(directory, "GenshinBiliCaps.exe");
        string candidate = executable + ".new", backup = executable + ".previous";
        bool firstInstall = !File.Exists(executable);
        bool engineStopped = false, replaced = false;
        try {
            using (FileStream output = File.Create(candidate)) payload.CopyTo(output);
            // Rejects a payload that is not a valid assembly before anything is stopped.
            AssemblyName.GetAssemblyName(candidate);
            stop();
            engineStopped = true;
            if (firstInstall) File.Move(candidate, executable); else File.Replace(candidate, executable, backup);
            replaced = true;
            // For example, a first install with showStatus launches with "--install
            // --show-status", while an update with showStatus gets " --show-status", which is
            // trimmed.
            string arguments = firstInstall && !update ? "--install" : "";
            if (showStatus) arguments += " --show-status";
            launch(arguments.Trim());
        } catch {
            // For an existing install that was already stopped, this restores the backup if the
            // replace happened, then relaunches. Errors here are swallowed so the original
            // exception propagates.
            if (engineStopped && !firstInstall) {
                try {
                    if (replaced && File.Exists(backup)) File.Replace(backup, executable, null);
                    launch("");
                } catch (Exception) { }
            }
            throw;
        } finally { if (File.Exists(candidate)) File.Delete(candidate); }
    }
}
