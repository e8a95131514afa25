/*
 * Builds a fixed newline-joined upload-authorization message from a nonce, HTTP method, path and
 * content hash, signs it with RSA-PSS over SHA-256, and verifies such signatures against the
 * trusted public key. Sign and Verify both call Message, so malformed fields throw before any
 * signing or verifying.
 */
using System.Security.Cryptography;
using System.Text;

namespace JetUpdater;

/// <summary>Signs and verifies publication intent.</summary>
public static class PublicationProof
{
    public static byte[] Message(string nonce, string method, string path, string hash)
    {
        // Nonce and hash must be exactly 64 hex digits and the method only POST or PUT. Refusing
        // control characters in the path keeps it from adding lines to the message.
        if (nonce.Length != 64 || !nonce.All(Uri.IsHexDigit) || hash.Length != 64 || !hash.All(Uri.IsHexDigit)
            || method is not ("POST" or "PUT") || !path.StartsWith('/') || path.Any(char.IsControl))
            throw new InvalidDataException("Invalid publication proof.");
        // Upper-casing the hash makes "ab…" and "AB…" produce the same signed bytes.
        return Encoding.UTF8.GetBytes($"JETUPDATER_UPLOAD_V1\n{nonce}\n{method}\n{path}\n{hash.ToUpperInvariant()}");
    }

    public static string Sign(RSA key, string nonce, string method, string path, string hash)
        => Convert.ToBase64String(key.SignData(Message(nonce, method, path, hash), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    public static void Verify(UpdateTrust trust, string signature, string nonce, string method, string path, string hash)
    {
        using var rsa = RSA.Create();
        var key = Convert.FromBase64String(trust.PublicKey);
        rsa.ImportSubjectPublicKeyInfo(key, out var read);
        // The key must be at least 3072 bits, with no bytes after the key structure.
        if (read != key.Length || rsa.KeySize < 3072 || !rsa.VerifyData(Message(nonce, method, path, hash), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Publication authorization failed.");
    }
}

public sealed record PublicationPlan(bool Published, string[] Missing);
