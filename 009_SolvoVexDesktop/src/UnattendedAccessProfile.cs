/*
 * Holds the settings for unattended access. IsConfigured is true only when the profile is enabled,
 * has a password verifier, and has a host locator that HostLocator.TryNormalize accepts.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed record UnattendedAccessProfile(
    bool Enabled,
    string? FixedHostLocator,
    UnattendedPasswordVerifier? PasswordVerifier,
    string? DeviceKeyFingerprint = null,
    string? DeviceNote = null,
    string? DirectoryReadKeyHash = null)
{
    /// <summary>
    /// Turns the feature off and leaves every optional field null.
    /// </summary>
    public static UnattendedAccessProfile Disabled { get; } =
        new(false, null, null);

    public bool IsConfigured =>
        Enabled
        && FixedHostLocator is not null
        && PasswordVerifier is not null
        && HostLocator.TryNormalize(FixedHostLocator, out _);
}
