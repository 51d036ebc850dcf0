/*
 * Declares COM interop for the Windows shell's shortcut object: constructing a ShellLink creates
 * that object through its class id, and casting it to IShellLinkW reaches its methods. The runtime
 * binds each IShellLinkW method by its position, so inserting, removing or reordering one would
 * call the wrong slot.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

// The Windows shell's shortcut object (.lnk files), shared by the launcher and Setup.
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink {
}

// The methods are declared in vtable order; only the ones this program calls are used.
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkW {
    /// <summary>
    /// length is the character capacity the shell may write into file, so the StringBuilder must
    /// already hold at least that much room.
    /// </summary>
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, IntPtr findData, int flags);
    void GetIDList(out IntPtr list);
    void SetIDList(IntPtr list);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int length);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int length);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int length);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int command);
    void SetShowCmd(int command);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int length, out int icon);
    /// <summary>
    /// icon is an index among the icons stored in the file at path.
    /// </summary>
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
    void Resolve(IntPtr window, int flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}
