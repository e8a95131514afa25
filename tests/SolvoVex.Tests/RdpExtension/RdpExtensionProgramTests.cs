/*
 * Runs the RDP extension program's Main through RdpExtensionTestKit.RunMain and checks exit codes
 * and console markers. A signed package verifies and then commits a receipt that names its
 * version. An altered or missing file, a removed signature or an edited manifest is rejected with
 * exit code 2 and leaves no receipt. The service and update-control modes are refused off Windows.
 */
using SolvoVex.RdpExtension.Windows;

namespace SolvoVex.Tests;

/// <summary>
/// xUnit runs tests in the same named collection one after another, not in parallel.
/// </summary>
[Collection("RdpExtensionConsole")]
public sealed class RdpExtensionProgramTests
{
    [Fact]
    public void RdpExtensionSignedPackageVerifiesAndCommitsReceipt()
    {
        var package = RdpExtensionTestKit.SignedPackage();

        var verified = RdpExtensionTestKit.RunMain("--verify-update-package", package);
        // The commit runs against the same package that was just verified, and writes the receipt
        // file checked below.
        var committed = RdpExtensionTestKit.RunMain("--commit-update-package", package);

        Assert.Equal((0, "PACKAGE_TRUST_OK"), (verified.ExitCode, verified.Output.Trim()));
        Assert.Equal((0, "PACKAGE_RECEIPT_OK"), (committed.ExitCode, committed.Output.Trim()));
        Assert.Contains("\"Version\":\"0.1.6\"", File.ReadAllText(Path.Combine(package, ExtensionPackageTrust.ReceiptFile)));
    }

    [Theory]
    [InlineData("--verify-update-package", "altered", "PACKAGE_TRUST_REJECTED")]
    [InlineData("--verify-update-package", "missing", "PACKAGE_TRUST_REJECTED")]
    [InlineData("--verify-update-package", "unsigned", "PACKAGE_TRUST_REJECTED")]
    [InlineData("--verify-update-package", "manifest", "PACKAGE_TRUST_REJECTED")]
    [InlineData("--commit-update-package", "altered", "PACKAGE_RECEIPT_REJECTED")]
    public void RdpExtensionDamagedPackageIsRejected(string command, string damage, string marker)
    {
        var package = RdpExtensionTestKit.SignedPackage();
        var service = Path.Combine(package, "Service", "SolvoVex.RdpExtension.Service.dll");
        // Each case damages one thing: a listed file's content, the file itself, the signature
        // file, or the manifest after signing.
        switch (damage)
        {
            case "altered": File.WriteAllText(service, "Synthetic test only servicf"); break;
            case "missing": File.Delete(service); break;
            case "unsigned": File.Delete(Path.Combine(package, "manifest.signature.json")); break;
            // A manifest edited after signing no longer matches its signature.
            case "manifest": File.WriteAllText(Path.Combine(package, "manifest.json"), File.ReadAllText(Path.Combine(package, "manifest.json")).Replace("0.1.6", "0.1.7")); break;
        }

        var result = RdpExtensionTestKit.RunMain(command, package);

        Assert.Equal((2, marker), (result.ExitCode, result.Output.Trim()));
        // A rejected package must not gain a receipt, whichever command refused it.
        Assert.False(File.Exists(Path.Combine(package, ExtensionPackageTrust.ReceiptFile)));
    }

    [Theory]
    [InlineData("--service")]
    [InlineData("--update-control")]
    public void RdpExtensionServiceModesAreRefusedOffWindows(string mode)
    {
        // On Windows these modes start the service or the pipe bridge instead.
        if (OperatingSystem.IsWindows()) return;

        var result = RdpExtensionTestKit.RunMain(mode);

        Assert.Equal(2, result.ExitCode);
        Assert.Contains("installed Windows service only", result.Output);
    }
}
