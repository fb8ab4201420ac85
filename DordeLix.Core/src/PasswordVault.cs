/*
 * Encrypts and decrypts saved game passwords with the Windows data protection API and stores the
 * ciphertext as Base64. Protect and Unprotect convert between strings and UTF-8 bytes and share
 * Transform. Transform passes the bytes through unmanaged memory and zeroes every buffer it
 * touches.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DordeLix.Core;

public static class PasswordVault
{
    [StructLayout(LayoutKind.Sequential)]
    struct Blob { public int Length; public nint Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved,
        nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved,
        nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint pointer);

    static byte[] Transform(byte[] bytes, bool protect)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The API takes unmanaged blobs, so the input is copied into a native buffer of the same
        // length.
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            // Flag 0x1 forbids any UI prompt, and no entropy is passed, so decryption depends only
            // on the Windows user account. A failure surfaces with a message asking for the
            // password again.
            var ok = protect
                ? CryptProtectData(ref input, "DordeLix game profile", 0, 0, 0, 0x1, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 0x1, out output);
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                "Windows could not unlock this saved password. Enter it again.");
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Both native buffers are overwritten with zeros before release. The output is freed
            // with LocalFree because the API allocated it; the input came from AllocHGlobal.
            if (input.Data != 0) { Marshal.Copy(new byte[bytes.Length], 0, input.Data, bytes.Length); Marshal.FreeHGlobal(input.Data); }
            if (output.Data != 0) { Marshal.Copy(new byte[output.Length], 0, output.Data, output.Length); LocalFree(output.Data); }
        }
    }

    public static string Protect(string password)
    {
        var bytes = Encoding.UTF8.GetBytes(password);
        // The UTF-8 plaintext copy is zeroed even when encryption throws.
        try { return Convert.ToBase64String(Transform(bytes, true)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static string Unprotect(string cipher)
    {
        var bytes = Transform(Convert.FromBase64String(cipher), false);
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
