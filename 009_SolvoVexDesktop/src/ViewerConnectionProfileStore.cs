using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>The saved connections (012 ViewerProfiles) in the desktop's DPAPI-protected record.</summary>
internal sealed class ViewerConnectionProfileStore(string? path = null) : ViewerProfiles(
    new WindowsProtectedRecordStore(path ?? Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "viewer-profiles.bin")));
