/*
 * Drives enrollment and device renaming against a local service through delegates passed in by the
 * caller. Each flow validates settings, signs in, confirms the user is Owner or Admin of exactly
 * one matching organization, and then sends requests. Sign-in and service stages run inside
 * EnrollmentInterruptedException.Run, so each cancellation is reported with its stage.
 */
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Manager;

internal static class EnrollmentWorkflow
{
    /// <summary>
    /// An empty input chooses among organizations where the user is Owner or Admin. A GUID selects
    /// by Id, and anything else selects by trimmed name, ignoring case. With an empty input and
    /// admin rights in two organizations, the result is CompanyAmbiguous.
    /// </summary>
    internal static Guid ResolveCompany(string input, OrganizationInfo[] organizations)
    {
        input = input.Trim();
        var matches = input.Length == 0
            ? organizations.Where(x => x.Role is "Owner" or "Admin").ToArray()
            : Guid.TryParse(input, out var id)
                ? organizations.Where(x => x.Id == id).ToArray()
                : organizations.Where(x => string.Equals(x.Name.Trim(), input, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length == 0)
            throw new EnrollmentInputException(input.Length == 0 ? "CompanyAdminRequired" : "CompanyNotFound");
        if (matches.Length != 1)
            throw new EnrollmentInputException("CompanyAmbiguous");
        // A GUID or name match still needs an admin role, because those lookups do not filter by
        // role.
        if (matches[0].Role is not ("Owner" or "Admin"))
            throw new EnrollmentInputException("CompanyAdminRequired");
        if (matches[0].Id == Guid.Empty)
            throw new EnrollmentInputException("CompanyNotFound");
        return matches[0].Id;
    }

    internal static async Task<(ExtensionSettings Settings, ExtensionResponse Response)> EnrollAsync(
        ExtensionSettings input,
        Func<CancellationToken, Task<ManagementProfile>> authenticate,
        Func<ExtensionRequest, CancellationToken, Task<ExtensionResponse>> callService,
        Func<string> accessToken,
        CancellationToken ct)
    {
        input = input with { DeviceName = ExtensionSettings.NormalizeDeviceName(input.DeviceName, true) };
        (input with { CompanyId = "", Enabled = false }).Validate();
        if (input.ServerIdentity.Length == 0) throw new EnrollmentInputException("ServerIdentityRequired");
        var auth = await EnrollmentInterruptedException.Run(EnrollmentStage.SignIn, authenticate, ct);
        var companyId = ResolveCompany(input.CompanyId, auth.Organizations);
        var settings = input with { CompanyId = companyId.ToString() };
        settings.Validate();
        var configured = await EnrollmentInterruptedException.Run(
            EnrollmentStage.ServiceConfigure,
            token => callService(new ExtensionRequest(ExtensionProtocol.Version, "Configure", settings, null), token),
            ct);
        // A failed Configure returns its response and skips Enroll.
        if (configured.Code != "Ok") return (settings, configured);
        var response = await EnrollmentInterruptedException.Run(
            EnrollmentStage.ServiceEnroll,
            token => callService(new ExtensionRequest(ExtensionProtocol.Version, "Enroll", settings, accessToken()), token),
            ct);
        return (settings, response);
    }

    internal static async Task<ExtensionResponse> RenameAsync(
        ExtensionSettings current,
        string deviceName,
        Func<CancellationToken, Task<ManagementProfile>> authenticate,
        Func<ExtensionRequest, CancellationToken, Task<ExtensionResponse>> callService,
        Func<string> accessToken,
        CancellationToken ct)
    {
        // The new name is validated before the configuration check and before any sign-in.
        var settings = current with { DeviceName = ExtensionSettings.NormalizeDeviceName(deviceName, false) };
        settings.Validate();
        if (!current.IsConfigured) throw new EnrollmentInputException("NotConfigured");
        var auth = await EnrollmentInterruptedException.Run(EnrollmentStage.SignIn, authenticate, ct);
        // The result is discarded, and the call acts only as a check that the signed-in user is
        // still Owner or Admin of the stored company.
        ResolveCompany(current.CompanyId, auth.Organizations);
        ct.ThrowIfCancellationRequested();
        // This call is not wrapped in Run, so a cancellation here surfaces as a plain
        // OperationCanceledException.
        return await callService(new ExtensionRequest(ExtensionProtocol.Version, "RenameDevice", settings, accessToken()), ct);
    }
}
