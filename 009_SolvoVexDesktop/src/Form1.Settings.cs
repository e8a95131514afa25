/*
 * Opens the settings dialog and applies whatever it returns. Before showing it, the method gathers
 * the stored viewer credential locators and the broker's current host company. After OK, it writes
 * client settings and language, the clipboard choice, credential removals, the unattended profile
 * with its device identity, and the host company registration. When the unattended identity
 * changes, a running host is stopped (or the split-viewer host prepared) first and started again
 * at the end, even if a later step fails.
 */
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// onboardingStep is passed straight to the dialog. Nothing changes unless the dialog returns
    /// OK.
    /// </summary>
    private async Task ShowSettingsAsync(int? onboardingStep = null)
    {
        // In split-viewer mode the unattended profile is reloaded first, so both the dialog and
        // the identityChanged comparison below use the freshly loaded profile.
        if (_isSplitViewer)
            LoadUnattendedAccessProfile();
        IReadOnlyList<string> credentialLocators;
        // Only these four exception types are absorbed. An unreadable credential store then shows
        // an empty list instead of blocking settings, while other exceptions propagate.
        try { credentialLocators = _viewerCredentialStore.ListLocators(); }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            credentialLocators = Array.Empty<string>();
            ClientDiagnostics.Exception("settings", "viewer_credentials_rejected", exception);
        }
        HostCompany? company = null;
        try
        {
            // Any failure here is logged and leaves company null. A null company means no host
            // company entry is marked for removal later.
            using var account = new AccountApiClient(_brokerUrl);
            company = account.HostCompany();
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("account", "company_state_unavailable", exception);
        }
        var operatorData = _operatorDataController;
        // A company already pending removal is shown as its Next successor, which may be null.
        // Clipboard state is null when there is no operator session.
        using var dialog = new MediaSettingsDialog(
            _clientSettings, _unattendedProfile, credentialLocators,
            company is { PendingRemoval: true } ? company.Next : company, async () =>
            {
                // Invoked by the dialog to list organizations. One five-minute token covers the
                // first call, the login and the retry. After a 401 the user logs in and the call
                // is retried once, and a second failure propagates.
                using var account = new AccountApiClient(_brokerUrl);
                using var requestTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                try { return (await account.Profile(requestTimeout.Token)).Organizations; }
                catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await SolvoVex.Desktop.Wpf.AccountLoginWindow.ShowLogin(account, requestTimeout.Token);
                    return (await account.Profile(requestTimeout.Token)).Organizations;
                }
            },
            operatorData is null ? null : !_clipboardPaused,
            operatorData?.ClipboardAllowed == true) { TopMost = _fullscreenWindow?.TopMost == true };

        dialog.OnboardingStep = onboardingStep;
        if (dialog.ShowDialog(_fullscreenWindow ?? this) != DialogResult.OK)
            return;

        // Any one of these counts as an identity change: toggling enabled, a different locator
        // (ordinal, so null versus a value differs), a new password, or a reset request.
        var identityChanged = dialog.UnattendedEnabled != _unattendedProfile.Enabled ||
                              !string.Equals(dialog.FixedHostLocator, _unattendedProfile.FixedHostLocator,
                                  StringComparison.Ordinal) ||
                              dialog.NewUnattendedPassword is not null ||
                              dialog.ResetDeviceIdentity;
        // Only a host that was already running is stopped here and started again at the end, or
        // when a later step fails.
        var startRestartedHost = identityChanged && _hostCancellation is not null;
        if (_isSplitViewer && identityChanged)
        {
            // A null result aborts without saving anything. Otherwise its value decides whether
            // the host is started again later.
            var prepared = await PrepareSplitHostSettingsAsync();
            if (prepared is null)
                return;
            startRestartedHost = prepared.Value;
        }
        else if (startRestartedHost)
        {
            await StopHostAsync();
        }
        // The with expression copies the record and replaces only these three values, keeping
        // every other setting.
        _clientSettings = _clientSettings with
        {
            ScreenshotDirectory = dialog.ScreenshotDirectory,
            VideoDirectory = dialog.VideoDirectory,
            Language = dialog.LanguageCode
        };
        try
        {
            SaveClientSettings(clearLegacySecrets: true);
        }
        catch (IOException exception)
        {
            DesktopMessageBox.Show(this, exception.Message, UiLanguage.Text("mediaSettings.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The host is started again even though saving failed, so the earlier stop does not
            // leave it down.
            if (startRestartedHost)
                await StartHostAsync();
            return;
        }
        // The language is switched and the UI relabelled only when the chosen code differs.
        if (!string.Equals(UiLanguage.CurrentCode, dialog.LanguageCode, StringComparison.Ordinal))
        {
            UiLanguage.Use(dialog.LanguageCode);
            ApplyLanguage();
        }
        if (operatorData is not null)
            await SetSessionClipboardAsync(operatorData, dialog.SessionClipboardEnabled);
        // Each removal failure is logged on its own, and the remaining locators are still
        // processed.
        foreach (var locator in dialog.RemovedViewerCredentialLocators)
        {
            try { _viewerCredentialStore.Remove(locator); }
            catch (Exception exception)
            {
                ClientDiagnostics.Exception("settings", "viewer_credential_remove_failed", exception);
            }
        }
        try
        {
            PersistentDeviceIdentityMetadata? identity = null;
            if (dialog.UnattendedEnabled)
            {
                if (dialog.ResetDeviceIdentity)
                {
                    // A reset needs both a new password and a changed locator. Otherwise the throw
                    // lands in the catch below, which shows the message and restarts the host.
                    if (dialog.NewUnattendedPassword is null ||
                        string.Equals(dialog.FixedHostLocator, _unattendedProfile.FixedHostLocator, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(UiLanguage.Text("identity.newCredentials"));
                    }
                    identity = _persistentDeviceIdentityStore.CreateReplacement();
                }
                else
                {
                    identity = _persistentDeviceIdentityStore.LoadOrCreate(
                        _unattendedProfile.FixedHostLocator is not null || _unattendedProfileError is not null, activate: true);
                    if (_unattendedProfile.FixedHostLocator is not null)
                        PersistentDeviceIdentityStore.ValidateProfileBinding(_unattendedProfile, identity);
                }
            }
            // On reset the profile is built on Disabled instead of the old profile. The
            // fingerprint is null when unattended access is off.
            _unattendedProfile = _unattendedProfileStore.SaveConfiguration(
                dialog.UnattendedEnabled, dialog.FixedHostLocator, dialog.NewUnattendedPassword,
                dialog.ResetDeviceIdentity ? UnattendedAccessProfile.Disabled : _unattendedProfile,
                identity?.PublicKeyFingerprint,
                dialog.DeviceNote, dialog.DirectoryReadKeyHash);
            _persistentDeviceIdentity = identity;
            _unattendedProfileError = null;
            if (dialog.SelectedHostCompany is { } selectedCompany && _unattendedProfile.IsConfigured)
            {
                using var account = new AccountApiClient(_brokerUrl);
                // Registered carries over only when the company id, locator and earlier
                // registration all match. For example, switching from company A to B gives false.
                var desired = new HostCompany(selectedCompany.Id, selectedCompany.Name, _unattendedProfile.FixedHostLocator!,
                    company?.Id == selectedCompany.Id && company.Locator == _unattendedProfile.FixedHostLocator && company.Registered);
                // When the same locator moves to another company, the old entry is marked
                // PendingRemoval with Next set to the new one. Otherwise the desired entry is
                // saved directly.
                account.SaveHostCompany(company is { } existing && existing.Id != selectedCompany.Id &&
                                        existing.Locator == desired.Locator
                    ? existing with { PendingRemoval = true, Next = desired }
                    : desired);
            }
            else if (company is not null)
            {
                using var account = new AccountApiClient(_brokerUrl);
                // With no selected company, or an unconfigured profile, any existing registration
                // is marked for removal with no successor.
                account.SaveHostCompany(company with { PendingRemoval = true, Next = null });
            }
            // A saved identity that is not hardware backed gets its own status text.
            _hostStatus.Text = _unattendedProfile.IsConfigured
                ? UiLanguage.Text(identity?.HardwareBacked == false ? "identity.windowsSaved" : "desktop.unattendedSaved")
                : UiLanguage.Text("desktop.unattendedDisabled");
            _operatorStatus.Text = UiLanguage.Text("desktop.settingsUpdated");
            // A failed directory sync only changes the status text and does not undo the saved
            // settings.
            if (!await SynchronizeDirectorySettingsAsync())
                _operatorStatus.Text = UiLanguage.Text("directory.syncPending");
            if (_isSplitViewer && _remoteHost is not null)
                _ = await SendHostCommandAsync(HostProcessCommand.ReloadSettings);
            if (startRestartedHost)
                await StartHostAsync();
        }
        catch (Exception exception)
        {
            // A failure anywhere in the block above is shown to the user, and the host is still
            // restarted if it was stopped.
            DesktopMessageBox.Show(this, exception.Message, UiLanguage.Text("mediaSettings.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (startRestartedHost)
                await StartHostAsync();
        }
    }
}
