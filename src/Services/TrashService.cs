/*
 * Moves a file to the platform's trash: on macOS through the trash command or, failing that, a
 * Finder AppleScript; on Windows through SHFileOperation with undo allowed. Other platforms,
 * missing files and thrown exceptions all yield false, and success also requires the file to be
 * gone afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace JalraVex.Services;

public static class TrashService
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT fileOp);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }

    public static bool MoveToTrash(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            if (OperatingSystem.IsMacOS()) return MacTrash(path);
            if (OperatingSystem.IsWindows()) return WindowsRecycle(path);
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool MacTrash(string path)
    {
        if (File.Exists("/usr/bin/trash"))
        {
            var psi = new ProcessStartInfo("/usr/bin/trash", [path])
            {
                CreateNoWindow = true,
            };
            var p = Process.Start(psi);
            // Waits at most 10 seconds; if trash is still running, reading ExitCode throws and
            // MoveToTrash returns false.
            p?.WaitForExit(10000);
            return p is not null && p.ExitCode == 0 && !File.Exists(path);
        }

        // Backslashes are escaped before quotes so the path stays one AppleScript string literal.
        var script = $"tell application \"Finder\" to delete POSIX file \"{path.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
        var osa = new ProcessStartInfo("/usr/bin/osascript", ["-e", script])
        {
            CreateNoWindow = true,
        };
        Process.Start(osa)?.WaitForExit(10000);
        return !File.Exists(path);
    }

    private static bool WindowsRecycle(string path)
    {
        // pFrom is a NUL-separated list ended by an empty entry, hence the double NUL; ALLOWUNDO
        // sends it to the Recycle Bin.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = 3, // FO_DELETE
            pFrom = path + "\0\0",
            fFlags = 0x0004 | 0x0040 | 0x0010, // SILENT | ALLOWUNDO | NOCONFIRMATION
        };
        var rc = SHFileOperation(ref op);
        return rc == 0 && !File.Exists(path);
    }
}
