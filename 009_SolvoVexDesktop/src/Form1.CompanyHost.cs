/*
 * Keeps this host's company management record in step with the broker, and asks the remote side
 * for a secure attention sequence. SyncCompanyHostAsync runs one pass under _directorySyncGate
 * with a 12-second limit. It picks enroll, update or remove from the saved company record and the
 * unattended profile, then hands that choice to SendCompanyHostUpdateAsync, which proves the
 * device identity and posts a signed request. The publishing loop and
 * SynchronizeDirectorySettingsAsync both drive that pass, and a false result leaves the work for a
 * later pass.
 */
#pragma warning disable IDE0005, IDE0055, IDE0060, IDE0160, IDE0170, NDD001, NDD002, NDD006, NDD007, NDD008, NDD008A, NDD009, NDD010, NDD011, NDD012, NDD013, NDD014, NDD015, NDD032, NDD033, NDD034, NDD035, NDD038, NDD042, NDD043, NDD044, NDD045, NDD046, NDD047, NDD048, NDD049, NDD050, NDD051, NDD053, NDD056, NDD057, NDD059, NDD066, NDD070, NDD080, NDD081, NDD082, NDD084, NDD086, NDD090, NDD093, NDD094, NDD095, NDD096
using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using Microsoft.Win32;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    private async Task SendCompanyHostUpdateAsync(HostCompany company, string operation, CancellationToken ct)
    {
        UnattendedAccessProfile profile = _unattendedProfile;
        // The stored device identity is checked against the unattended profile, and the company's
        // locator must equal the profile's fixed locator, before anything reaches the broker.
        PersistentDeviceIdentityMetadata identity = _persistentDeviceIdentityStore.LoadOrCreate(true, true);
        PersistentDeviceIdentityStore.ValidateProfileBinding(profile, identity);
        if (company.Locator != profile.FixedHostLocator)
        {
            throw new InvalidDataException("Company identity differs.");
        }

        using BrokerApiClient broker = new BrokerApiClient(_brokerUrl, _allowUntrustedLanCertificate);
        // The broker issues a challenge for this locator, and CreateLeaseProof answers it with the
        // device identity to form the registration.
        PersistentDeviceRegistrationChallengeResponse challenge = await broker.CreatePersistentDeviceRegistrationChallengeAsync(company.Locator, ct).ConfigureAwait(continueOnCapturedContext: false);
        PersistentDeviceLeaseProof registration = _persistentDeviceIdentityStore.CreateLeaseProof(identity, company.Locator, challenge);
        // A removal sends an empty directory entry with Remove set in place of the captured
        // profile; other operations send the captured entry with ReadKeyHash cleared. Signature
        // starts empty because the signed payload is computed from the request before a signature
        // exists.
        ManagedHostRequest managedHostRequest = new ManagedHostRequest(company.Id, operation, registration, operation != "remove" ? DeviceDirectoryPublisher.Capture(profile) with { ReadKeyHash = null } : new DeviceDirectoryUpdate("", "", "", Array.Empty<string>(), null, Remove: true), "");
        using System.Security.Cryptography.RSA key = _persistentDeviceIdentityStore.OpenPrivateKey(identity);
        // Signs ManagementProof.Payload of the unsigned request with RSA-PSS over SHA-256 and
        // stores the result Base64-encoded; the private key is disposed when the method returns.
        managedHostRequest = managedHostRequest with
        {
            Signature = Convert.ToBase64String(key.SignData(ManagementProof.Payload(managedHostRequest), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pss))
        };
        using AccountApiClient account = new AccountApiClient(_brokerUrl);
        // The fourth argument is true only for an enroll.
        await account.Send<bool>(HttpMethod.Post, "api/management/hosts", managedHostRequest, operation == "enroll", ct).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async void RequestSecureAttention()
    {
        ViewerSecureAttention? secureAttention = _viewerSecureAttention;
        // A missing controller, one that cannot request, or a pending display choice all end in an
        // explanation box; a policy denial gets its own text.
        if (secureAttention?.CanRequest != true || (_displaySelection?.Pending ?? false))
        {
            string text = secureAttention?.Status == SecureAttentionStatus.PolicyDenied ? "viewer.sasPolicy" : "viewer.sasUnavailable";
            DesktopMessageBox.Show(_fullscreenWindow ?? this, UiLanguage.Text(text), UiLanguage.Text("viewer.sasTitle"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }

        // If the viewer controller was replaced while the request ran, the failure belongs to the
        // old session and is dropped; any other failure stops the operator session before
        // reporting.
        try
        {
            await secureAttention.RequestAsync();
            _fullscreenViewer?.Focus();
        }
        catch (Exception) when (secureAttention != _viewerSecureAttention)
        {
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("secure_attention", "request_failed", exception);
            await StopOperatorAsync();
            DesktopMessageBox.Show(this, UiLanguage.Text("viewer.sasFailed"), UiLanguage.Text("viewer.sasTitle"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }

    /// <summary>The company directory learns the changed settings (SyncCompanyHostAsync's job); false means another pass is needed.</summary>
    private Task<bool> SynchronizeDirectorySettingsAsync() => SyncCompanyHostAsync(CancellationToken.None);

    /// <summary>
    /// Writes the client settings. The file is rewritten whole, so no field of an older version (a
    /// legacy secret among them) survives a save; clearLegacySecrets names the callers that count
    /// on it.
    /// </summary>
    private void SaveClientSettings(bool clearLegacySecrets) => _clientSettings.Save();

    private async Task<bool> SyncCompanyHostAsync(CancellationToken ct)
    {
        // Without a valid profile or a fixed host locator there is nothing to sync, so true marks
        // the pass as done.
        if (_unattendedProfileError is not null || _unattendedProfile.FixedHostLocator is null)
        {
            return true;
        }

        // Only an HTTPS or loopback broker is contacted; any other URL also counts as done rather
        // than as something to retry.
        if (!Uri.TryCreate(_brokerUrl, UriKind.Absolute, out Uri? brokerUri) || (brokerUri.Scheme != "https" && !brokerUri.IsLoopback))
        {
            return true;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers waiting for the gate as well as the network calls.
        timeout.CancelAfter(TimeSpan.FromSeconds(12.0));
        // Tracks whether the wait succeeded, so a timed-out or cancelled wait never releases a
        // gate it does not hold.
        bool acquired = false;
        try
        {
            await _directorySyncGate.WaitAsync(timeout.Token).ConfigureAwait(continueOnCapturedContext: false);
            acquired = true;
            using AccountApiClient account = new AccountApiClient(_brokerUrl);
            HostCompany? company = account.HostCompany();
            if (company is null)
            {
                return true;
            }

            // A saved company bound to another locator is left untouched and reported as not done.
            if (company.Locator != _unattendedProfile.FixedHostLocator)
            {
                return false;
            }

            // For example, PendingRemoval set gives remove; a configured profile with Registered
            // false gives enroll; Registered true gives update.
            string operation = company.PendingRemoval || !_unattendedProfile.IsConfigured ? "remove" : (company.Registered ? "update" : "enroll");
            await SendCompanyHostUpdateAsync(company, operation, timeout.Token).ConfigureAwait(continueOnCapturedContext: false);
            // After enroll or update the saved record is marked Registered; after remove it is
            // replaced by company.Next, which may be null.
            bool saved = account.TrySaveHostCompany(company, operation != "remove" ? company with { Registered = true } : company.Next);
            ClientDiagnostics.Event("account", "host_sync_ok", ("operation", operation));
            // Removing with Next set returns false, so a later pass handles the next record.
            return saved && (operation != "remove" || company.Next is null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            // A timeout from the 12-second limit lands here too, because ct itself was not
            // cancelled.
            ClientDiagnostics.Exception("account", "host_sync_pending", exception);
            return false;
        }
        finally
        {
            if (acquired)
            {
                _directorySyncGate.Release();
            }
        }
    }

    /// <summary>
    /// While the host lease lives, keeps this device's entry in the broker's key-protected directory
    /// and its company host record current: at once, then every five minutes. Failures wait for the
    /// next round.
    /// </summary>
    private async Task PublishDeviceDirectoryLoopAsync(BrokerApiClient broker, LeaseCredentials lease, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each round captures the profile again, so setting changes reach the directory by
                // the next round.
                await broker.UpdateDeviceDirectoryAsync(lease, DeviceDirectoryPublisher.Capture(_unattendedProfile), ct).ConfigureAwait(false);
                ClientDiagnostics.Event("directory", "published");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                ClientDiagnostics.Exception("directory", "publish_failed", exception);
            }
            // The company sync runs even when publishing failed, and its result is ignored here.
            await SyncCompanyHostAsync(ct).ConfigureAwait(false);
            // Cancellation during the wait ends the loop without another round.
            try { await Task.Delay(TimeSpan.FromMinutes(5), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
