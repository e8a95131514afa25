/*
 * Checks a typed device directory page against the offset and limit that were requested, and turns
 * any mismatch into one exception telling the user to update the server.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed class CompanyDirectoryUnavailableException() : IOException("Typed company directory unavailable; update the server.");

public static class CompanyDirectoryPolicy
{
    public static void RequireSolvoVex(
        DeviceDirectoryPage? page,
        int offset,
        int limit)
    {
        // The page must echo the requested offset, hold no more than limit entries and no more
        // than Total minus offset, and list only solvovex devices whose host locators are already
        // normalized and distinct by ordinal comparison; e.g. Total 10 and offset 8 allow at most
        // 2 devices.
        if (page is null
            || page.DirectoryKind != "solvovex"
            || page.Devices is null
            || page.Offset != offset
            || page.Total < 0
            || page.Devices.Length > limit
            || page.Devices.Length > Math.Max(0, page.Total - offset)
            || page.Devices.Any(entry =>
                entry is null
                || entry.DeviceKind != "solvovex"
                || !HostLocator.TryNormalize(entry.HostLocator, out var normalized)
                || normalized != entry.HostLocator)
            || page.Devices.Select(entry => entry.HostLocator).Distinct(StringComparer.Ordinal).Count() != page.Devices.Length)
        {
            throw new CompanyDirectoryUnavailableException();
        }
    }
}
