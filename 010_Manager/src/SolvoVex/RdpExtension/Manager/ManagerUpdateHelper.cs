using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using JetUpdater;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>
/// The --update-helper installer, started elevated by ManagerUpdate.HelperStart from the stage's own
/// runtime. It installs the staged Package folder into %ProgramFiles%\SolvoVexRDPExtension through a
/// DirectoryTransaction (the old tree comes back if anything fails), registers or restarts the
/// service and prints progress lines, then one result JSON line that SuccessfulResult and
/// BrokerRegistrationPending read.
/// </summary>
internal static class ManagerUpdateHelper
{
    private static readonly InstallationLayout Layout = new("Package/", ".rdp-install.sha256", "SOLVOVEX_RDP_INSTALL_V1");
    private static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SolvoVexRDPExtension");
    private static string ServiceExe => Path.Combine(InstallRoot, "Service", "SolvoVex.RdpExtension.Service.exe");

    internal static async Task<int> RunAsync(string stage, string managerId, string mode, string? language)
    {
        var german = language == "de";
        void Report(string english, string deutsch) => Console.WriteLine(german ? deutsch : english);
        var (rolledBack, prepared) = (false, false);
        try
        {
            if (!int.TryParse(managerId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _) ||
                !Enum.TryParse<ManagerInstallMode>(mode, false, out var installMode) || !Enum.IsDefined(installMode) ||
                language is not (null or "de" or "en"))
                throw new ArgumentException("Invalid helper arguments.");
            if (!MainWindow.IsCurrentAdministrator()) throw new UnauthorizedAccessException("Administrator rights required.");
            // The staged copy is verified again (publisher signature, sizes, hashes): this process trusts
            // only the protected stage.
            stage = Path.GetFullPath(stage);
            var package = await ManagerUpdate.VerifyAsync(Path.Combine(stage, "Package"), new ManagerUpdateSelfTest.SynchronousProgress(Console.WriteLine), CancellationToken.None);
            var update = installMode == ManagerInstallMode.Update;
            var work = InstallRoot + ".update";
            var transaction = new DirectoryTransaction(InstallRoot, work, Layout);
            using var installerLock = new FileStream(Path.Combine(work, "installer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            transaction.Recover();
            if (update)
            {
                Report("Preparing the service for the update.", "Der Dienst wird auf das Update vorbereitet.");
                prepared = true;
                await ControlAsync("PrepareForUpdate");
                ManagerServiceControl.StopService();
            }
            var inventory = Path.Combine(InstallRoot, Layout.InventoryName);
            var managed = File.Exists(inventory)
                ? File.ReadAllLines(inventory).Skip(1).Select(line => line.Split(" *", 2)).Where(parts => parts.Length == 2).Select(parts => parts[1]).ToArray()
                : [];
            var files = package.Files.Select(file => file with { Path = Layout.PayloadPrefix + file.Path }).ToArray();
            var release = new Release(ExtensionPackageTrust.Product, "stable", "win-x64", 0, package.Version, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 0, "", files);
            Report("Copying the program files.", "Die Programmdateien werden kopiert.");
            transaction.Prepare(release, stage, Encoding.UTF8.GetBytes(package.ManifestJson), managed);
            await transaction.ActivateAsync(() =>
            {
                if (!update) ManagerServiceControl.Register(ServiceExe);
                CreateDataDirectory();
                ManagerServiceControl.StartService();
                return Task.FromResult(package.Files.All(file => ReleaseSecurity.Matches(ReleaseSecurity.SafePath(InstallRoot, file.Path), file)));
            }, () =>
            {
                rolledBack = true;
                Report("Restoring the previous installation.", "Die vorherige Installation wird wiederhergestellt.");
                // Recover runs only after this returns, so a service that cannot be stopped (or
                // was never registered) must not end the rollback here.
                try { ManagerServiceControl.StopService(); }
                catch (Exception stop) when (stop is System.ComponentModel.Win32Exception or IOException or TimeoutException) { Console.Error.WriteLine(stop.GetType().Name); }
                return Task.CompletedTask;
            });
            await ControlAsync("ResumeAfterUpdate");
            var reconcile = await ControlAsync("ReconcileAfterUpdate");
            var status = (await ControlAsync("Status")).Status;
            // A host that is still connecting gets a short while to reach the broker.
            for (var wait = 0; status?.State == "Connecting" && wait < 20; wait++)
            {
                await Task.Delay(1000);
                status = (await ControlAsync("Status")).Status;
            }
            var state = status?.State is "Ready" or "Connecting" or "BrokerUnavailable" or "BrokerDeviceAlreadyOnline" ? status.State : "DisabledOrUnconfigured";
            var pending = reconcile.Code == "Timeout" || reconcile.Code.StartsWith("ReconcileAfterUpdateFailed:", StringComparison.Ordinal);
            Report("Installation finished.", "Installation abgeschlossen.");
            Console.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["success"] = true, ["failed"] = false, ["rolledBack"] = false,
                // An unconfigured or paused host has no broker readiness to report.
                ["brokerReady"] = state == "DisabledOrUnconfigured" ? null : state == "Ready",
                ["brokerState"] = state,
                ["code"] = pending ? "registrationPending" : null
            }.Where(x => x.Value is not null).ToDictionary()));
            return 0;
        }
        catch (Exception exception)
        {
            if (prepared || rolledBack)
            {
                // The previous files are in place: the old service is started and resumed, or a
                // new registration without files is removed again.
                try
                {
                    if (prepared) { ManagerServiceControl.StartService(); await ControlAsync("ResumeAfterUpdate"); }
                    else ManagerServiceControl.Remove();
                }
                catch (Exception restore) { Console.Error.WriteLine(restore.GetType().Name); }
            }
            Console.Error.WriteLine($"{exception.GetType().Name}: {exception.Message}");
            Console.WriteLine(JsonSerializer.Serialize(new { success = false, failed = true, rolledBack }));
            return 1;
        }
    }

    /// <summary>One request through the installed service's --update-control bridge.</summary>
    private static async Task<ExtensionResponse> ControlAsync(string command)
    {
        var start = new ProcessStartInfo(ServiceExe, "--update-control")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
        };
        using var process = Process.Start(start) ?? throw new IOException("Update control did not start.");
        await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new ExtensionRequest(ExtensionProtocol.Version, command), ExtensionProtocol.Json));
        process.StandardInput.Close();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        var response = JsonSerializer.Deserialize<ExtensionResponse>(output, ExtensionProtocol.Json) ?? throw new InvalidDataException("Empty update control answer.");
        if (process.ExitCode != 0 || response.Code.StartsWith("UpdateControlFailed:", StringComparison.Ordinal) ||
            command is "PrepareForUpdate" or "ResumeAfterUpdate" && response.Code != "Ok")
            throw new IOException(command + " failed: " + response.Code);
        return response;
    }

    /// <summary>
    /// ProtectedSettingsStore requires the data folder with inheritance cut off and access for the
    /// service, SYSTEM and Administrators only. An existing folder is left as it is.
    /// </summary>
    private static void CreateDataDirectory()
    {
        if (Directory.Exists(ServiceStorage.DirectoryPath)) return;
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sid in new[] { ServiceStorage.ServiceSid, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(ServiceStorage.DirectoryPath).Create(security);
        ServiceStorage.ValidateDirectory(ServiceStorage.DirectoryPath);
    }
}
