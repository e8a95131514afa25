namespace SolvoVex.Desktop;

/// <summary>
/// The extended window's "GDI" diagnostic switch: while it is set, the host captures through GDI
/// instead of desktop duplication (ScreenCaptureFactory). A marker file in the profile folder holds
/// it, so a host process sees what the viewer chose; it stays until cleared.
/// </summary>
internal static class CaptureDiagnosticOverride
{
    private static string MarkerPath => Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "capture-gdi-diagnostic");

    internal static bool Enabled => File.Exists(MarkerPath);

    internal static void Set(bool enabled)
    {
        if (enabled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllBytes(MarkerPath, []);
        }
        else File.Delete(MarkerPath);
        ClientDiagnostics.Event("capture", "gdi_diagnostic", ("enabled", enabled));
    }
}
