namespace SolvoVex.Desktop;

/// <summary>
/// The one gate every local file-system action of a data session passes through, named by the
/// path (and an optional second path) it touches. The action runs on the calling thread and its
/// result and exceptions pass through unchanged.
/// </summary>
internal static class MappedDriveAccess
{
    internal static void Run(string path, Action action, string? second = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        action();
    }

    internal static T Run<T>(string path, Func<T> action, string? second = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return action();
    }
}
