/*
 * Tests that a video provider package loader refuses a manifest when one check fails, and reports
 * which check through an error code. Each case writes a small assembly, a JSON manifest carrying
 * the assembly's SHA-256, and an RSA-PSS signature into a fresh temp folder. It then builds a
 * one-entry allowlist policy from those values. The fault parameter alters exactly one input: the
 * signing key, the expected manifest hash, or the allowlisted manifest path. In the "none" case no
 * input is altered, and the loader still refuses, with runtime_architecture.
 */
using System.Security.Cryptography;
using System.Text;
using SolvoVex.Video.ProviderLoading;

namespace SolvoVex.Tests;

public sealed class ProviderLoadingTests
{
    [Theory]
    [InlineData("unsigned", "manifest_signature")]
    [InlineData("hash", "manifest_hash")]
    [InlineData("policy", "not_allowlisted")]
    [InlineData("none", "runtime_architecture")]
    public void ProviderLoading_RefusesManifestsThatFailThePolicy(string fault, string errorCode)
    {
        // A GUID-named folder keeps parallel runs from sharing files, and the finally block
        // removes it.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "providerloading-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // Local helper that writes the bytes and returns the full path, so each path passed to
            // the policy is the exact file on disk.
            string Write(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }
            var assembly = Write("provider.dll", [0x4D, 0x5A, 1, 2, 3]);
            var assemblySha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(assembly)));
            var manifestBytes = Encoding.UTF8.GetBytes(
                $$"""{"providerId":"test.provider","packageVersion":"1.0.0","factoryType":"Test.Factory","assemblyFile":"provider.dll","assemblySha256":"{{assemblySha}}","nativeAssets":[]}""");
            var manifest = Write("manifest.json", manifestBytes);
            using var publisher = RSA.Create(2048);
            using var other = RSA.Create(2048);
            // For "unsigned" the manifest is signed with a second key, while the policy still
            // carries the publisher's public key, so the signature check fails.
            var signer = fault == "unsigned" ? other : publisher;
            var signature = Write("manifest.sig", signer.SignData(manifestBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
            // For "hash" the expected digest is a well-formed 64-character hex string that does
            // not equal the real manifest digest.
            var manifestSha = fault == "hash" ? new string('A', 64) : Convert.ToHexString(SHA256.HashData(manifestBytes));
            // For "policy" the allowlist entry names a manifest path other than the one loaded, so
            // the manifest is not on the allowlist.
            var allowedManifest = fault == "policy" ? Path.Combine(folder, "other.json") : manifest;
            var policy = new VideoProviderLoadPolicy(true, [new AllowedVideoProvider("test.provider", allowedManifest, signature, assembly,
                "Test.Factory", "1.0.0", manifestSha, assemblySha, publisher.ExportSubjectPublicKeyInfo(), new string('B', 64))]);

            var refused = Assert.Throws<ProviderLoadException>(() => new VideoProviderPackageLoader(policy).Load(manifest));
            Assert.Equal(errorCode, refused.ErrorCode);
        }
        finally
        {
            // Recursive delete also runs when an assertion throws, so failed cases leave no temp
            // folders behind.
            Directory.Delete(folder, true);
        }
    }
}
