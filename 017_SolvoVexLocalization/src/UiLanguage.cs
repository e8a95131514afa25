using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SolvoVex.Localization;
using System.Text.Json;
using System.Windows.Forms;

namespace SolvoVex.Localization;

/// <summary>A supported Windows UI language option.</summary>
public sealed record UiLanguageOption(string Code, string DisplayName)
{
    /// <summary>Shows the display name in selectors.</summary>
    public override string ToString() => DisplayName;
}

/// <summary>Resolves and applies the SolvoVex Windows UI language.</summary>
public static class UiLanguage
{
    /// <summary>
    /// Weak tables let disposed forms be collected without clearing these entries. The binding
    /// keeps the catalog key, so later passes need not match the already-translated text.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, ControlBinding> Bindings = [];
    private static readonly ConditionalWeakTable<Control, IgnoredControl> IgnoredControls = [];

    /// <summary>Current language code.</summary>
    public static string CurrentCode => LanguageCatalog.CurrentCode;

    /// <summary>Codes supported by the Windows frontend.</summary>
    public static IReadOnlyList<string> SupportedLanguageCodes => LanguageCatalog.SupportedLanguageCodes;

    /// <summary>Gets native-display options for the Settings language selector.</summary>
    public static IReadOnlyList<UiLanguageOption> GetOptions()
        => LanguageCatalog.GetOptions().Select(x => new UiLanguageOption(x.Code, x.DisplayName)).ToArray();

    /// <summary>Normalizes a language tag or legacy alias.</summary>
    public static bool TryNormalize(string? value, out string code) => LanguageCatalog.TryNormalize(value, out code);

    /// <summary>Normalizes a requested language and placeholder aliases to System.</summary>
    public static string Normalize(string? value) => LanguageCatalog.Normalize(value);

    /// <summary>Resolves requested, system, English, and constant System precedence.</summary>
    public static string Resolve(string? requested, CultureInfo? systemCulture = null)
        => LanguageCatalog.Resolve(requested, systemCulture);

    /// <summary>Selects a language for this process.</summary>
    public static void Use(string code) => LanguageCatalog.Use(code);

    /// <summary>Provides dynamic Control.Text translation for forms/caption/tray text.</summary>
    public static string Text(string key, params object[] arguments) => LanguageCatalog.Text(key, arguments);

    /// <summary>Formats a catalog text with arguments; the same as Text.</summary>
    public static string Format(string key, params object[] arguments) => Text(key, arguments);

    /// <summary>Translates static English controls, including ampersand menu text.</summary>
    public static string TranslateKnown(string value) => LanguageCatalog.TranslateKnown(value);

    /// <summary>Validates the language catalogs and returns the problems found.</summary>
    public static IReadOnlyList<string> ValidateCatalogs() => LanguageCatalog.ValidateCatalogs();

    private static string? FindKey(string value) => LanguageCatalog.FindKey(value);

    /// <summary>Applies known text to a control tree.</summary>
    public static void Apply(Control root)
    {
        // The parent is handled before its children. Children are always visited, even when the
        // parent itself is ignored or skipped by type.
        ApplyOne(root);
        foreach (Control child in root.Controls)
        {
            Apply(child);
        }
    }

    /// <summary>Opts controls containing user/runtime text out of every language pass.</summary>
    public static void Ignore(params Control[] controls)
    {
        foreach (var control in controls)
        {
            // Dropping an existing binding stops a later Apply from overwriting user text that was
            // bound before the control was ignored.
            Bindings.Remove(control);
            IgnoredControls.TryAdd(control, new IgnoredControl());
        }
    }

    /// <summary>Consistently re-translate long-lived menus/buttons after a language change.</summary>
    public static void Apply(params ToolStripItem[] items)
    {
        foreach (var item in items)
        {
            var key = FindKey(item.Text);
            if (key is not null) item.Text = Text(key);
            if (item is ToolStripDropDownItem drop)
            {
                // Submenus are translated recursively.
                Apply(drop.DropDownItems.Cast<ToolStripItem>().ToArray());
            }
        }
    }

    private static void ApplyOne(Control control)
    {
        // Checked before the binding so an ignored control is never rewritten.
        if (IgnoredControls.TryGetValue(control, out _))
        {
            return;
        }

        // Text and list editors commonly carry GUIDs, usernames, paths or addresses.
        if (control is TextBoxBase or ComboBox or ListBox or ListView or NumericUpDown or PictureBox)
        {
            return;
        }

        // A bound control's text has already been translated, so the remembered key is used
        // instead of looking the text up again.
        if (Bindings.TryGetValue(control, out var binding))
        {
            control.Text = Text(binding.Key);
            return;
        }

        var key = FindKey(control.Text);
        if (key is null)
        {
            return;
        }

        // Add cannot hit an existing entry here, because bound controls returned above.
        Bindings.Add(control, new ControlBinding(key));
        control.Text = Text(key);
    }

    private sealed record ControlBinding(string Key);
    private sealed class IgnoredControl;
}

/// <summary>Persists the per-process UI language for pre-login helper processes.</summary>
public static class UiLanguagePreference
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private sealed record Preference(string? Language);

    /// <summary>Loads a process-scoped language preference, defaulting to System.</summary>
    public static string Load(string scope)
    {
        // Any read or parse failure falls back to the default instead of throwing.
        try
        {
            var path = PathFor(scope);
            // A missing file resolves as if nothing had been requested.
            if (!File.Exists(path)) return UiLanguage.Resolve(null);
            var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path), Json);
            return UiLanguage.Resolve(preference?.Language);
        }
        catch { return UiLanguage.Resolve(null); }
    }

    /// <summary>Saves a normalized process-scoped language preference.</summary>
    public static void Save(string scope, string language)
    {
        var path = PathFor(scope);
        // The directory name is never null here because the path always has parent folders.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Preference(UiLanguage.Normalize(language)), Json));
    }

    private static string PathFor(string scope)
    {
        // Only ASCII letters, digits, '-' and '_', at most 48 characters, so the scope cannot hold
        // separators or "..". For example, "setup-helper" maps to
        // ...\SolvoVex\Languages\setup-helper.json.
        if (string.IsNullOrWhiteSpace(scope) || scope.Length > 48 || scope.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Invalid language preference scope.", nameof(scope));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoVex", "Languages", scope + ".json");
    }
}
