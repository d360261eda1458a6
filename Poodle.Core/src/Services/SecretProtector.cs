using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Poodle.Core.Services;

/// <summary>
/// Keeps secrets Poodle stores about itself, like the MySQL root password, in a form that
/// only this user on this machine can read back. Windows DPAPI ties the ciphertext to this
/// user account.
/// </summary>
public static class SecretProtector
{
    // Mixed into the key so a protected blob is useless outside this app, not merely
    // tied to user + machine.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Poodle|secret|v1");

    /// <summary>Encrypts <paramref name="plain"/> for the current user on this machine. Base64, ASCII only, safe to write to a settings file.</summary>
    public static string Protect(string plain)
    {
        // Throws InvalidOperationException when Windows refuses; unlike Unprotect, failure is not
        // turned into null.
        byte[] cipher = Run(Encoding.UTF8.GetBytes(plain), protect: true);
        return Convert.ToBase64String(cipher);
    }

    /// <summary>Reverses <see cref="Protect"/>. Returns null when the input is empty or was not produced here.</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrWhiteSpace(protectedBase64)) return null;
        try
        {
            // FromBase64String throws on bad text, which the catch below also turns into null.
            byte[] clear = Run(Convert.FromBase64String(protectedBase64), protect: false);
            return Encoding.UTF8.GetString(clear);
        }
        catch
        {
            return null; // Corrupt, or protected under another account or OS
        }
    }

    private static byte[] Run(byte[] input, bool protect)
    {
        var inBlob = Blob.From(input);
        var entropy = Blob.From(Entropy);
        Blob outBlob = default;
        try
        {
            // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN: never show a prompt, fail instead. The same
            // entropy must be passed on both sides or unprotect fails.
            bool ok = protect
                ? CryptProtectData(ref inBlob, "Poodle", ref entropy, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob);
            if (!ok) throw new InvalidOperationException(
                "Windows could not protect the secret (" + Marshal.GetLastWin32Error() + ").");

            var output = new byte[outBlob.Size];
            Marshal.Copy(outBlob.Data, output, 0, outBlob.Size);
            return output;
        }
        finally
        {
            inBlob.Free();
            entropy.Free();
            // The output buffer is allocated by Windows and so must be released with LocalFree,
            // not FreeHGlobal; it is freed only after its bytes were copied out.
            if (outBlob.Data != IntPtr.Zero) LocalFree(outBlob.Data);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob dataIn, string description,
        ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description,
        ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    private struct Blob
    {
        public int Size;
        public IntPtr Data;

        public static Blob From(byte[] bytes)
        {
            // Allocates at least one byte so an empty secret still gets a valid, freeable pointer.
            var blob = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            return blob;
        }

        public void Free()
        {
            if (Data != IntPtr.Zero) Marshal.FreeHGlobal(Data);
            // Zeroing only changes this copy, so each blob must be freed through one variable
            // only.
            Data = IntPtr.Zero;
        }
    }
}
