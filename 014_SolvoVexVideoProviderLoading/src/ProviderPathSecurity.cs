/*
 * Guards file access for provider packages. Paths must be fully qualified, local and already
 * canonical. OpenLockedRead refuses a file if any component of its path is a reparse point or if
 * its length falls outside 1..maximumBytes. On Windows it also refuses a file when the opened
 * handle's final path does not resolve back to the requested path. The caller must dispose the
 * returned FileShare.Read stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SolvoVex.Video.ProviderLoading;

internal static class ProviderPathSecurity
{
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint pathLength, uint flags);

    /// <summary>
    /// For example, C:\p\.\m.json is fully qualified, but GetFullPath yields C:\p\m.json, so the
    /// comparison fails; trailing separators are trimmed first so C:\p\ still matches.
    /// </summary>
    internal static string RequireCanonicalAbsolute(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("Provider paths must be absolute and canonical.", nameof(path));
        }

        if (OperatingSystem.IsWindows() && path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new ArgumentException("Provider paths must resolve to a local volume.", nameof(path));
        }

        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(
            path.TrimEnd(Path.DirectorySeparatorChar),
            fullPath.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Provider paths must be absolute and canonical.", nameof(path));
        }

        return fullPath;
    }

    internal static FileStream OpenLockedRead(string canonicalPath, long maximumBytes, string errorCode)
    {
        RejectReparsePoints(canonicalPath);
        FileStream stream;
        try
        {
            stream = new FileStream(canonicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (IOException)
        {
            throw new ProviderLoadException(errorCode);
        }
        catch (UnauthorizedAccessException)
        {
            throw new ProviderLoadException(errorCode);
        }

        // Empty and oversized files are refused and closed before any caller reads them.
        if (stream.Length <= 0 || stream.Length > maximumBytes)
        {
            stream.Dispose();
            throw new ProviderLoadException(errorCode);
        }

        // Compares the path the opened handle refers to with the requested one, so a file that
        // resolved elsewhere at open time is refused.
        if (OperatingSystem.IsWindows() && !PathFromHandleMatches(stream.SafeFileHandle, canonicalPath))
        {
            stream.Dispose();
            throw new ProviderLoadException("path_resolution");
        }

        return stream;
    }

    private static void RejectReparsePoints(string path)
    {
        // Walks from the file itself up through each ancestor to the root; a missing component
        // reports path_missing.
        for (var ancestor = new FileInfo(path).FullName; ancestor != null; ancestor = Directory.GetParent(ancestor)?.FullName)
        {
            try
            {
                if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new ProviderLoadException("reparse_path");
                }
            }
            catch (FileNotFoundException)
            {
                throw new ProviderLoadException("path_missing");
            }
            catch (DirectoryNotFoundException)
            {
                throw new ProviderLoadException("path_missing");
            }

            if (Directory.GetParent(ancestor) == null)
            {
                break;
            }
        }
    }

    private static bool PathFromHandleMatches(SafeFileHandle handle, string expected)
    {
        var pathBuffer = new StringBuilder(1024);
        var length = GetFinalPathNameByHandle(handle, pathBuffer, (uint)pathBuffer.Capacity, 0);
        // Zero means the call failed, and a result at or above capacity means the buffer was too
        // small, so both count as a mismatch.
        if (length == 0 || length >= pathBuffer.Capacity)
        {
            return false;
        }

        var actual = pathBuffer.ToString();
        // Strips the \\?\ prefix so the remainder can be compared with the canonical drive path.
        if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            actual = actual[4..];
        }

        return string.Equals(Path.GetFullPath(actual), expected, StringComparison.OrdinalIgnoreCase);
    }
}
