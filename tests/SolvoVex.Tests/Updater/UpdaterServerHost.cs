/*
 * Hosts a real update server for tests and hands out HTTP clients that accept only its throwaway
 * certificate. StartAsync creates the repository folder and the certificate, starts the server,
 * and then writes trust.json from the address the server actually bound. StartAsync must therefore
 * finish before Trust, Handler or Client are used. NonceAsync and SendSignedAsync let tests build
 * publish requests by hand, with any nonce, hash and key they choose.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using JetUpdater;
using JetUpdater.Server;
using Microsoft.AspNetCore.Builder;

namespace SolvoVex.Tests;

/// <summary>
/// Runs the update server in-process on https://127.0.0.1 with a port of its choosing and a
/// self-signed certificate; the repository's trust.json names that address as the source.
/// </summary>
internal sealed class UpdaterServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// SHA-256 hex of the server certificate, the only certificate Handler's callback accepts.
    /// </summary>
    private readonly string _certificateHash;

    private UpdaterServerHost(WebApplication app, string repository, UpdateTrust trust, string certificateHash)
    {
        _app = app;
        Repository = repository;
        Trust = trust;
        _certificateHash = certificateHash;
    }

    public string Repository { get; }
    public UpdateTrust Trust { get; }

    public static async Task<UpdaterServerHost> StartAsync()
    {
        var repository = UpdaterTestKit.TempDirectory();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The certificate is valid from a day before now to a day after, so small clock
        // differences don't make it not yet valid or expired.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(UpdaterTestKit.TempDirectory(), "server.pfx");
        // Kestrel loads the certificate from this PKCS#12 file with the password given below; its
        // hash is taken at the return, before the using disposes the certificate.
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pkcs12, "test"));
        // Port 0 lets the operating system pick a free port, and the Warning log level keeps test
        // output quiet.
        var app = UpdateServer.Create([
            "--urls", "https://127.0.0.1:0", "--repository", repository,
            "--Kestrel:Certificates:Default:Path", pfx, "--Kestrel:Certificates:Default:Password", "test",
            "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        var trust = UpdaterTestKit.Trust(app.Urls.Single().TrimEnd('/') + "/");
        // trust.json holds an array, here with this single trust.
        File.WriteAllBytes(Path.Combine(repository, "trust.json"), JsonSerializer.SerializeToUtf8Bytes(new[] { trust }, ReleaseSecurity.Json));
        return new UpdaterServerHost(app, repository, trust, certificate.GetCertHashString(HashAlgorithmName.SHA256));
    }

    /// <summary>Trusts exactly the server's certificate.</summary>
    public HttpMessageHandler Handler() => new HttpClientHandler
    {
        AllowAutoRedirect = false,
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString(HashAlgorithmName.SHA256) == _certificateHash,
    };

    /// <summary>
    /// The client owns its handler and disposes it with itself, so each call builds a fresh one.
    /// </summary>
    public HttpClient Client() => new(Handler()) { BaseAddress = new Uri(Trust.Source) };

    public async Task<string> NonceAsync()
    {
        using var http = Client();
        // The challenge path names the same product, channel and platform as UpdaterTestKit.Trust;
        // the body is empty.
        using var response = await http.PostAsync("api/update-publish/solvovex/stable/win-x64/challenge", new ByteArrayContent([]));
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync()).RootElement.GetProperty("nonce").GetString()!;
    }

    /// <summary>Sends one publish request signed the way PublicationClient signs it.</summary>
    public async Task<HttpStatusCode> SendSignedAsync(HttpMethod method, string relative, byte[] body, string hash, RSA key, string? nonce = null)
    {
        // A fresh nonce is fetched unless one is passed in, which lets a test reuse an earlier
        // nonce.
        nonce ??= await NonceAsync();
        using var http = Client();
        var uri = new Uri(new Uri(Trust.Source), relative);
        using var request = new HttpRequestMessage(method, uri) { Content = new ByteArrayContent(body) };
        request.Headers.Add("X-JetUpdater-Nonce", nonce);
        // The hash is sent and signed as given, never computed from body, so a test can pair any
        // body with any hash.
        request.Headers.Add("X-JetUpdater-Hash", hash);
        // The signed path is the unescaped absolute path of the target, so relative api/x under
        // the source is signed as /api/x.
        request.Headers.Add("X-JetUpdater-Signature", PublicationProof.Sign(key, nonce, method.Method, Uri.UnescapeDataString(uri.AbsolutePath), hash));
        using var response = await http.SendAsync(request);
        // The status is returned rather than checked, so tests can assert refusals.
        return response.StatusCode;
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
