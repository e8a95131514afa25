/*
 * Loads and saves the desktop client's settings as indented web-style JSON in client.json, inside
 * a given directory or the local profile directory. Load and Save both take the profile gate from
 * ClientMigrationStore first and then an interprocess lock on the file, so they acquire locks in
 * the same order. Inside its try, Load turns any failure, a missing file or a broker URL that is
 * not absolute into defaults. A loaded file has its retired broker defaults migrated and its
 * language normalized. Save rejects a non-http(s) broker URL or an unrecognized language before
 * the file is written atomically.
 */
namespace SolvoVex.Desktop;

using System.Text.Json;
using SolvoVex.Localization;

internal sealed record ClientSettings(string BrokerUrl,
                                      bool AllowUnsafePrivateLanTest,
                                      string ScreenshotDirectory = null,
                                      string VideoDirectory = null,
                                      string Language = null)
{
    public const string DefaultBrokerUrl = "https://broker.example:8443";
    private const string LegacyDefaultBrokerUrl = "https://203.0.113.10:8443";
    private const string PreviousDnsDefaultBrokerUrl = "https://broker.example";
    /// <summary>
    /// The fallback language is resolved before the try so the catch can still build defaults with
    /// it.
    /// </summary>
    public static ClientSettings Load(string initialLanguage = null, string directory = null)
    {
        using IDisposable profile = ClientMigrationStore.AcquireProfileGate(directory);
        ClientMigrationStore.GuardRead(directory);
        string fallback = UiLanguage.Resolve(initialLanguage ?? UiLanguage.CurrentCode);
        try
        {
            string path = SettingsPath(directory);
            using InterprocessFileLock settingsLock = InterprocessFileLock.Acquire(path);
            if (!File.Exists(path))
                return new ClientSettings(DefaultBrokerUrl, false, Language: fallback);
            ClientSettings settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), Json);
            // A record whose BrokerUrl is not an absolute URI is discarded whole rather than
            // repaired, so its saved language is lost as well.
            return settings is not null && Uri.TryCreate(settings.BrokerUrl, UriKind.Absolute, out _)
                ? NormalizeLanguage(MigrateLegacyDefault(settings), fallback) : new ClientSettings(DefaultBrokerUrl, false, Language: fallback);
        }
        catch { return new ClientSettings(DefaultBrokerUrl, false, Language: fallback); }
    }
    public void Save(string directory = null)
    {
        using IDisposable profile = ClientMigrationStore.AcquireProfileGate(directory);
        ClientMigrationStore.GuardWrite(directory, BrokerUrl);
        // Only absolute http or https URIs pass; a relative string or another scheme throws before
        // the settings file is locked or touched.
        if (!Uri.TryCreate(BrokerUrl, UriKind.Absolute, out Uri uri)
            || uri.Scheme is not ("https" or "http"))
        {
            throw new InvalidDataException("Die Brokeradresse ist ungültig.");
        }
        if (!UiLanguage.TryNormalize(Language, out _))
            throw new InvalidDataException(UiLanguage.Text("desktop.invalidLanguage"));
        string path = SettingsPath(directory);
        using InterprocessFileLock settingsLock = InterprocessFileLock.Acquire(path);
        UnattendedAccessProfileStore.WriteAtomically(
            path,
            JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the file holds
    /// names like brokerUrl.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Either retired default, compared case-insensitively, becomes the current default and also
    /// clears AllowUnsafePrivateLanTest; any other URL returns the same instance unchanged.
    /// </summary>
    private static ClientSettings MigrateLegacyDefault(ClientSettings settings)
    {
        if (!string.Equals(settings.BrokerUrl, LegacyDefaultBrokerUrl, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(settings.BrokerUrl, PreviousDnsDefaultBrokerUrl, StringComparison.OrdinalIgnoreCase))
            return settings;
        return settings with { BrokerUrl = DefaultBrokerUrl, AllowUnsafePrivateLanTest = false };
    }
    /// <summary>
    /// A null or unrecognized language becomes the fallback resolved in Load; a recognized one is
    /// replaced by its normalized form.
    /// </summary>
    private static ClientSettings NormalizeLanguage(ClientSettings settings, string fallback)
        => settings with
        {
            Language = UiLanguage.TryNormalize(settings.Language, out string language)
                ? language : fallback,
        };
    private static string SettingsPath(string directory)
        => Path.Combine(
            directory ?? UnattendedAccessProfileStore.SolvoVexLocalDirectory(),
            "client.json");
}
