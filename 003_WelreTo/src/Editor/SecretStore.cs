using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WelreTo.Editor;

/// <summary>
/// Stores connection secrets (the server keymaster key) where they can be read back at
/// runtime, yet never sit in plain text on disk. Windows DPAPI encrypts under the
/// signed-in user's account — any other user gets nothing back. Values are kept as Base64.
/// </summary>
public static class SecretStore
{
    /// <summary>
    /// Sequential layout matches the native DATA_BLOB: a 32-bit length followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public nint Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string desc,
        nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint desc,
        nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint p);

    private static byte[]? Run(byte[] data, bool protect)
    {
        // Pinning stops the GC from moving the array while crypt32 reads it through the raw
        // pointer.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var inb = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
            // The flag value 1 is CRYPTPROTECT_UI_FORBIDDEN, so no prompt is ever shown. Protect
            // and Unprotect must pass the same null entropy.
            bool ok = protect
                ? CryptProtectData(ref inb, "Landenor", 0, 0, 0, 1, out var outb)
                : CryptUnprotectData(ref inb, 0, 0, 0, 0, 1, out outb);
            if (!ok) return null;
            var result = new byte[outb.Size];
            // The output buffer is allocated by crypt32, so it is copied into managed memory and
            // then released with LocalFree.
            Marshal.Copy(outb.Data, result, 0, outb.Size);
            LocalFree(outb.Data);
            return result;
        }
        finally { pin.Free(); }
    }

    public static string? Protect(string s)
    {
        // Empty and null both map to null, so a cleared secret is stored as absent rather than
        // encrypted.
        if (string.IsNullOrEmpty(s)) return null;
        var raw = Encoding.UTF8.GetBytes(s);
        var enc = Run(raw, true);
        return enc == null ? null : Convert.ToBase64String(enc);
    }

    public static string? Unprotect(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return null;
        try
        {
            // Bad Base64 throws and returns null. So does data protected under another user,
            // because crypt32 fails to decrypt it.
            var raw = Run(Convert.FromBase64String(b64), false);
            return raw == null ? null : Encoding.UTF8.GetString(raw);
        }
        catch { return null; }
    }
}
