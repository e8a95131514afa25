/*
 * Tests the setup program's extraction of a tar archive against a list of ReleaseFile entries
 * giving path, size and SHA-256. Destination prepares a fresh empty package folder, and
 * SelfTest.BuildArchive builds archives in memory. One test extracts the setup's embedded payload,
 * checks its manifest against the extracted files, signs it with the development key and hands it
 * to the Manager's verifier. The damage cases expect an IOException whenever the archive and the
 * list disagree. SafeRelativePath accepts only relative paths without parent steps.
 */
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using JetUpdater;
using SolvoVex.RdpExtension.Manager;
using SolvoVex.RdpExtension.Windows;
using SolvoVex.RdpExtension.Setup;
using Setup = SolvoVex.RdpExtension.Setup.Program;

namespace SolvoVex.Tests;

public sealed class RdpExtensionSetupTests
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("Synthetic content");
    /// <summary>
    /// This field hides System.IO.File, so file system calls in this class spell out
    /// System.IO.File.
    /// </summary>
    private static readonly ReleaseFile File = new("Service/content.txt", Content.Length, Convert.ToHexString(SHA256.HashData(Content)));

    private static string Destination()
    {
        var root = Path.Combine(Directory.CreateTempSubdirectory("rdpext-setup-").FullName, "package");
        // Preparing a new empty folder succeeds; the extract test shows a second call on a
        // populated folder throws.
        Setup.PrepareDestination(root, false);
        return root;
    }

    [Fact]
    public void SetupExtractsListedFiles()
    {
        var destination = Destination();
        using var archive = SelfTest.BuildArchive((File.Path, Content, TarEntryType.RegularFile));

        Setup.Extract(archive, [File], destination);

        Assert.Equal(Content, System.IO.File.ReadAllBytes(Path.Combine(destination, "Service", "content.txt")));
        Assert.Throws<IOException>(() => Setup.PrepareDestination(destination, false));
    }

    [Fact]
    public async Task SetupCarriesAPackageItsManagerVerifies()
    {
        var assembly = typeof(Setup).Assembly;
        // The file list and the archive are embedded resources of the setup assembly.
        using var list = assembly.GetManifestResourceStream("SolvoVex.RdpExtension.Setup.Payload.json")!;
        var files = System.Text.Json.JsonSerializer.Deserialize<ReleaseFile[]>(list)!;
        var destination = Destination();
        using (var archive = assembly.GetManifestResourceStream("SolvoVex.RdpExtension.Setup.Payload.tar.gz")!)
            Setup.Extract(archive, files, destination);
        var manifestBytes = System.IO.File.ReadAllBytes(Path.Combine(destination, "manifest.json"));
        var manifest = System.Text.Json.JsonSerializer.Deserialize<ExtensionPackageTrust.PackageManifest>(manifestBytes)!;

        // Every packed file but the manifest and a release signature, listed with its size and SHA-256.
        Assert.Equal("SolvoVexRDPExtension", manifest.Product);
        // The manifest lists every extracted file except names starting with "manifest.".
        Assert.Equal(files.Select(x => x.Path).Where(x => !x.StartsWith("manifest.")).Order(), manifest.Files.Select(x => x.Path).Order());
        // Each listed file must exist under the destination with a matching size and hash.
        Assert.All(manifest.Files, file => Assert.True(ReleaseSecurity.Matches(ReleaseSecurity.SafePath(destination, file.Path), file), file.Path));
        using (var key = RdpExtensionTestKit.DevelopmentKey())
            System.IO.File.WriteAllBytes(Path.Combine(destination, "manifest.signature.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new { Signature = Convert.ToBase64String(key.SignData(manifestBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }));
        // runtime/dotnet.exe comes only from a build on Windows; the manager refuses a package without it.
        if (System.IO.File.Exists(Path.Combine(destination, "runtime", "dotnet.exe")))
            Assert.Equal(manifest.Files.Length, (await ManagerUpdate.VerifyAsync(destination)).Files.Count);
        else
            Assert.Equal("Required user agent or runtime missing.", (await Assert.ThrowsAsync<InvalidDataException>(() => ManagerUpdate.VerifyAsync(destination))).Message);
    }

    [Theory]
    [InlineData("link")]
    [InlineData("escape")]
    [InlineData("duplicate")]
    [InlineData("size")]
    [InlineData("hash")]
    [InlineData("extra")]
    [InlineData("missing")]
    public void SetupRefusesArchiveThatDiffersFromItsList(string damage)
    {
        // "link" turns the entry into a symbolic link, and "extra" adds an archive entry the list
        // lacks.
        var entries = new List<(string, byte[], TarEntryType)> { (File.Path, Content, damage == "link" ? TarEntryType.SymbolicLink : TarEntryType.RegularFile) };
        ReleaseFile[] list = damage switch
        {
            "escape" => [File with { Path = "../escape" }],
            // Windows would write both names to one file.
            "duplicate" => [File, File with { Path = File.Path.ToUpperInvariant() }],
            "size" => [File with { Size = File.Size + 1 }],
            "hash" => [File with { Sha256 = new string('0', 64) }],
            "missing" => [File, new("Agent/other.txt", Content.Length, File.Sha256)],
            _ => [File]
        };
        if (damage == "extra") entries.Add(("Manager/unexpected.txt", Content, TarEntryType.RegularFile));
        using var archive = SelfTest.BuildArchive([.. entries]);

        Assert.Throws<IOException>(() => Setup.Extract(archive, list, Destination()));
    }

    [Theory]
    [InlineData("Manager/SolvoVex.RdpExtension.Manager.exe", true)]
    [InlineData("/absolute", false)]
    [InlineData("C:/drive", false)]
    [InlineData("../escape", false)]
    [InlineData("a/../b", false)]
    public void SetupAcceptsOnlyRelativePackagePaths(string path, bool accepted)
    {
        // An accepted path comes back with platform separators, as Path.Combine would join it.
        if (accepted) Assert.Equal(Path.Combine("Manager", "SolvoVex.RdpExtension.Manager.exe"), Setup.SafeRelativePath(path));
        else Assert.Throws<IOException>(() => Setup.SafeRelativePath(path));
    }
}
