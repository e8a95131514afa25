/*
 * Decides which role this desktop process takes and runs it. Main first handles the modes that end
 * the process early, then loads settings and options, holds an update lease and a profile lease
 * for the whole run, and admits a host or viewer role through ProfileProcessOwner.
 * ProfileProcessOwner holds a lock per user, session and role, and writes its pid, start time and
 * window handle into it so a later launch can inspect that holder and bring it forward. A host
 * process serves a process channel from a hidden form until an exit request arrives, and a viewer
 * runs in the WPF or WinForms shell. QuickSupportRuntime's flag, set first, switches settings,
 * texts and admission, and QuickSupportIdentity holds a key pair and random password for each run
 * to authenticate quick support requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Desktop.Wpf;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;

namespace SolvoVex.Desktop;

internal sealed partial class ProfileProcessOwner : IDisposable
{
    /// <summary>
    /// Snapshot of a role lock's holder: IsOwnImage and TryActivate compare Image, Version and
    /// Elevated with this process, while Pid, Started and Window locate its window.
    /// </summary>
    internal sealed record Owner(
        bool Busy,
        int Pid = 0,
        long Started = 0,
        long Window = 0,
        string? Image = null,
        string? Version = null,
        bool Elevated = false);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        SafeAccessTokenHandle token,
        int kind,
        out int value,
        int size,
        out int needed);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint pid);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// German and English variants; ConflictText selects German only when the UI code is exactly
    /// "de".
    /// </summary>
    internal const string ConflictDe =
        "Ein anderer Link2View-Host verwendet dieses Zugangsprofil. Zuerst den bisherigen Host über Beenden im Infobereich schließen.";
    internal const string ConflictEn =
        "Another Link2View host uses this access profile. Close the existing host using Exit in its tray menu first.";

    private readonly InterprocessFileLock _lease;
    private readonly long _started;
    internal static string Root => UnattendedAccessProfileStore.SolvoVexLocalDirectory();
    /// <summary>
    /// Empty when the executable has no file version; two builds with equal file versions pass this
    /// check, so TryActivate also compares file contents.
    /// </summary>
    internal static string OwnVersion =>
        FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion ?? string.Empty;
    internal static string ConflictText => QuickSupportRuntime.Text(ConflictDe, ConflictEn);

    /// <summary>
    /// Takes the first 16 hex characters of the SHA-256 of the user's SID string, then adds the
    /// session id and role, so each user, session and role gets its own lock. For example, a host
    /// in session 1 uses "desktop-runtime-&lt;16 hex&gt;-1-host" under the normalised root.
    /// </summary>
    private static string LockPath(string root, bool host)
    {
        using var user = WindowsIdentity.GetCurrent();
        using var process = Process.GetCurrentProcess();
        var userHash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(user.User!.Value))).Substring(0, 16);
        string normalized = Path.GetFullPath(root);
        return Path.Combine(normalized,
            $"desktop-runtime-{userHash}-{process.SessionId}-{(host ? "host" : "viewer")}");
    }

    /// <summary>
    /// Stores the start time as UTC ticks, which TryActivate checks against the pid so that a
    /// reused pid is rejected, and writes a zero window at once so the lock carries owner info
    /// before any form exists.
    /// </summary>
    private ProfileProcessOwner(InterprocessFileLock lease)
    {
        _lease = lease;
        using var process = Process.GetCurrentProcess();
        _started = process.StartTime.ToUniversalTime().Ticks;
        SetWindowHandle(nint.Zero);
    }

    /// <summary>
    /// Null means another process holds the role lock; if the lock fails but its companion ".lock"
    /// file is not busy, the failure has some other cause and surfaces as an IOException, which
    /// Main treats as a conflict.
    /// </summary>
    internal static ProfileProcessOwner? TryAcquire(string root, bool host)
    {
        if (!InterprocessFileLock.TryAcquire(LockPath(root, host), out var lease))
        {
            if (!FileBusy(LockPath(root, host) + ".lock")) throw new IOException("Process admission unavailable.");
            return null;
        }

        // Releases the lease if the constructor throws, so a failed admission never leaves the
        // lock held.
        try { return new ProfileProcessOwner(lease); }
        catch { lease.Dispose(); throw; }
    }

    /// <summary>
    /// Replaces the owner info with JSON of pid, start ticks and handle as Int64; it is called with
    /// zero from the constructor and with the form handle from Main.
    /// </summary>
    internal void SetWindowHandle(nint window) => _lease.WriteOwnerInfo(JsonSerializer.Serialize(
        new Record(Environment.ProcessId, _started, window.ToInt64())));

    /// <summary>
    /// Opening for ReadWrite while sharing only Read fails if another handle holds write access or
    /// denies sharing; that failure, or denied access, counts as busy, and a missing file or folder
    /// does not.
    /// </summary>
    private static bool FileBusy(string file)
    {
        try
        {
            using var stream = new FileStream(file,
                FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Checks a separate per-session host lock file, which is consulted when the host role lock
    /// itself is free.
    /// </summary>
    internal static bool PreviousHostBusy(string root)
    {
        using var process = Process.GetCurrentProcess();
        return FileBusy(Path.Combine(root, $"host-session-{process.SessionId}.lock"));
    }

    private sealed record Record(int Pid, long Started, long Window);

    /// <summary>
    /// A null Image never matches; the path comparison ignores case, and version and elevation must
    /// both equal this process's.
    /// </summary>
    internal static bool IsOwnImage(Owner owner) => owner.Image != null &&
        string.Equals(owner.Image, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) &&
        owner.Version == OwnVersion && owner.Elevated == HostElevation.IsElevated;

    /// <summary>
    /// If the host lock is held, it conflicts unless its holder is this same image; if the lock is
    /// free, it conflicts only while the per-session host lock file is busy.
    /// </summary>
    internal static bool HasConflictingHost()
    {
        var host = Inspect(Root, host: true);
        return host.Busy ? !IsOwnImage(host) : PreviousHostBusy(Root);
    }

    internal static bool TryActivate(Owner owner)
    {
        // Without an image, a window, a matching version and the same elevation, there is nothing
        // to activate.
        if (owner.Image == null || owner.Window == 0 || owner.Version != OwnVersion ||
            owner.Elevated != HostElevation.IsElevated) return false;
        try
        {
            using var process = Process.GetProcessById(owner.Pid);
            // A different start time means the pid now belongs to another process.
            if (process.StartTime.ToUniversalTime().Ticks != owner.Started ||
                !SameFile(Environment.ProcessPath!, owner.Image)) return false;
            // The same-named .dll beside each executable must either be absent on both sides or
            // have identical content.
            var ownUi = Path.ChangeExtension(Environment.ProcessPath!, ".dll");
            var peerUi = Path.ChangeExtension(owner.Image, ".dll");
            if (File.Exists(ownUi) != File.Exists(peerUi) ||
                File.Exists(ownUi) && !SameFile(ownUi, peerUi)) return false;

            var window = new nint(owner.Window);
            // Zero means the handle is no longer a window; a different pid means the window
            // belongs to someone else.
            if (GetWindowThreadProcessId(window, out var pid) == 0 ||
                pid != owner.Pid) return false;
            // Lets the peer take the foreground, then posts the private message; the result is
            // whether the post succeeded, and exceptions outside the listed kinds propagate.
            AllowSetForegroundWindow(pid);
            return PostMessage(window, 0x804A, nint.Zero, nint.Zero);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or
                                     System.ComponentModel.Win32Exception or ArgumentException or
                                     InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Compares lengths first, then the SHA-256 of each whole stream; open failures surface as
    /// IOException or UnauthorizedAccessException for TryActivate to catch.
    /// </summary>
    private static bool SameFile(string first, string second)
    {
        using var left = File.OpenRead(first);
        using var right = File.OpenRead(second);
        return left.Length == right.Length &&
            CryptographicOperations.FixedTimeEquals(SHA256.HashData(left), SHA256.HashData(right));
    }

    /// <summary>
    /// The version line appears only when owner.Version parses as a Version, so a missing or odd
    /// value drops it.
    /// </summary>
    internal static string Notice(Owner owner, bool english) => (english
        ? "Another Link2View instance uses this access profile."
        : "Eine andere Link2View-Instanz verwendet dieses Zugangsprofil.") +
        (Version.TryParse(owner.Version, out var version)
            ? (english ? "\nRunning version: " : "\nLaufende Version: ") + version : "") +
        (english
            ? "\n\nChoose Exit in the existing host's tray menu and close its desktop window. Then choose Retry. Exiting the host ends sharing and active sessions."
            : "\n\nBeim vorhandenen Hostsymbol im Infobereich Beenden wählen und dessen Oberfläche schließen. Danach Wiederholen wählen. Beim Beenden des Hosts werden die Freigabe und aktive Sitzungen beendet.");

    /// <summary>
    /// True means this viewer may start; false means an existing instance was brought forward or
    /// the user chose Cancel.
    /// </summary>
    internal static bool PrepareViewer()
    {
        // Polls every 40 ms for up to 3 s, giving an instance that is still starting or exiting
        // time to settle before the user is asked.
        long deadline = Environment.TickCount64 + 3000;
        while (true)
        {
            var host = Inspect(Root, true);
            var viewer = Inspect(Root, false);
            // An existing viewer is preferred over a host as the instance to activate.
            var existing = viewer.Busy ? viewer : host;
            // Starts when no viewer is running and either this image's own host is running (split
            // viewer) or no host and no per-session host lock is busy.
            if (!viewer.Busy && (host.Busy && IsOwnImage(host) || !host.Busy && !PreviousHostBusy(Root)))
                return true;
            if (TryActivate(existing)) return false;
            if (Environment.TickCount64 < deadline) { Thread.Sleep(40); continue; }
            // The deadline is not reset, so after a Retry each pass checks once more and then
            // shows the box again until the checks pass or the user cancels.
            if (DesktopMessageBox.Show(Notice(existing, UiLanguage.CurrentCode == "en"),
                    "Link2View", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1) != DialogResult.Retry) break;
        }
        return false;
    }

    public void Dispose() => _lease.Dispose();
}

internal static class Program
{
    // Switches the code names nowhere else (README, "Desktop (009)").
    private const string WebRtcSmokeTestArgument = "--webrtc-smoke-test";
    private const string ReliabilityTestArgument = "--reliability-test";
    private const string MotionTestArgument = "--motion-test";
    private const string TrayArgument = "--tray";

    /// <summary>
    /// The exit-early modes end the process with their own code. Otherwise the options, the leases
    /// held for the whole run, the admission of this role, and the form in its shell: a host
    /// process (--host-runtime) runs without a window until it is told to exit, the reliability and
    /// motion runs in the WinForms shell, everything else in the WPF shell. A bad argument exits
    /// with 64 after its message, a pending migration or a refused admission with 75.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // First, because the probes, the options and Form1's field initialisers read it.
        QuickSupportRuntime.Initialize(args);
        // Prelogon and migration startup modes own the whole process and return their exit codes.
        if (DotNetPrelogonStartup.TryRun(args, out int exitCode) ||
            ClientMigrationCoordinator.TryHandleStartup(args, out exitCode)) return exitCode;
        // A Quick Support package is checked with "--quick-support" beside the probe's switch.
        var probeArguments = args.Where(argument => !string.Equals(argument, "--quick-support", StringComparison.OrdinalIgnoreCase)).ToArray();
        // The probe switch must be the first argument left after "--quick-support" is dropped; the
        // remaining arguments go to the probe.
        if (probeArguments.FirstOrDefault() == PackageSmokeProbe.Argument) return PackageSmokeProbe.Run(probeArguments[1..]);
        if (DesktopUpdateControl.TryHandleStartup(args, out exitCode)) return exitCode;
        if (probeArguments.FirstOrDefault() == WebRtcSmokeTestArgument) return WebRtcRuntimeSmokeProbe.Run(probeArguments[1..]);

        // Quick Support uses the broker URL built into the assembly and never loads stored
        // settings.
        var settings = QuickSupportRuntime.Enabled ? new ClientSettings(QuickSupportRuntime.DefaultBrokerUrl, false) : ClientSettings.Load();
        StartupOptions options;
        try { options = StartupOptions.Parse(args); }
        catch (InvalidDataException exception)
        {
            DesktopMessageBox.Show(exception.Message, "Link2View", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 64;
        }
        // A stored broker may replace the parsed one.
        options = ClientMigrationCoordinator.ApplyStoredBroker(options, settings, args, QuickSupportRuntime.Enabled);
        // A language given on the command line wins over the saved one.
        UiLanguage.Use(UiLanguage.Resolve(options.Language ?? settings.Language));

        // Null when the install is not update-managed; AcquireUpdateRunLease can also end the
        // process with 75 itself.
        using var updateLease = AcquireUpdateRunLease();
        FileStream profileLease;
        // Only a pending migration maps to 75; any other IOException propagates.
        try { profileLease = ClientMigrationCoordinator.AcquireProfileRunLease(ClientMigrationCoordinator.CanRestartCommitted(args)); }
        catch (IOException exception) when (exception.Message == "MIGRATION_PENDING") { return 75; }
        // The using declarations release the migration coordinator, profile lease and update lease
        // in reverse order when Main returns.
        using var profileLeaseScope = profileLease;
        using var migration = new ClientMigrationCoordinator(args);

        // These must run before any window is created, which is why they come before Form1.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        UiExceptionRouter.InitializeForCurrentThread();

        bool hostProcess = args.Contains("--host-runtime", StringComparer.OrdinalIgnoreCase);
        bool autoHost = args.Contains("--auto-host", StringComparer.OrdinalIgnoreCase);
        bool splitViewer = false;
        ProfileProcessOwner? owner;
        // An IOException from inspection or admission leaves owner null and takes the conflict
        // path.
        try
        {
            if (hostProcess)
            {
                // When this same image holds the host lock, there is no conflict here, but
                // TryAcquire then returns null and the conflict box appears.
                if (ProfileProcessOwner.HasConflictingHost())
                {
                    DesktopMessageBox.Show(ProfileProcessOwner.ConflictText, "Link2View", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 75;
                }
                owner = ProfileProcessOwner.TryAcquire(ProfileProcessOwner.Root, host: true);
            }
            else
            {
                // PrepareViewer is false after it brought an existing instance forward or on Cancel.
                if (!QuickSupportRuntime.Enabled && !ProfileProcessOwner.PrepareViewer()) return 0;
                // A viewer beside a host process of this same image is its split viewer.
                var host = ProfileProcessOwner.Inspect(ProfileProcessOwner.Root, host: true);
                // Quick Support is never a split viewer.
                splitViewer = !QuickSupportRuntime.Enabled && host.Busy && ProfileProcessOwner.IsOwnImage(host);
                owner = ProfileProcessOwner.TryAcquire(ProfileProcessOwner.Root, host: false);
            }
        }
        catch (IOException) { owner = null; }
        if (owner is null)
        {
            ShowInstanceConflict();
            // ShowInstanceConflict sets this code to 75.
            return Environment.ExitCode;
        }
        using var ownerScope = owner;

        bool reliability = args.Contains(ReliabilityTestArgument, StringComparer.OrdinalIgnoreCase);
        bool motion = args.Contains(MotionTestArgument, StringComparer.OrdinalIgnoreCase);
        bool wpfShell = !hostProcess && !reliability && !motion;
        // The form starts hosting on its own only in a viewer process; a host process asks for the
        // start below.
        using var form = new Form1(reliability, motion, autoHost && !hostProcess,
            args.Contains(TrayArgument, StringComparer.OrdinalIgnoreCase), options.BrokerUrl,
            options.AllowUnsafePrivateLanTest, options.WebRtcMode, options.ManagedTransportMode, wpfShell);
        if (hostProcess)
        {
            // Reading form.Handle creates the hidden window whose handle TryActivate in another
            // process posts to.
            form.InitializeHostProcess();
            owner.SetWindowHandle(form.Handle);
            HostProcessRuntime.LaunchArguments = args;
            using var serving = new CancellationTokenSource();
            bool exiting = false;
            // The exiting flag lets the event and a channel request run the shutdown only once;
            // after shutdown the channel stops and the message loop ends, so Application.Run
            // returns.
            async void Exit()
            {
                if (exiting) return;
                exiting = true;
                await form.ShutdownHostProcessAsync();
                serving.Cancel();
                Application.ExitThread();
            }
            form.HostProcessExit += Exit;
            // An exit is acknowledged first; a migration or update exit only once it was prepared.
            _ = HostProcessChannel.ServeAsync(viewer: false, form.HandleHostProcessRequestAsync, serving.Token, request =>
            {
                // Any other command, or a migration or update exit that is not yet prepared,
                // leaves the process running.
                if (request.Command == HostProcessCommand.Exit ||
                    request.Command == HostProcessCommand.MigrationExit && form.MigrationExitPrepared ||
                    request.Command == HostProcessCommand.UpdateExit && form.UpdateExitPrepared)
                    form.BeginInvoke(Exit);
            });
            // The window is never shown, so its Shown start does not run: the start is asked for
            // as the viewer asks for it.
            if (autoHost) _ = form.HandleHostProcessRequestAsync(new HostProcessRequest(HostProcessCommand.Start), CancellationToken.None);
            // Runs a message loop without showing the form until Exit calls ExitThread.
            Application.Run();
            return Environment.ExitCode;
        }
        // A viewer writes its handle so that a second launch can bring it forward.
        owner.SetWindowHandle(form.Handle);
        // Every viewer but Quick Support's answers on its channel; a split one also follows its host process.
        if (splitViewer || wpfShell && !QuickSupportRuntime.Enabled) form.InitializeSplitViewer(splitViewer);
        // The WPF shell hosts every viewer; only reliability and motion runs use the WinForms
        // loop.
        if (wpfShell) DesktopApplication.Run(form);
        else Application.Run(form);
        // Whatever exit code was set during the run, 0 by default.
        return Environment.ExitCode;
    }

    private static void ShowInstanceConflict()
    {
        DesktopMessageBox.Show(QuickSupportRuntime.Text(
                "Eine andere Link2View-/SolvoVex-Instanz läuft bereits oder die Instanzprüfung ist nicht verfügbar. Beenden Sie die bisherige Instanz über das Hauptfenster oder den Infobereich und versuchen Sie es erneut.",
                "Another Link2View/SolvoVex instance is already running or the instance check is unavailable. Exit the existing instance using its main window or tray menu and try again."),
            "Link2View", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        Environment.ExitCode = 75;
    }


    /// <summary>
    /// The folder is the executable's directory with ".update" appended, a sibling folder. Without
    /// installation.json the install is not update-managed and no lease is taken.
    /// </summary>
    private static FileStream? AcquireUpdateRunLease()
    {
        string directory = Path.GetDirectoryName(Environment.ProcessPath!) + ".update";
        if (!File.Exists(Path.Combine(directory, "installation.json"))) return null;
        try
        {
            // Holding run.lock open with read sharing keeps it in use for as long as this process
            // runs.
            var lease = new FileStream(Path.Combine(directory, "run.lock"),
                FileMode.Open, FileAccess.Read, FileShare.Read);
            // An activation in progress ends the start at once with 75, after the handle is
            // released.
            if (File.Exists(Path.Combine(directory, "activation.lock")))
            {
                lease.Dispose();
                Environment.Exit(75);
                return null;
            }
            return lease;
        }
        catch (IOException)
        {
            // A missing or unopenable run.lock also ends the process with 75; Environment.Exit
            // does not return, so the returns only satisfy the compiler.
            Environment.Exit(75);
            return null;
        }
    }
}

/// <summary>
/// Holds an RSA key, a random password and its verifier for each instance; _sync keeps
/// Authenticate, SignHandshake and Dispose from overlapping.
/// </summary>
internal sealed class QuickSupportIdentity : IDisposable
{
    private readonly object _sync = new();
    private RSA? _key = RSA.Create(2048);
    private UnattendedPasswordVerifier? _verifier;
    internal string Password { get; private set; } =
        UnattendedAccessCrypto.CreateRandomPassword(UnattendedAccessCrypto.DefaultGeneratedPasswordLength);
    internal string PublicKeySpki { get; }
    internal string Fingerprint { get; }

    internal QuickSupportIdentity()
    {
        // The public key and fingerprint are derived once from the key, so they stay readable
        // after Dispose.
        PublicKeySpki = Convert.ToBase64String(_key!.ExportSubjectPublicKeyInfo());
        Fingerprint = UnattendedAccessCrypto.PublicKeyFingerprint(PublicKeySpki);
        _verifier = UnattendedAccessCrypto.CreatePasswordVerifier(Password);
    }

    internal bool Authenticate(RemoteRequestInfo request, string locator) =>
        Authenticate(request, locator, out _);

    /// <summary>
    /// Succeeds only if every check in the chain passes; operatorCommitment is set only on success.
    /// </summary>
    internal bool Authenticate(RemoteRequestInfo request, string locator,
        out string? operatorCommitment)
    {
        operatorCommitment = null;
        lock (_sync)
        {
            // Allows returns false when UnattendedAuthentication is null, and the chain stops
            // there before that value is dereferenced. Decryption is tied to the locator, the
            // requested capabilities and the current UTC time.
            if (_key == null || _verifier == null || !QuickSupportRuntime.Allows(request) ||
                !SecretValue.FixedTimeEquals(Fingerprint,
                    request.UnattendedAuthentication!.HostKeyFingerprint) ||
                !UnattendedAccessCrypto.TryDecryptAuthentication(_key,
                    request.UnattendedAuthentication, locator, request.RequestedCapabilities,
                    DateTimeOffset.UtcNow, out var payload) ||
                payload?.OperatorKeyCommitment is not { } commitment ||
                !UnattendedAccessCrypto.VerifyPassword(payload.Password, _verifier))
                return false;
            operatorCommitment = commitment;
            return true;
        }
    }

    internal string SignHandshake(ManagedHandshakeTranscript transcript)
    {
        // Throws ObjectDisposedException once Dispose has cleared the key.
        lock (_sync) return ManagedHandshakeCrypto.Sign(_key
            ?? throw new ObjectDisposedException(nameof(QuickSupportIdentity)), transcript);
    }

    /// <summary>
    /// Afterwards Authenticate returns false, SignHandshake throws and Password is empty.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _key?.Dispose();
            _key = null;
            _verifier = null;
            Password = string.Empty;
        }
    }
}

internal static class QuickSupportRuntime
{
    /// <summary>
    /// Only ever switched on, because Initialize ORs into it; a later call cannot clear it.
    /// </summary>
    internal static bool Enabled { get; private set; }
    /// <summary>
    /// Uses the assembly metadata value keyed "QuickSupportBrokerUrl" when present, otherwise the
    /// built-in default.
    /// </summary>
    internal static string DefaultBrokerUrl => typeof(QuickSupportRuntime).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>()
        .FirstOrDefault(static a => a.Key == "QuickSupportBrokerUrl")?.Value ?? "https://broker.example:8443";

    internal static void Initialize(IEnumerable<string> args)
    {
        Enabled |= args.Contains("--quick-support", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs unattended authentication, no direct discovery proof, the Control flag and no bits
    /// above the low four. For example, a mask of 0x13 fails because 0x10 lies outside 0xF.
    /// </summary>
    internal static bool Allows(RemoteRequestInfo request) =>
        request.UnattendedAuthentication != null && request.DirectDiscoveryProof == null &&
        request.RequestedCapabilities.HasFlag(RemoteCapability.Control) &&
        ((int)request.RequestedCapabilities & ~0xF) == 0;

    /// <summary>
    /// Any code other than exactly "de", including an unknown one, selects English.
    /// </summary>
    internal static string Text(string de, string en) =>
        UiLanguage.CurrentCode == "de" ? de : en;
}

internal readonly record struct RdpInspiredVideoGate(
    bool Requested,
    bool Enabled,
    string BackendId);

internal static class RdpInspiredVideoRuntimeGate
{
    public const string EnvironmentVariable = "SOLVOVEX_RDPI_SHADOW_DAMAGE";

    public static RdpInspiredVideoGate Evaluate()
    {
        // Requested unless the variable is exactly "0"; an unset variable counts as requested,
        // Enabled mirrors Requested, and the backend id is fixed.
        bool requested = !string.Equals(
            Environment.GetEnvironmentVariable(EnvironmentVariable),
            "0",
            StringComparison.Ordinal);
        return new(requested, requested, "jrs4.verified-shadow.v1");
    }
}
