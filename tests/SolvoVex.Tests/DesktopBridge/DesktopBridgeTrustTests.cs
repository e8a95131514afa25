/*
 * Checks that ValidateClaim accepts a release only when its channel and signing key match the
 * anchor. It then returns the 32-byte digest of the desktop executable's single entry.
 */
using System.Security.Cryptography;
using JetUpdater;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopBridge;

public sealed class DesktopBridgeTrustTests
{
    const string Desktop = "payload/client/SolvoVex.Desktop.exe";
    /// <summary>
    /// 64 hex characters, which decode to 32 bytes.
    /// </summary>
    static readonly string Digest = new('a', 64);

    /// <summary>
    /// Each release names a next source that an installation may have moved to.
    /// </summary>
    static Release Release(params ReleaseFile[] files) =>
        new("solvovex", "stable", "win-x64", 1, "1.0.1", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), 1, "", files,
            "https://next.test/");

    [Fact]
    public void BridgeTrust_TakesTheSignedDigestOfExactlyTheDesktop()
    {
        var anchor = UpdaterTestKit.Trust();
        // Other files in the release are ignored; the result is the desktop entry's hex digest as
        // bytes.
        var digest = DotNetDesktopBridgeTrust.ValidateClaim(anchor, anchor,
            Release(new ReleaseFile("payload/client/other.dll", 5, new string('b', 64)), new ReleaseFile(Desktop, 10, Digest)));
        Assert.Equal(Convert.FromHexString(Digest), digest);
        // An installation moved to the release's next source still belongs to it.
        Assert.Equal(32, DotNetDesktopBridgeTrust.ValidateClaim(anchor, anchor with { Source = "https://next.test/" },
            Release(new ReleaseFile(Desktop, 10, Digest))).Length);
    }

    [Fact]
    public void BridgeTrust_RefusesAnotherChannelKeyOrAnUnclearDesktop()
    {
        var anchor = UpdaterTestKit.Trust();
        using var other = RSA.Create(2048);
        // A different channel or a different signing key raises CryptographicException.
        Assert.Throws<CryptographicException>(() => DotNetDesktopBridgeTrust.ValidateClaim(anchor, anchor with { Channel = "beta" },
            Release(new ReleaseFile(Desktop, 10, Digest))));
        Assert.Throws<CryptographicException>(() => DotNetDesktopBridgeTrust.ValidateClaim(anchor,
            UpdaterTestKit.Trust(key: other), Release(new ReleaseFile(Desktop, 10, Digest))));
        // Two desktop entries, or one of size 0, leave the claim unclear and raise
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgeTrust.ValidateClaim(anchor, anchor,
            Release(new ReleaseFile(Desktop, 10, Digest), new ReleaseFile(Desktop, 10, Digest))));
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgeTrust.ValidateClaim(anchor, anchor,
            Release(new ReleaseFile(Desktop, 0, Digest))));
    }
}
