/*
 * Shared helpers for the extension tests. They load the development publisher key from a PEM file
 * beside this source, write a signed package into a temporary folder, and run the service's entry
 * point in-process with its console captured. They also start StandInBroker over HTTPS loopback
 * and build settings plus a backend whose device key lives in memory. The URL from
 * StartBrokerAsync feeds Settings, and RdpExtensionMemoryStore keeps those settings in memory as
 * the settings store. RunMain swaps the process-wide console, so tests that call it belong to the
 * non-parallel collection declared here.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

/// <summary>Tests that swap the process console run one at a time.</summary>
[CollectionDefinition("RdpExtensionConsole", DisableParallelization = true)]
public sealed class RdpExtensionConsoleCollection;

internal static class RdpExtensionTestKit
{
    /// <summary>
    /// CallerFilePath is filled in at compile time, so the key is looked up next to this source
    /// file's path on the build machine, not in the test output folder.
    /// </summary>
    private static string DataPath([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "Data", "package-development-key.pem");

    /// <summary>The private half of the development publisher key the service ships.</summary>
    internal static RSA DevelopmentKey()
    {
        // The caller owns the returned key and must dispose it, as SignedPackage does with using.
        var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(DataPath()));
        return key;
    }

    /// <summary>Writes a small signed package: two payload files, manifest.json and its signature.</summary>
    internal static string SignedPackage()
    {
        var root = Directory.CreateTempSubdirectory("rdpext-package-").FullName;
        var files = new List<object>();
        foreach (var (name, text) in new[] { ("Service/SolvoVex.RdpExtension.Service.dll", "service"), ("Manager/SolvoVex.RdpExtension.Manager.dll", "manager") })
        {
            var bytes = Encoding.UTF8.GetBytes("Synthetic test only " + text);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name))!);
            File.WriteAllBytes(Path.Combine(root, name), bytes);
            // Each manifest entry records the relative path with forward slashes, the byte count
            // and the uppercase hex SHA-256 of exactly the bytes written.
            files.Add(new { Path = name, Size = bytes.LongLength, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Product = "SolvoVexRDPExtension", Version = "0.1.6", Files = files });
        File.WriteAllBytes(Path.Combine(root, "manifest.json"), manifest);
        using var key = DevelopmentKey();
        // The PSS SHA-256 signature is computed over the exact bytes written to manifest.json, so
        // that file must not be rewritten or re-serialized afterwards.
        File.WriteAllBytes(Path.Combine(root, "manifest.signature.json"), JsonSerializer.SerializeToUtf8Bytes(
            new { Signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }));
        // The folder is returned as it is; nothing here deletes it.
        return root;
    }

    /// <summary>Runs the service's Main in-process and returns its exit code and console text.</summary>
    internal static (int ExitCode, string Output) RunMain(params string[] args)
    {
        var output = new StringWriter();
        // Both writers are saved before the swap so the finally block can put them back even when
        // Main throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        // Stdout and stderr share one writer, so the returned text interleaves both in write
        // order.
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            var main = typeof(ExtensionController).Assembly.EntryPoint!;
            // The entry point gets the string array as its single argument; an exception it throws
            // arrives wrapped in TargetInvocationException, as reflection invocation does.
            var result = main.Invoke(null, [args]);
            // An async Main yields Task<int>, which is waited on synchronously here; a synchronous
            // Main yields a boxed int.
            return (result is Task<int> task ? task.GetAwaiter().GetResult() : (int)result!, output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// Starts the stand-in broker on HTTPS loopback with a throw-away self-signed certificate,
    /// because the extension's settings accept only an https broker.
    /// </summary>
    internal static async Task<(WebApplication App, string Url)> StartBrokerAsync()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Validity starts five minutes back, so a slightly lagging clock already sees the
        // certificate as valid, and ends one hour ahead.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        var pfx = Path.Combine(Directory.CreateTempSubdirectory("rdpext-broker-").FullName, "broker.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "stand-in"));
        // Port 0 lets the OS pick a free port, turning off reload stops configuration file
        // watching, and Kestrel takes the PFX path and its password from the same arguments.
        var app = StandInBroker.Build(["--urls", "https://127.0.0.1:0", "--hostBuilder:reloadConfigOnChange", "false",
            "--Kestrel:Certificates:Default:Path", pfx, "--Kestrel:Certificates:Default:Password", "stand-in"]);
        await app.StartAsync();
        // Urls holds the bound address only after StartAsync; the trailing slash is trimmed so
        // callers can append paths.
        return (app, app.Urls.First().TrimEnd('/'));
    }

    /// <summary>
    /// Only the broker URL varies; the company comes from RdpStandIn.StandInCompany and every other
    /// value is fixed.
    /// </summary>
    internal static ExtensionSettings Settings(string brokerUrl) =>
        new(brokerUrl, RdpStandIn.StandInCompany.ToString(), 3389, false, "rdp.stand-in.test", false, true, "Desk 1");

    /// <summary>A software device key in place of the CNG key of ServiceDeviceIdentity.</summary>
    internal static ManagedExtensionBackend Backend(CancellationToken stopping)
    {
        // A 3072-bit in-memory RSA key; its SubjectPublicKeyInfo goes into the metadata as base64
        // next to its uppercase hex SHA-256.
        var key = RSA.Create(3072);
        var spki = key.ExportSubjectPublicKeyInfo();
        var identity = new ServiceIdentityMetadata("SolvoVexRDPExtension.Device.v1", "Microsoft Software Key Storage Provider",
            Convert.ToBase64String(spki), Convert.ToHexString(SHA256.HashData(spki)), HostLocator.Create());
        // Enrolment state shared by Load and the delegate handed to the backend; it stays false
        // until Load runs once with requireExisting false.
        var recorded = false;
        var parameters = key.ExportParameters(true);
        ServiceIdentityMetadata Load(bool requireExisting)
        {
            // Example: Load(true) before any Load(false) throws NotEnrolled; after one
            // Load(false), Load(true) returns the same metadata.
            if (requireExisting && !recorded) throw new CryptographicException("NotEnrolled");
            recorded = true;
            return identity;
        }
        RSA Open(ServiceIdentityMetadata _)
        {
            // Each call builds a new RSA from the exported private parameters, so disposing one
            // copy leaves the others and the original key usable.
            var copy = RSA.Create();
            copy.ImportParameters(parameters);
            return copy;
        }
        return new ManagedExtensionBackend(stopping, () => recorded, Load, Open, allowUntrustedLanCertificate: true);
    }
}

internal sealed class RdpExtensionMemoryStore(ExtensionSettings settings) : IExtensionSettingsStore
{
    /// <summary>
    /// Starts as the constructor's settings; Save replaces it, and tests read the saved value back
    /// here.
    /// </summary>
    internal ExtensionSettings Current { get; private set; } = settings;
    public ExtensionSettings Load() => Current;
    public void Save(ExtensionSettings settings) => Current = settings;
}
