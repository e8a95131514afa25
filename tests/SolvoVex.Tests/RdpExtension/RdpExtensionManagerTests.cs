using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Manager;
using SolvoVex.RdpExtension.Windows;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

public sealed class RdpExtensionManagerTests
{
    [Fact]
    public async Task ManagerEnrollsAndRenamesThroughServiceController()
    {
        var (broker, url) = await RdpExtensionTestKit.StartBrokerAsync();
        await using var _ = broker;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var store = new RdpExtensionMemoryStore(new ExtensionSettings());
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(stop.Token));
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { BaseAddress = new Uri(url) };
        // Returns a sign-in delegate that sends the given token as a bearer header and
        // deserializes the profile, throwing on any non-success status.
        Func<CancellationToken, Task<ManagementProfile>> SignIn(string token) => async ct =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/management/profile") { Headers = { Authorization = new("Bearer", token) } };
            using var response = await http.SendAsync(request, ct);
            return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<ManagementProfile>(ct))!;
        };
        var input = RdpExtensionTestKit.Settings(url) with { CompanyId = "" };

        // A plain member administers no company, so nothing reaches the service.
        var refused = await Assert.ThrowsAsync<EnrollmentInputException>(() => EnrollmentWorkflow.EnrollAsync(input, SignIn(RdpStandIn.MemberToken), controller.HandleAsync, () => RdpStandIn.MemberToken, stop.Token));
        var (settings, enrolled) = await EnrollmentWorkflow.EnrollAsync(input, SignIn(RdpStandIn.AdminToken), controller.HandleAsync, () => RdpStandIn.AdminToken, stop.Token);
        // The rename passes the settings the enroll just stored, with a padded name that is stored
        // trimmed. Enabled stays true afterwards.
        var renamed = await EnrollmentWorkflow.RenameAsync(store.Current, " Desk 2 ", SignIn(RdpStandIn.AdminToken), controller.HandleAsync, () => RdpStandIn.AdminToken, stop.Token);

        Assert.Equal("CompanyAdminRequired", refused.Code);
        Assert.Equal(("Ok", RdpStandIn.StandInCompany.ToString()), (enrolled.Code, settings.CompanyId));
        Assert.Equal(("Ok", "Desk 2", true), (renamed.Code, store.Current.DeviceName, store.Current.Enabled));
    }

    [Fact]
    public async Task ManagerEnrollmentNamesTheStageAServiceTimeoutStopped()
    {
        var profile = new ManagementProfile("u", "a@b.invalid", [new OrganizationInfo(RdpStandIn.StandInCompany, "Company", "Owner")]);

        // The service call throws a pipe timeout on first use. The resulting code names
        // ServiceConfigure as the interrupted stage and Timeout as the cause.
        var error = await Assert.ThrowsAsync<EnrollmentInterruptedException>(() => EnrollmentWorkflow.EnrollAsync(
            RdpExtensionTestKit.Settings("https://127.0.0.1:1"), _ => Task.FromResult(profile),
            (_, _) => throw new ExtensionPipeTimeoutException(), () => "token", CancellationToken.None));

        Assert.Equal("EnrollmentServiceConfigure:Timeout", error.Code);
    }

    /// <summary>A package folder as the Manager installs it, signed with the development key.</summary>
    private static string SignedPackage(string root)
    {
        // Four files each for Service and Manager, four for the Agent, and five runtime files give
        // 17, the count asserted after verification.
        var names = new List<string>();
        foreach (var part in new[] { "Service", "Manager" })
            foreach (var extension in new[] { "exe", "dll", "deps.json", "runtimeconfig.json" }) names.Add($"{part}/SolvoVex.RdpExtension.{part}.{extension}");
        foreach (var extension in new[] { "exe", "dll", "deps.json", "runtimeconfig.json" }) names.Add($"Agent/SolvoVex.RdpFiles.Agent.{extension}");
        names.AddRange(["runtime/dotnet.exe", "runtime/host/fxr/10.0.0/hostfxr.dll", "runtime/shared/Microsoft.NETCore.App/10.0.0/coreclr.dll",
            "runtime/shared/Microsoft.NETCore.App/10.0.0/hostpolicy.dll", "runtime/shared/Microsoft.WindowsDesktop.App/10.0.0/PresentationFramework.dll"]);
        var files = names.Select(name =>
        {
            var bytes = Encoding.UTF8.GetBytes("Synthetic test only " + name);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name))!);
            File.WriteAllBytes(Path.Combine(root, name), bytes);
            // Each manifest entry records the relative path, the byte length and an upper-case hex
            // SHA-256 of the file as written.
            return new { Path = name, Size = bytes.LongLength, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        }).ToArray();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Product = "SolvoVexRDPExtension", Version = "0.1.6", Files = files });
        File.WriteAllBytes(Path.Combine(root, "manifest.json"), manifest);
        using var key = RdpExtensionTestKit.DevelopmentKey();
        // The signature covers the exact serialized manifest bytes, using SHA-256 with PSS
        // padding, and is stored as Base64 in a JSON object.
        File.WriteAllBytes(Path.Combine(root, "manifest.signature.json"), JsonSerializer.SerializeToUtf8Bytes(
            new { Signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }));
        return root;
    }

    [Fact]
    public async Task ManagerDetectsAndVerifiesSignedPackageAndRefusesAlteredFile()
    {
        var parent = Directory.CreateTempSubdirectory("rdpext-manager-").FullName;
        var root = SignedPackage(Path.Combine(parent, "package"));

        var package = await ManagerUpdate.VerifyAsync(root);
        Assert.Equal((Path.GetFullPath(root), "0.1.6", 17), (package.Root, package.Version, package.Files.Count));
        // DetectPackageRoot resolves the same root whether given the folder above the package or
        // the Manager folder inside it.
        Assert.Equal(root, ManagerUpdate.DetectPackageRoot(parent));
        Assert.Equal(root, ManagerUpdate.DetectPackageRoot(Path.Combine(root, "Manager")));

        // Rewriting one listed file changes its size and hash, so verification must throw.
        File.WriteAllText(Path.Combine(root, "Agent", "SolvoVex.RdpFiles.Agent.dll"), "Synthetic test only altered");
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagerUpdate.VerifyAsync(root));
    }

    [Fact]
    public async Task ManagerUpdateSelfTestPassesItsChecksUpToItsWindowsSteps()
    {
        var output = Directory.CreateTempSubdirectory("rdpext-update-self-test-").FullName;

        var exitCode = await ManagerUpdateSelfTest.RunAsync(output);

        var result = File.ReadAllText(Path.Combine(output, "result.txt"));
        // Off Windows the run ends at its first Windows step, the helper's runtime\dotnet.exe path; every check before it passed.
        if (OperatingSystem.IsWindows()) Assert.True(exitCode == 0, result);
        else Assert.StartsWith("System.InvalidOperationException: structured literal arguments and private host", result);
    }

    [Theory]
    [InlineData("0.1.6.0", "0.1.6", "Repair")]
    [InlineData("0.1.7", "0.1.6", "Downgrade")]
    [InlineData("0.1.6", "0.1.7", "Update")]
    [InlineData("unknown", "0.1.7", "Update")]
    public void ManagerPlansOperationFromVersions(string installed, string proposed, string operation) =>
        Assert.Equal(operation, ManagerUpdate.VersionChange(installed, proposed));

    /// <summary>
    /// Success needs exit code 0, success true and rolledBack false, and not brokerReady false.
    /// Pending holds for exit 0 when brokerState is Connecting, or when code is
    /// registrationPending.
    /// </summary>
    [Theory]
    [InlineData(0, "{\"success\":true,\"failed\":false,\"rolledBack\":false}", true, false)]
    [InlineData(0, "{\"success\":true,\"failed\":false,\"rolledBack\":false,\"brokerReady\":false,\"brokerState\":\"Connecting\"}", false, true)]
    [InlineData(0, "{\"success\":true,\"failed\":false,\"rolledBack\":false,\"brokerReady\":false,\"brokerState\":\"DisabledOrUnconfigured\"}", false, false)]
    [InlineData(0, "{\"success\":false,\"failed\":false,\"rolledBack\":false,\"code\":\"registrationPending\"}", false, true)]
    [InlineData(0, "{\"success\":true,\"failed\":false,\"rolledBack\":true}", false, false)]
    [InlineData(1, "{\"success\":true,\"failed\":false,\"rolledBack\":false}", false, false)]
    public void ManagerReadsHelperResult(int exitCode, string json, bool successful, bool pending) =>
        Assert.Equal((successful, pending), (ManagerUpdate.SuccessfulResult(exitCode, json), ManagerUpdate.BrokerRegistrationPending(exitCode, json)));

    [Fact]
    public void ManagerHelperStartRedirectsWhatRunProcessReads()
    {
        var start = ManagerUpdate.HelperStart("stage", 42, ManagerInstallMode.Install, "de");

        Assert.True(start.RedirectStandardOutput && start.RedirectStandardError);
        // Skip(1) drops the first argument; the rest must be the helper flag, staging folder,
        // process id, mode and culture, in that order.
        Assert.Equal(["--update-helper", "stage", "42", "Install", "de"], start.ArgumentList.Skip(1));
    }

    [Fact]
    public void ManagerLogKeepsOnlyFixedEnrollmentCodes()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory("rdpext-log-").FullName, "manager.log");
        var diagnostics = new ManagerDiagnostics(log);

        // An enrollment exception is logged with category interrupted and a reason built from its
        // stage. The free-form code on the second record is dropped, leaving category none and no
        // reason key.
        diagnostics.Write(ManagerDiagnosticEvent.ManagerEnrollmentFailed, new EnrollmentInterruptedException(EnrollmentStage.RdpProvision, new OperationCanceledException(), default));
        diagnostics.Write(ManagerDiagnosticEvent.ManagerEnrollmentFinished, code: "EnrollmentUnknown:Timeout");

        var records = File.ReadAllLines(log).Select(ManagerDiagnosticExport.Sanitize).ToArray();
        Assert.Equal(("interrupted", "EnrollmentRdpProvision", "EnrollmentRdpProvision:Interrupted"), (records[0]!["cat"], records[0]!["phase"], records[0]!["reason"]));
        Assert.Equal("none", records[1]!["cat"]);
        Assert.False(records[1]!.ContainsKey("reason"));
    }

    /// <summary>
    /// Sanitize parses the timestamp prefix into a time key and keeps only allowed fields. Null
    /// http_status, session_correlation, errors and email are dropped, while 503 is kept. For a
    /// Launched record, a LeaseFailed record whose reason holds an address, and non-JSON input, it
    /// returns null.
    /// </summary>
    [Theory]
    [InlineData("{\"component\":\"rdp_extension\",\"operation\":\"TunnelTerminated\",\"session_correlation\":\"0123456789ab\",\"failure_reason\":\"RemoteStreamClosed\",\"relay\":\"unspecified\",\"http_status\":null,\"stage\":\"None\",\"errors\":[]}", "component,failure_reason,operation,relay,stage,time")]
    [InlineData("{\"component\":\"rdp_extension\",\"operation\":\"DirectFallback\",\"failure_reason\":\"no_direct_path\",\"relay\":\"direct\",\"http_status\":503}", "component,failure_reason,http_status,operation,relay,time")]
    [InlineData("{\"component\":\"rdp_extension\",\"operation\":\"Launched\",\"failure_reason\":\"none\"}", null)]
    [InlineData("{\"component\":\"rdp_extension\",\"operation\":\"LeaseFailed\",\"failure_reason\":\"user@example.invalid\"}", null)]
    [InlineData("{\"src\":\"rdp_extension_manager\",\"op\":\"ManagerSaveFailed\",\"cat\":\"io_failure\",\"email\":\"user@example.invalid\"}", "cat,op,src,time")]
    [InlineData("not json", null)]
    public void ManagerExportSanitizeKeepsOnlyAllowedFields(string json, string? fields)
    {
        var record = ManagerDiagnosticExport.Sanitize("2026-01-02T03:04:05.0000000+00:00 " + json);

        // Keys are compared as an ordinal-sorted comma list, so the order they are stored in does
        // not matter.
        Assert.Equal(fields, record is null ? null : string.Join(',', record.Keys.Order(StringComparer.Ordinal)));
    }
}
