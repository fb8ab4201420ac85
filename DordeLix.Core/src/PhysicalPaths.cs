/*
 * Turns a path into the final physical path Windows reports for it, following links and junctions.
 * Other platforms get the full path unchanged.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DordeLix.Core;

public static class PhysicalPaths
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle handle, System.Text.StringBuilder path, uint length, uint flags);

    public static string Resolve(string path)
    {
        path = Path.GetFullPath(path);
        if (!OperatingSystem.IsWindows()) return path;
        // Opens the existing entry with no access rights and full sharing. The backup-semantics
        // flag lets directories open too, so the path must already exist.
        using var handle = CreateFileW(path, 0, 7, nint.Zero, 3, 0x02000000, nint.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "The installation path could not be opened.");
        var buffer = new System.Text.StringBuilder(32768);
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
        // The call returns the length without the terminator, or the size needed when the buffer
        // is too small, so any value at or above capacity counts as failure.
        if (length == 0 || length >= buffer.Capacity)
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "The physical installation path could not be resolved.");
        var resolved = buffer.ToString();
        // Strips the extended-length prefix: \\?\UNC\server\share becomes \\server\share, and
        // \\?\C:\Games becomes C:\Games.
        return resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            ? @"\\" + resolved[8..]
            : resolved.StartsWith(@"\\?\", StringComparison.Ordinal)
                ? resolved[4..]
                : resolved;
    }
}
