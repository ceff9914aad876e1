// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into
// Blocker.Core only when the build is not on Windows. Data is sealed with AES-GCM under a
// machine key kept in a root-only file, created on first use; another entropy or altered bytes
// throw CryptographicException, as DPAPI does. Windows builds use the real package.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    /// <summary>The stand-in's machine key; only root may read it.</summary>
    private const string KeyFile = "/var/lib/dpapi-standin/machine.key";

    private const int NonceSize = 12, TagSize = 16;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(KeyFor(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(KeyFor(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    /// <summary>The key for one entropy and scope, derived from the machine key.</summary>
    private static byte[] KeyFor(byte[]? entropy, DataProtectionScope scope)
    {
        byte[] info = [(byte)scope, .. entropy ?? []];
        return HMACSHA256.HashData(MachineKey(), info);
    }

    private static byte[] MachineKey()
    {
        lock (Gate)
        {
            if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
            string dir = Path.GetDirectoryName(KeyFile)!;
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            using (var fs = new FileStream(KeyFile, new FileStreamOptions
                   { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                     UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                fs.Write(key);
            return key;
        }
    }
}
