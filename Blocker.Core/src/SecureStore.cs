/*
 * Persists bytes and UTF-8 strings encrypted with Windows DPAPI at machine scope plus a fixed
 * entropy value. Any process on the same machine that can read the file can decrypt it, but the
 * data cannot be decrypted on another machine.
 */
using System.Security.Cryptography;
using System.Text;

namespace Blocker.Core;

public static class SecureStore {
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TeltaTec.Blocker.v1");
    public static void Write(string path, byte[] data) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path,
            ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine));
    }
    /// <summary>
    /// Returns null both for a missing file and for decryption, access or I/O failures, so callers
    /// see these cases as absence; other exceptions still propagate.
    /// </summary>
    public static byte[]? Read(string path) {
        try { return File.Exists(path)
                ? ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                    DataProtectionScope.LocalMachine)
                : null; }
        catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException
                                           or IOException) { return null; }
    }
    public static void WriteString(string path, string s) => Write(path, Encoding.UTF8.GetBytes(s));
    public static string? ReadString(string path) {
        var b = Read(path); return b is null ? null : Encoding.UTF8.GetString(b);
    }
}
