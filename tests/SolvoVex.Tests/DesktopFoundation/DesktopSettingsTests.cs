using SolvoVex.Desktop;

namespace SolvoVex.Tests;

public sealed class DesktopSettingsTests
{
    [Fact]
    public void SettingsSurviveASaveAndLoad()
    {
        var root = Directory.CreateTempSubdirectory("solvovex-settings-").FullName;
        try
        {
            // Assert.Equal below compares the loaded settings to these field by field.
            var saved = new ClientSettings("https://broker.test:9443", true, "/shots", "/videos", "de");
            saved.Save(root);
            Assert.Equal(saved, ClientSettings.Load("en", root));
        }
        finally { Directory.Delete(root, true); }
    }

    [Theory]
    [InlineData("https://203.0.113.10:8443", ClientSettings.DefaultBrokerUrl, false)]
    [InlineData("HTTPS://BROKER.EXAMPLE", ClientSettings.DefaultBrokerUrl, false)]
    [InlineData("https://custom.test:8443", "https://custom.test:8443", true)]
    public void LoadMovesOnlyTheLegacyDefaultBrokersToTheCurrentOne(string stored, string loaded, bool allowUnsafe)
    {
        var root = Directory.CreateTempSubdirectory("solvovex-settings-").FullName;
        try
        {
            // Every row stores the unsafe flag as true. Only the custom broker keeps it, while the
            // legacy defaults clear it to false.
            File.WriteAllText(Path.Combine(root, "client.json"),
                $$"""{"brokerUrl":"{{stored}}","allowUnsafePrivateLanTest":true,"language":"de"}""");
            // The stored "de" wins over the "en" passed in.
            var settings = ClientSettings.Load("en", root);
            Assert.Equal((loaded, allowUnsafe, "de"), (settings.BrokerUrl, settings.AllowUnsafePrivateLanTest, settings.Language));
        }
        finally { Directory.Delete(root, true); }
    }
}
