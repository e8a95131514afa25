using System.Diagnostics.CodeAnalysis;

namespace SolvoVex.Desktop;

/// <summary>
/// One sharing host per Windows session, in whichever process it runs: ProfileProcessOwner's lease
/// on host-session-{session} in the profile folder (the file ProfileProcessOwner.PreviousHostBusy
/// reads), with the holder's owner record beside it.
/// </summary>
internal sealed class HostInstanceLease : IDisposable
{
    private readonly ProfileProcessOwner _owner;

    private HostInstanceLease(ProfileProcessOwner owner) => _owner = owner;

    internal static bool TryAcquire([NotNullWhen(true)] out HostInstanceLease? lease)
    {
        lease = ProfileProcessOwner.TryAcquireHostSession(ProfileProcessOwner.Root) is { } owner ? new HostInstanceLease(owner) : null;
        return lease is not null;
    }

    internal void SetWindowHandle(nint window) => _owner.SetWindowHandle(window);

    /// <summary>Asks the holder's window to come forward, as ProfileProcessOwner.TryActivate does for a role's holder.</summary>
    internal static bool TryActivateExisting() =>
        ProfileProcessOwner.TryActivate(ProfileProcessOwner.InspectHostSession(ProfileProcessOwner.Root));

    public void Dispose() => _owner.Dispose();
}
