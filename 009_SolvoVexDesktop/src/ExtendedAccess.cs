using SolvoVex.Localization;

namespace SolvoVex.Desktop;

internal static class ExtendedAccess
{
    /// <summary>
    /// The default allows every feature. Replacing it decides which features Require rejects.
    /// </summary>
    internal static Func<ExtendedFeature, bool> Entitlement { get; set; } = static _ => true;

    internal static void Require(ExtendedFeature feature)
    {
        if (!Entitlement(feature))
            throw new InvalidOperationException(UiLanguage.Text("extended.notLicensed"));
    }
}

/// <summary>The extended features Require gates; no caller names one yet.</summary>
internal enum ExtendedFeature
{
}
