using System.Net.Http;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// Raised by the backend when one enrollment stage fails; the controller turns it into the code
/// the Manager parses, e.g. "EnrollmentChallenge:HTTP403".
/// </summary>
internal sealed class ExtensionEnrollmentException(ExtensionDiagnosticStage stage, Exception inner, bool stopping)
    : Exception("Enrollment failed.", inner)
{
    internal ExtensionDiagnosticStage Stage { get; } = stage;

    /// <summary>
    /// The first arm must stay ahead of the second, because both match OperationCanceledException.
    /// A cancellation counts as "Cancelled" only when the service was stopping as the stage failed,
    /// and as "Timeout" otherwise. Any other cause gives the HResult as eight hex digits.
    /// </summary>
    internal string Code => "Enrollment" + Stage + ":" + InnerException switch
    {
        OperationCanceledException when stopping => "Cancelled",
        OperationCanceledException or TimeoutException => "Timeout",
        HttpRequestException { StatusCode: { } status } => "HTTP" + (int)status,
        _ => $"0x{InnerException!.HResult:X8}"
    };
}

/// <summary>
/// Applies the pipe commands one at a time to the settings store and the backend.
/// </summary>
internal sealed class ExtensionController(IExtensionSettingsStore store, IExtensionBackend backend) : IAsyncDisposable
{
    /// <summary>
    /// Every command in HandleAsync runs under this single slot, so _updating and the store never
    /// see two commands at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// PrepareForUpdate sets this and ResumeAfterUpdate clears it. While it is set, Configure and
    /// ReconcileAfterUpdate only store settings, and Enroll is refused.
    /// </summary>
    private bool _updating;

    internal async Task InitializeAsync(CancellationToken ct)
    {
        var settings = store.Load();
        // An enabled configuration without a device identity cannot register; it waits for Enroll.
        if (settings.Enabled && backend is IExtensionIdentityStateBackend { HasRecordedIdentity: false })
        {
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.NotEnrolled);
            settings = settings with { Enabled = false };
        }
        await backend.ConfigureAsync(settings, ct);
    }

    internal async Task<ExtensionResponse> HandleAsync(ExtensionRequest request, CancellationToken ct)
    {
        // The version is checked before the gate, so a mismatched request never queues behind a
        // running command.
        if (request.Version != ExtensionProtocol.Version)
            return new ExtensionResponse(ExtensionProtocol.Version, "UnsupportedVersion");
        // The wait sits outside try, so a cancelled wait never releases a slot it did not take.
        await _gate.WaitAsync(ct);
        try
        {
            return await DispatchAsync(request, ct);
        }
        catch (ExtensionEnrollmentException exception)
        {
            return Reply(exception.Code);
        }
        catch (ArgumentException exception)
        {
            // Settings validation throws codes such as "InvalidSettings" or "HttpsBrokerRequired".
            return Reply(exception.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Reply("Timeout");
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // The code is the command name plus the HResult, e.g. "ProbeFailed:0x" and eight hex
            // digits.
            return Reply(request.Command + "Failed:" + $"0x{exception.HResult:X8}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private ExtensionResponse Reply(string code, ExtensionSettings? settings = null) =>
        new(ExtensionProtocol.Version, code, backend.Status, settings);

    private async Task<ExtensionResponse> DispatchAsync(ExtensionRequest request, CancellationToken ct)
    {
        switch (request.Command)
        {
            case "Status":
                return Reply("Ok");
            case "Configuration":
                return Reply("Ok", store.Load());
            case "Configure":
            {
                var settings = Normalize(request.Settings);
                store.Save(settings);
                if (!_updating) await backend.ConfigureAsync(settings, ct);
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.ConfigurationApplied);
                return Reply("Ok", settings);
            }
            case "Enroll":
            {
                var settings = Normalize(request.Settings);
                if (!settings.IsConfigured || settings.ServerIdentity.Length == 0) return Reply("NotConfigured");
                if (string.IsNullOrWhiteSpace(request.EnrollmentAccessToken)) return Reply("EnrollmentTokenRequired");
                if (_updating) return Reply("UpdateInProgress");
                // If EnrollAsync throws, nothing has been saved yet, so the stored settings stay
                // as they were.
                await backend.EnrollAsync(settings, request.EnrollmentAccessToken, ct);
                // A completed enrollment activates the host.
                settings = settings with { Enabled = true };
                store.Save(settings);
                await backend.ConfigureAsync(settings, ct);
                return Reply("Ok", settings);
            }
            case "RenameDevice":
            {
                if (backend is not IExtensionRenameBackend rename) return Reply("Unsupported");
                var current = store.Load();
                var name = ExtensionSettings.NormalizeDeviceName(request.Settings?.DeviceName ?? throw new ArgumentException("InvalidSettings"), false);
                if (!current.IsConfigured) return Reply("NotConfigured");
                if (backend is IExtensionIdentityStateBackend { HasRecordedIdentity: false }) return Reply("NotEnrolled");
                var settings = current with { DeviceName = name };
                settings.Validate();
                // The remote rename comes before Save, so a failed rename keeps the stored name.
                await rename.RenameDeviceAsync(settings, request.EnrollmentAccessToken, ct);
                store.Save(settings);
                return Reply("Ok", settings);
            }
            case "Pause":
            {
                // Enabled=false is saved before the backend stops, so a restart stays paused.
                var settings = store.Load() with { Enabled = false };
                store.Save(settings);
                await backend.PauseAsync(ct);
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.BackendPaused, stage: ExtensionDiagnosticStage.Pause);
                return Reply("Ok", settings);
            }
            case "Probe":
                return Reply(await backend.ProbeRdpAsync(Normalize(request.Settings ?? store.Load()), ct) ? "Ok" : "RdpUnavailable");
            case "PrepareForUpdate":
                if (backend is not IExtensionUpdateBackend update) return Reply("Unsupported");
                // The flag is set before preparing, so it stays set even if preparation throws,
                // until ResumeAfterUpdate clears it.
                _updating = true;
                await update.PrepareForUpdateAsync(ct);
                return Reply("Ok");
            case "ResumeAfterUpdate":
                _updating = false;
                // InitializeAsync reloads the store, so settings saved by Configure during the
                // update take effect here.
                await InitializeAsync(ct);
                return Reply("Ok");
            case "ReconcileAfterUpdate":
            {
                if (backend is not IExtensionMaintenanceBackend maintenance) return Reply("Unsupported");
                var settings = store.Load();
                if (!settings.IsConfigured) return Reply("NotConfigured");
                if (backend is IExtensionIdentityStateBackend { HasRecordedIdentity: false }) return Reply("NotEnrolled");
                var outcome = await maintenance.ReconcileAfterUpdateAsync(settings, ct);
                if (!_updating) await backend.ConfigureAsync(settings, ct);
                return Reply(outcome, settings);
            }
            default:
                return Reply("UnknownCommand");
        }
    }

    private static ExtensionSettings Normalize(ExtensionSettings? settings)
    {
        if (settings is null) throw new ArgumentException("InvalidSettings");
        settings = settings with { DeviceName = ExtensionSettings.NormalizeDeviceName(settings.DeviceName) };
        settings.Validate();
        return settings;
    }

    public async ValueTask DisposeAsync()
    {
        await backend.DisposeAsync();
        _gate.Dispose();
    }
}
