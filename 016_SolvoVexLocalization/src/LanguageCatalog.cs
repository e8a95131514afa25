/*
 * Loads one string table per supported language from JSON resources embedded in the assembly, once
 * during static initialization, and serves text lookups by key. Lookups try the current language,
 * then English, then show a bracketed key. At startup the current language comes from the system
 * UI culture. Use switches it, updates the UI cultures and raises Changed so listeners can refresh
 * their text. ValidateCatalogs checks each catalog against English for keys, blank values and
 * placeholder indexes, and FindKey maps displayed text back to its key.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolvoVex.Localization;

public sealed record LanguageCatalogOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}

/// <summary>Central immutable text catalogs keyed by stable keys.</summary>
public static class LanguageCatalog
{
    private const string DefaultLanguage = "en";

    /// <summary>
    /// Must stay declared above Catalogs and _currentCode, because static initializers run in
    /// textual order and LoadCatalogs and Resolve both read this array.
    /// </summary>
    private static readonly string[] SupportedCodes = ["en", "de"];
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Catalogs = LoadCatalogs();
    /// <summary>
    /// Resolve(null) uses the system UI culture's language if supported, else "en"; Use is not
    /// called, so no culture is changed at startup.
    /// </summary>
    private static string _currentCode = Resolve(null);

    public static IReadOnlyList<string> SupportedLanguageCodes { get; } = Array.AsReadOnly(SupportedCodes);
    public static string CurrentCode => _currentCode;
    public static event Action? Changed;

    public static IReadOnlyList<LanguageCatalogOption> GetOptions() =>
        [.. SupportedCodes.Select(code => new LanguageCatalogOption(code, Text("language." + code)))];

    public static bool TryNormalize(string? value, out string code)
    {
        // Cuts the input to its first two characters and lowercases them, so " DE_at " becomes
        // "de" and "en-US" becomes "en". Null and one-letter input fail the ordinal lookup and
        // return false with an empty code.
        var candidate = (value ?? string.Empty).Trim().Replace('_', '-');
        if (candidate.Length >= 2)
            candidate = candidate[..2].ToLowerInvariant();
        if (SupportedCodes.Contains(candidate, StringComparer.Ordinal))
        {
            code = candidate;
            return true;
        }
        code = string.Empty;
        return false;
    }

    public static string Normalize(string? value) =>
        TryNormalize(value, out var code) ? code : throw new InvalidDataException(Text("language.unsupported", value));

    public static string Resolve(string? requested, CultureInfo? systemCulture = null)
    {
        if (TryNormalize(requested, out var normalized))
            return normalized;
        // Order of choice: the requested value, then the culture's two-letter ISO name, then "en".
        return TryNormalize((systemCulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName, out var system)
            ? system
            : DefaultLanguage;
    }

    public static void Use(string code)
    {
        // Normalize throws for unsupported codes before any state changes, so the previous
        // language stays in effect.
        _currentCode = Normalize(code);
        var culture = CultureInfo.GetCultureInfo(_currentCode);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Raised synchronously after the code and cultures are set, so handlers that call Text
        // already get the new language.
        Changed?.Invoke();
    }

    public static string Text(string key, params object?[] arguments)
    {
        // A key missing everywhere yields "[key]" instead of throwing, so gaps show up on screen.
        var template = Catalogs[_currentCode].TryGetValue(key, out var current) ? current :
            Catalogs[DefaultLanguage].TryGetValue(key, out var fallback) ? fallback : "[" + key + "]";
        // Templates are returned raw when there are no arguments, so literal braces survive.
        // Formatting uses CurrentCulture, which Use does not change.
        return arguments.Length == 0 ? template : string.Format(CultureInfo.CurrentCulture, template, arguments);
    }

    /// <summary>
    /// Maps text from any catalog into the current language. For example, German text shown while
    /// English is current comes back in English; unknown strings pass through.
    /// </summary>
    public static string TranslateKnown(string value) => FindKey(value) is { } key ? Text(key) : value;

    public static IReadOnlyList<string> ValidateCatalogs()
    {
        var problems = new List<string>();
        var defaultKeys = Catalogs[DefaultLanguage].Keys.ToHashSet(StringComparer.Ordinal);
        foreach (var code in SupportedCodes)
        {
            var keys = Catalogs[code].Keys.ToHashSet(StringComparer.Ordinal);
            foreach (var missing in defaultKeys.Except(keys).OrderBy(value => value, StringComparer.Ordinal))
                problems.Add($"{code}: missing {missing}");
            foreach (var extra in keys.Except(defaultKeys).OrderBy(value => value, StringComparer.Ordinal))
                problems.Add($"{code}: unexpected {extra}");
            foreach (var (key, value) in Catalogs[code])
                if (string.IsNullOrWhiteSpace(value))
                    problems.Add($"{code}: empty {key}");
            // Compares sorted, distinct placeholder indexes, so "{0} of {1}" and "{1} von {0:N0}"
            // both give "0,1" and match. Only an index present in one catalog but not the other is
            // reported.
            foreach (var key in defaultKeys.Intersect(keys))
            {
                var expected = string.Join(',', PlaceholderIndexes(Catalogs[DefaultLanguage][key]));
                var actual = string.Join(',', PlaceholderIndexes(Catalogs[code][key]));
                if (!string.Equals(expected, actual, StringComparison.Ordinal))
                    problems.Add($"{code}: placeholder mismatch {key}");
            }
        }
        return problems;
    }

    private static IEnumerable<int> PlaceholderIndexes(string value) =>
        Regex.Matches(value, @"\{(?<index>\d+)(?:[^}]*)\}", RegexOptions.CultureInvariant)
            .Select(match => int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .Order();

    public static string? FindKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        foreach (var code in SupportedCodes)
            foreach (var (key, translated) in Catalogs[code])
                if (string.Equals(value, translated, StringComparison.Ordinal))
                    return key;
        return null;
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadCatalogs()
    {
        var assembly = typeof(LanguageCatalog).Assembly;
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        foreach (var code in SupportedCodes)
        {
            var suffix = ".Resources." + code + ".json";
            // Single throws unless exactly one resource name ends with the suffix. Any failure in
            // this method surfaces as a TypeInitializationException on first use of the class.
            var resourceName = assembly.GetManifestResourceNames().Single(name => name.EndsWith(suffix, StringComparison.Ordinal));
            using var stream = assembly.GetManifestResourceStream(resourceName) ??
                               throw new InvalidOperationException("Language resource is missing: " + resourceName);
            // Deserialize returns null only for a JSON literal null; malformed JSON throws its own
            // exception.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ??
                         throw new InvalidDataException("Language resource is invalid: " + resourceName);
            result.Add(code, new ReadOnlyDictionary<string, string>(values));
        }
        return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>(result);
    }
}
