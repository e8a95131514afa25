/*
 * Tests the language catalog and the UI language switch. Each test starts from a snapshot of the
 * current language and UI cultures and a subscription to LanguageCatalog.Changed. Dispose puts all
 * of these back, so one test's language cannot leak into another. The tests cover catalog
 * validation, switching by a command-line argument, refusing unsupported codes, normalising codes,
 * translating known German literals, and formatting every embedded template with its placeholders.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvoVex.Localization;

namespace SolvoVex.Tests;

/// <summary>The language is process-wide, so these tests run apart from all others.</summary>
[CollectionDefinition("LocalizationLanguage", DisableParallelization = true)]
public sealed class LocalizationLanguageCollection;

[Collection("LocalizationLanguage")]
public sealed class LocalizationCatalogTests : IDisposable
{
    /// <summary>
    /// Captured when the instance is created, which xUnit does once per test, so Dispose restores
    /// whatever was current before that test.
    /// </summary>
    private readonly string _code = LanguageCatalog.CurrentCode;
    private readonly CultureInfo _culture = CultureInfo.CurrentUICulture;
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentUICulture;
    /// <summary>
    /// Counts Changed events so a test can tell whether a switch fired exactly once or not at all.
    /// </summary>
    private int _changed;

    public LocalizationCatalogTests() => LanguageCatalog.Changed += OnChanged;

    public void Dispose()
    {
        // Unsubscribes before restoring the language, so the restore does not reach this disposed
        // instance.
        LanguageCatalog.Changed -= OnChanged;
        LanguageCatalog.Use(_code);
        CultureInfo.CurrentUICulture = _culture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultCulture;
    }

    private void OnChanged() => _changed++;

    [Fact]
    public void CatalogsValidate() => Assert.Empty(LanguageCatalog.ValidateCatalogs());

    [Fact]
    public void LanguageArgumentSwitchesToGerman()
    {
        UiLanguage.Use("en");
        // Resets the counter after the setup switch so only the switch under test is counted.
        _changed = 0;
        var argument = "--language=de";

        // Slicing off the prefix leaves "de", which Normalize passes through.
        UiLanguage.Use(UiLanguage.Normalize(argument["--language=".Length..]));

        // One event, and the UI culture follows the language.
        Assert.Equal(("de", 1, "de"), (UiLanguage.CurrentCode, _changed, CultureInfo.CurrentUICulture.Name));
        Assert.Equal("Abbrechen", UiLanguage.Text("common.cancel"));
        Assert.Equal("Verbindung „Büro“ gespeichert.", UiLanguage.Format("savedConnections.saved", "Büro"));
    }

    [Theory]
    [InlineData("fr")]
    [InlineData("d")]
    public void UnsupportedLanguageIsRefusedAndKeepsTheLanguage(string requested)
    {
        UiLanguage.Use("de");
        _changed = 0;

        var error = Assert.Throws<InvalidDataException>(() => UiLanguage.Use(requested));

        // The refusal message is in German because German was the language in use, and the
        // language and event count stay unchanged.
        Assert.Equal($"Die Sprache „{requested}“ wird nicht unterstützt. Verwenden Sie en oder de.", error.Message);
        Assert.Equal(("de", 0), (UiLanguage.CurrentCode, _changed));
    }

    [Theory]
    [InlineData(" DE_at ", "de")]
    public void NormalizeKeepsTheFirstTwoLetters(string value, string expected) =>
        Assert.Equal(expected, UiLanguage.Normalize(value));

    [Theory]
    [InlineData("Host starten", "Start host")]
    public void GermanLiteralsTranslateToEnglish(string literal, string expected)
    {
        UiLanguage.Use("en");

        Assert.Equal(expected, UiLanguage.TranslateKnown(literal));
    }

    [Fact]
    public void EveryTemplateFormatsWithItsPlaceholders()
    {
        var assembly = typeof(LanguageCatalog).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            foreach (var (key, template) in JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!)
            {
                // Finds the highest placeholder index plus one, so "{0} of {2}" gives 3 arguments;
                // templates without placeholders are skipped.
                var count = Regex.Matches(template, @"\{(\d+)").Select(match => int.Parse(match.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                if (count == 0) continue;
                // Passes 1.5 for every argument so numeric format specifiers also get a value; the
                // failure message names the resource and key.
                var error = Record.Exception(() => string.Format(CultureInfo.InvariantCulture, template, Enumerable.Repeat<object>(1.5, count).ToArray()));
                Assert.True(error is null, $"{name}: {key}");
            }
        }
    }
}
