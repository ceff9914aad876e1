using System.Text;
using System.Text.Json;

namespace Blocker.Core;

/// <summary>
/// The unit that crosses the untrusted channel: the payload travels as a
/// Base64 string so its bytes — and therefore its ASCII signature — are
/// preserved exactly end to end.
/// </summary>
public sealed record SignedEnvelope(string Payload, string Signature);

/// <summary>Detached ECDSA signing/verifying, shared by both sides of the
/// partner protocol so there's a single implementation to keep interoperable.</summary>
public static class Signing
{
    /// <summary>One shared instance keeps the casing identical on both sides.</summary>
    public static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    public static SignedEnvelope Sign<T>(T value, System.Security.Cryptography.ECDsa privateKey)
    {
        // Base64 over the UTF-8 JSON gives plain ASCII text, so the signed bytes match exactly on
        // both sides.
        string payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value, Json));
        // Signing the ASCII of the Base64 string, not the raw JSON, means the verifier must hash
        // the same string form.
        byte[] sig = privateKey.SignData(Encoding.ASCII.GetBytes(payload),
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        return new SignedEnvelope(payload, Convert.ToBase64String(sig));
    }

    /// <summary>Verifies with the public key and returns the decoded value,
    /// or null for anything invalid (tampered bytes, bad signature, malformed
    /// input) — callers treat null as "reject", never as an exception.</summary>
    public static T? Verify<T>(SignedEnvelope? env, System.Security.Cryptography.ECDsa publicKey)
        where T : class
    {
        // Empty fields are rejected before any decode, so they never reach the crypto call.
        if (env is null || string.IsNullOrEmpty(env.Payload) || string.IsNullOrEmpty(env.Signature))
            return null;
        try
        {
            bool sigOk = publicKey.VerifyData(Encoding.ASCII.GetBytes(env.Payload),
                Convert.FromBase64String(env.Signature),
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            if (!sigOk)
                return null;
            // The payload is decoded only after the signature checks out; a JSON "null" payload
            // also yields null.
            return JsonSerializer.Deserialize<T>(Convert.FromBase64String(env.Payload), Json);
        }
        catch (Exception ex) when (ex is FormatException or
            System.Security.Cryptography.CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Imports a Base64 SubjectPublicKeyInfo.</summary>
    public static System.Security.Cryptography.ECDsa LoadPublicKey(string spkiBase64)
    {
        // The caller owns and must dispose the returned key.
        var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return ecdsa;
    }
}
