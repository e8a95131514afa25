namespace SolvoVex.Desktop;

internal sealed class UnattendedAccessProfileStore
{
    /// <summary>
    /// The profile's local folder: %LOCALAPPDATA%\SolvoVex.
    /// </summary>
    internal static string SolvoVexLocalDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoVex");
}
