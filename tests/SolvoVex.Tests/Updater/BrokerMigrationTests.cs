/*
 * Checks BrokerMigrationSecurity with the test key: a signed notice verifies for the broker it
 * moves away from with minimum sequence 3, and is refused for another authority or with minimum
 * sequence 4.
 */
using JetUpdater;

namespace SolvoVex.Tests;

public sealed class UpdaterBrokerMigrationTests
{
    private static BrokerMigrationV1 Notice()
    {
        // Published five minutes ago and expiring 30 days later, so the notice is inside its
        // window when the tests run.
        var published = DateTimeOffset.UtcNow.AddMinutes(-5);
        return new BrokerMigrationV1(1, "solvovex", "stable", "win-x64", Guid.NewGuid(), 4,
            "https://old-broker.example.test/", "https://new-broker.example.test:8443/", published, published.AddDays(30), 1);
    }

    [Fact]
    public void SignedNoticeVerifiesForItsAuthority()
    {
        var notice = Notice();
        var envelope = BrokerMigrationSecurity.Sign(notice, UpdaterTestKit.Key);

        // The authority is given without the notice's trailing slash and still matches.
        Assert.Equal(notice, BrokerMigrationSecurity.Verify(envelope, UpdaterTestKit.Trust(), DateTimeOffset.UtcNow, 3, "https://old-broker.example.test"));
        // EnvelopeHash yields a 64-character string.
        Assert.Equal(64, BrokerMigrationSecurity.EnvelopeHash(envelope).Length);
    }

    [Theory]
    [InlineData("https://other-broker.example.test/", 0L)]
    [InlineData("https://old-broker.example.test/", 4L)]
    public void NoticeForAnotherAuthorityOrAnOldSequenceIsRefused(string authority, long minimumSequence)
    {
        var envelope = BrokerMigrationSecurity.Sign(Notice(), UpdaterTestKit.Key);

        Assert.Throws<InvalidDataException>(() =>
            BrokerMigrationSecurity.Verify(envelope, UpdaterTestKit.Trust(), DateTimeOffset.UtcNow, minimumSequence, authority));
    }
}
