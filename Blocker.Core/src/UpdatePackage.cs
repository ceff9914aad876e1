using System.IO.Compression;
using System.Security.Cryptography;

namespace Blocker.Core;

/// <summary>
/// Self-update packaging/verification. The release tool signs the publish
/// folder; the agent verifies the download with the key embedded as the
/// update.public.pem resource.
/// </summary>
public static class UpdatePackage
{
    public const string VersionFile = "version.txt";
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes.
    /// </summary>
    public const long MaxBytes = 2L << 30; // 2 GiB

    /// <summary>The compiled-in release P-256 public key, or null when the
    /// resource is absent (then updates are unavailable).</summary>
    public static string? BuiltInPublicKey()
    {
        using Stream? s = typeof(UpdatePackage).Assembly
            .GetManifestResourceStream("update.public.pem");
        if (s is null)
            return null;
        using StreamReader r = new(s);
        string pem = r.ReadToEnd();
        // A blank resource is treated like a missing one, so updates stay unavailable.
        return string.IsNullOrWhiteSpace(pem) ? null : pem;
    }

    /// <summary>Detached ECDSA-P256 signature (base64) over the whole file,
    /// PEM PKCS#8 private key.</summary>
    public static string Sign(Stream package, string privateKeyPem)
    {
        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // Signs from the stream's current position to its end; rewind it first to cover the whole
        // file.
        return Convert.ToBase64String(ecdsa.SignData(package, HashAlgorithmName.SHA256));
    }

    /// <summary>False for a bad/foreign signature or malformed key text.</summary>
    public static bool Verify(Stream package, string signatureBase64, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyPem))
            return false;
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature text is trimmed so a trailing newline from a signature file does not
            // break Base64 decoding.
            return ecdsa.VerifyData(package, Convert.FromBase64String(signatureBase64.Trim()),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>version.txt inside the package, or null if absent/unparsable.</summary>
    public static Version? ReadVersion(Stream package)
    {
        try
        {
            using ZipArchive zip = new(package, ZipArchiveMode.Read, leaveOpen: true);
            ZipArchiveEntry? entry = zip.GetEntry(VersionFile);
            if (entry is null)
                return null;
            using StreamReader r = new(entry.Open());
            return Version.TryParse(r.ReadToEnd().Trim(), out Version? v) ? v : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>version.txt in an install folder, or 0.0 if absent/unparsable.</summary>
    public static Version InstalledVersion(string dir)
    {
        try
        {
            // 0.0 sorts below any real version, so any package counts as newer than a missing
            // install.
            return Version.TryParse(File.ReadAllText(Path.Combine(dir, VersionFile)).Trim(), out Version? v)
                ? v : new Version(0, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Version(0, 0);
        }
    }

    /// <summary>Extracts with the zip-slip guard. Extract all entries and
    /// delete only obsolete known files afterward.</summary>
    public static void Extract(Stream package, string targetDir)
    {
        // The trailing separator makes the prefix check reject a sibling like "app2" when the
        // target is "app".
        string full = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(full);
        using ZipArchive zip = new(package, ZipArchiveMode.Read, leaveOpen: true);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Full-path prefix guard (not just a trailing "..").
            string dest = Path.GetFullPath(Path.Combine(full, entry.FullName));
            // The case-insensitive comparison matches Windows path semantics.
            if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Bad package entry");
            // Entries ending in a slash are directories and carry no file data.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(dest);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Existing files are overwritten in place; files absent from the package are kept.
            entry.ExtractToFile(dest, overwrite: true);
        }
        // Cleanup runs only after every entry extracted; a bad entry throws first and skips it.
        RemoveObsolete(full);
    }

    // Known historical files; add future deletions to this list without
    // changing extraction to destructive directory cleanup.
    public static void RemoveObsolete(string installDir)
    {
        foreach (string rel in new[]
        {
            Path.Combine("models", "nsfw.onnx"),
            Path.Combine("models", "sexy.onnx"),
        })
        {
            try
            {
                // File.Delete does nothing for a missing file, so running this repeatedly is fine.
                File.Delete(Path.Combine(installDir, rel));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
