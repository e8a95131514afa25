/*
 * Moves a desktop client to a new broker. A background loop looks for a signed migration envelope.
 * When it finds one, it writes a handoff file and starts a helper process from the same
 * executable. The helper, elevated if needed, checks the envelope again against trust data, asks
 * the running host and viewer processes to exit, commits the new state and restarts the processes
 * that were running. The handoff's Phase field (Pending, Stopping, Committed, Restarting) records
 * progress, so a later startup or helper run can finish or roll back. Lock files under the work
 * folder keep the loop, the helper and ordinary runs apart.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using JetUpdater;
using Microsoft.Win32;

namespace SolvoVex.Desktop;

/// <summary>
/// Only the instance runs the polling loop; the static members serve startup handling and the
/// helper process.
/// </summary>
sealed class ClientMigrationCoordinator : IDisposable
{
    /// <summary>
    /// TryHandleStartup only recognizes this when it is the first argument; the child process then
    /// runs RunHelperAsync.
    /// </summary>
    internal const string HelperArgument = "--broker-migration-helper";
    /// <summary>
    /// Lets a process restarted after a commit start even though the handoff file still exists,
    /// once CanRestartCommitted confirms the state.
    /// </summary>
    internal const string RestartArgument = "--broker-migration-restart";
    internal const string TrustResource = "SolvoVex.BrokerMigrationTrust.json";
    internal static string ProfileRoot => UnattendedAccessProfileStore.SolvoVexLocalDirectory();
    private static string WorkRoot => Path.Combine(ProfileRoot, ".migration");
    /// <summary>
    /// While this file exists, a migration is in progress. Startup, the run lease and the polling
    /// loop all react to it.
    /// </summary>
    private static string HandoffPath => Path.Combine(WorkRoot, "activation.json");
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task loop;
    /// <summary>
    /// With an explicit --broker= argument or quick support enabled, the loop is a completed task,
    /// so Dispose still works with nothing running.
    /// </summary>
    internal ClientMigrationCoordinator(string[] arguments) => this.loop = HasExplicitBroker(arguments) || QuickSupportRuntime.Enabled ? Task.CompletedTask : Task.Run(LoopAsync);
    internal static bool HasExplicitBroker(IEnumerable<string> arguments)
        => arguments.Any(argument => argument.StartsWith("--broker=", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Compares full paths case-insensitively and the SID exactly. An exception from path
    /// normalization counts as not owned.
    /// </summary>
    internal static bool IsOwnedHandoff(ClientMigrationHandoff handoff, string executable, string userSid)
    {
        try { return string.Equals(Path.GetFullPath(handoff.Executable), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) && handoff.UserSid == userSid; } catch { return false; }
    }
    /// <summary>
    /// Stored broker settings replace the options only when quick support is off and no --broker=
    /// argument is given.
    /// </summary>
    internal static StartupOptions ApplyStoredBroker(StartupOptions options, ClientSettings settings, IEnumerable<string> arguments, bool quickSupport)
        => !quickSupport && !HasExplicitBroker(arguments) ? options with
        {
            BrokerUrl = settings.BrokerUrl,
            AllowUnsafePrivateLanTest = settings.AllowUnsafePrivateLanTest
        } : options;
    /// <summary>
    /// The token source is disposed only after the loop task ends, so the loop never reads a
    /// disposed source.
    /// </summary>
    public void Dispose() { this.lifetime.Cancel(); this.loop.ContinueWith(_ => this.lifetime.Dispose(), TaskScheduler.Default); }
    /// <summary>
    /// Ordinary runs open run.lock for reading with shared read access, so the helper's exclusive
    /// open succeeds only once every such holder has closed it. A pending handoff refuses the lease
    /// unless this is a committed restart, and the stream is closed before throwing so no lock
    /// stays held.
    /// </summary>
    internal static FileStream AcquireProfileRunLease(bool committedRestart = false)
    {
        SafePath(WorkRoot); Directory.CreateDirectory(WorkRoot);
        var path = Path.Combine(WorkRoot, "run.lock"); SafePath(path);
        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        if (File.Exists(HandoffPath) && !committedRestart) { stream.Dispose(); throw new IOException("MIGRATION_PENDING"); }
        return stream;
    }
    /// <summary>
    /// Returns true when the caller should exit with exitCode instead of starting normally. The
    /// probe gives 0 or 3, launching a helper gives 75, a failed helper launch or run gives 6, and
    /// otherwise the helper's own result is used.
    /// </summary>
    internal static bool TryHandleStartup(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.FirstOrDefault() == "--migration-trust-probe")
        {
            exitCode = ProbeEmbeddedTrustHash(args.ElementAtOrDefault(1)) ? 0 : 3;
            return true;
        }
        if (args.FirstOrDefault() == HelperArgument)
        {
            // A helper started without elevation relaunches itself elevated and exits with 75. If
            // that launch throws, it exits with 6.
            if (!HostElevation.IsElevated)
            {
                try { StartHelper(elevate: true); exitCode = 75; } catch { exitCode = 6; }
                return true;
            }
            exitCode = RunHelperAsync().GetAwaiter().GetResult();
            return true;
        }
        // A confirmed committed restart carries on normally even though the handoff file is still
        // present.
        if (CanRestartCommitted(args)) return false;
        // Any other startup during a migration restarts the helper, elevated when this process is
        // not, and exits with 75. Launch failures are ignored.
        if (File.Exists(HandoffPath)) { try { StartHelper(elevate: !HostElevation.IsElevated); } catch { } exitCode = 75; return true; }
        return false;
    }
    internal static bool CanRestartCommitted(IEnumerable<string> args)
    {
        // The argument alone is not enough. The handoff must be Committed or Restarting, and the
        // stored state must be Committed for the same envelope hash. Any read failure gives false.
        if (!args.Contains(RestartArgument, StringComparer.Ordinal)) return false;
        try
        {
            var handoff = ReadHandoff();
            var state = ClientMigrationStore.ReadState();
            return handoff.Phase is "Committed" or "Restarting" && state?.Phase == "Committed"
                && state.EnvelopeHash == handoff.EnvelopeHash;
        }
        catch { return false; }
    }
    /// <summary>
    /// Serves the --migration-trust-probe startup mode. The expected value is compared exactly with
    /// Convert.ToHexString output, which is uppercase, so a lowercase hash returns false.
    /// </summary>
    internal static bool ProbeEmbeddedTrustHash(string? expected)
    {
        try
        {
            using var stream = typeof(ClientMigrationCoordinator).Assembly.GetManifestResourceStream(TrustResource);
            if (stream is null || stream.Length > 16 * 1024 || expected is null || expected.Length != 64) return false;
            using var memory = new MemoryStream(); stream.CopyTo(memory); var bytes = memory.ToArray();
            if (Convert.ToHexString(SHA256.HashData(bytes)) != expected) return false;
            var trust = JsonSerializer.Deserialize<UpdateTrust>(bytes, ReleaseSecurity.Json);
            return ValidTrust(trust);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null on any failure, and CheckAsync and the helper treat that as "no migration".
    /// </summary>
    internal static UpdateTrust? LoadTrust()
    {
        try
        {
            var executable = Environment.ProcessPath!;
            var root = Path.GetDirectoryName(executable)!;
            // This is a sibling folder, for example C:\Apps\SolvoVex gives
            // C:\Apps\SolvoVex.update\installation.json. If that file exists but fails a check,
            // null is returned with no fallback to the embedded trust.
            var installation = root + ".update/installation.json";
            if (File.Exists(installation))
            {
                // The executable and the installation file must both pass ProtectedImage before
                // the file is read.
                if (!SecureAttentionService.ProtectedImage(executable) || !SecureAttentionService.ProtectedImage(installation)) return null;
                using var stream = new FileStream(installation, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > 16 * 1024) return null;
                var metadata = JsonSerializer.Deserialize<MigrationInstallation>(stream, ReleaseSecurity.Json);
                using var identity = WindowsIdentity.GetCurrent();
                // The metadata counts only if its InstallRoot resolves to this executable's
                // folder, its UserSid equals the current user's SID and its trust passes
                // ValidTrust.
                return metadata is not null && string.Equals(Path.GetFullPath(metadata.InstallRoot), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)
                    && metadata.UserSid == identity.User?.Value && ValidTrust(metadata.Trust) ? metadata.Trust : null;
            }
            using var embedded = typeof(ClientMigrationCoordinator).Assembly.GetManifestResourceStream(TrustResource);
            if (embedded is null || embedded.Length > 16 * 1024) return null;
            var trust = JsonSerializer.Deserialize<UpdateTrust>(embedded, ReleaseSecurity.Json);
            return ValidTrust(trust) ? trust : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The product and platform must match, ReleaseSecurity.ValidateTrust must not throw, and the
    /// key must be a 3072-bit RSA SubjectPublicKeyInfo. The import must consume every decoded byte,
    /// so trailing data after the key is rejected.
    /// </summary>
    private static bool ValidTrust(UpdateTrust? trust)
    {
        if (trust is null || trust.Product != "solvovex" || trust.Platform != "win-x64") return false;
        try
        {
            ReleaseSecurity.ValidateTrust(trust);
            using var rsa = RSA.Create(); rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trust.PublicKey), out var bytesRead);
            return rsa.KeySize == 3072 && bytesRead == Convert.FromBase64String(trust.PublicKey).Length;
        }
        catch { return false; }
    }

    /// <summary>
    /// The first check runs after 10 seconds, then one every 30 minutes. A failed check is
    /// swallowed so polling continues, and cancellation during any delay ends the loop.
    /// </summary>
    private async Task LoopAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), this.lifetime.Token);
            while (!this.lifetime.IsCancellationRequested)
            {
                try { await CheckAsync(this.lifetime.Token); } catch (Exception) { }
                await Task.Delay(TimeSpan.FromMinutes(30), this.lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// If a handoff already exists, only the helper is started again. Otherwise the coordinator
    /// lock is needed, so the check is skipped while a helper holds it. Network calls share a
    /// 15-second limit linked to the loop's lifetime.
    /// </summary>
    private static async Task CheckAsync(CancellationToken cancellation)
    {
        var trust = LoadTrust(); if (trust is null) return;
        if (File.Exists(HandoffPath)) { StartHelper(); return; }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var coordinator = TryCoordinatorLease(); if (coordinator is null) return;
        var settings = ClientSettings.Load();
        var current = ClientMigrationStore.ReadState()?.Sequence ?? 0;
        using var client = new BrokerMigrationClient(trust);
        var candidate = await client.DiscoverAsync(settings.BrokerUrl, current, timeout.Token); if (candidate is null) return;
        await client.VerifyTargetAsync(candidate, timeout.Token);
        var host = await StatusAsync(false, timeout.Token);
        var viewer = await StatusAsync(true, timeout.Token);
        // No migration starts while either process reports busy, or when neither process is
        // running, since there would be nothing to restart.
        if (host?.MigrationBusy == true || viewer?.MigrationBusy == true) return;
        if (host is null && viewer is null) return;
        using var owner = WindowsIdentity.GetCurrent();
        // Version 1 matches what ReadHandoff accepts. The presence and activity flags later tell
        // RestartAbsent which processes to start and whether the host gets --auto-host.
        var handoff = new ClientMigrationHandoff(1, Environment.ProcessPath!, owner.User!.Value, candidate.Envelope,
            candidate.EnvelopeHash, host is not null, host?.Active == true, viewer is not null, "Pending");
        // The file is written before the helper starts because the helper reads it first.
        AtomicWrite(HandoffPath, handoff); StartHelper();
    }

    /// <summary>
    /// Returns null when that process is not running. Otherwise it sends a status command with a
    /// 2000 timeout argument.
    /// </summary>
    private static async Task<HostProcessState?> StatusAsync(bool viewer, CancellationToken ct) =>
        HostProcessOwner.IsRunning(viewer)
            ? await HostProcessChannel.CallAsync(viewer, new(HostProcessCommand.MigrationStatus), ct, 2000)
            : null;

    /// <summary>
    /// The child is started and its handle released at once; it is never waited for.
    /// </summary>
    private static void StartHelper(bool elevate = false)
    {
        if (elevate) { using var _ = Process.Start(HostElevation.CreateRestartInfo(Environment.ProcessPath!, [HelperArgument])); return; }
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { HelperArgument } });
    }

    /// <summary>
    /// Opened with FileShare.None, so only one holder at a time. An IOException from a busy lock
    /// gives null, while other exceptions propagate.
    /// </summary>
    private static FileStream? TryCoordinatorLease()
    {
        SafePath(WorkRoot); Directory.CreateDirectory(WorkRoot);
        var path = Path.Combine(WorkRoot, "coordinator.lock"); SafePath(path);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// A single 45-second limit covers the whole run. There are three paths: finish an interrupted
    /// apply, restart after an earlier commit, or run the full migration. Exit code 0 means success
    /// and 6 means failure.
    /// </summary>
    private static async Task<int> RunHelperAsync()
    {
        ClientMigrationHandoff? pending = null;
        FileStream? coordinator = null;
        var acknowledged = new List<int>();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            while (coordinator is null)
            {
                // Polls every 100 ms. When the 45 seconds run out, the delay throws and the catch
                // returns 6.
                coordinator = TryCoordinatorLease(); if (coordinator is null) await Task.Delay(100, timeout.Token);
            }
            var handoff = ReadHandoff();
            using var identity = WindowsIdentity.GetCurrent();
            if (!IsOwnedHandoff(handoff, Environment.ProcessPath!, identity.User?.Value ?? "") || !HostElevation.IsElevated)
                throw new InvalidDataException();
            // Set as soon as ownership is confirmed so the failure path knows which handoff it may
            // roll back.
            pending = handoff;
            var recordRecovery = ClientMigrationStore.ReadState();
            // A stored state that is not yet committed means an earlier apply was interrupted. It
            // must belong to this envelope, and it is completed under the updater, profile and
            // update run locks.
            if (recordRecovery is not null && recordRecovery.Phase != "Committed")
            {
                if (recordRecovery.EnvelopeHash != handoff.EnvelopeHash) throw new InvalidDataException();
                using var updaterForRecovery = AcquireUpdaterLease();
                using var recoveryProfile = await WaitExclusiveAsync(Path.Combine(WorkRoot, "run.lock"), timeout.Token);
                using var recoveryUpdateRun = File.Exists(Path.GetDirectoryName(Environment.ProcessPath!)! + ".update/installation.json")
                    ? await WaitExclusiveAsync(Path.GetDirectoryName(Environment.ProcessPath!)! + ".update/run.lock", timeout.Token) : null;
                ClientMigrationStore.ResumePending();
                handoff = handoff with { Phase = "Committed" }; AtomicWrite(HandoffPath, handoff);
                // The run locks are released before restarting because restarted processes take
                // run.lock themselves, which an exclusive holder would block.
                recoveryProfile.Dispose(); recoveryUpdateRun?.Dispose();
                await RestartAsync(handoff, timeout.Token); File.Delete(HandoffPath); return 0;
            }
            // The envelope was already committed, so only the restart remains.
            if (recordRecovery?.Phase == "Committed" && recordRecovery.EnvelopeHash == handoff.EnvelopeHash)
            {
                handoff = handoff with { Phase = "Restarting" }; AtomicWrite(HandoffPath, handoff);
                await RestartAsync(handoff, timeout.Token); File.Delete(HandoffPath); return 0;
            }
            var trust = LoadTrust() ?? throw new InvalidDataException();
            var current = recordRecovery?.Sequence ?? 0;
            // When the stored state already has this envelope, the sequence given to Verify steps
            // back one, so stored 5 becomes 4, while Math.Max keeps a stored 0 at 0.
            if (recordRecovery?.EnvelopeHash == handoff.EnvelopeHash) current = Math.Max(0, current - 1);
            var migration = BrokerMigrationSecurity.Verify(handoff.Envelope, trust, DateTimeOffset.UtcNow, current);
            // The hash recomputed from the envelope must equal the recorded hash, or the handoff
            // is rejected.
            if (BrokerMigrationSecurity.EnvelopeHash(handoff.Envelope) != handoff.EnvelopeHash) throw new InvalidDataException();
            var candidate = new BrokerMigrationCandidate(migration, handoff.Envelope, handoff.EnvelopeHash);
            using var client = new BrokerMigrationClient(trust);
            // The target is checked now and again right before Apply, after the peers have
            // stopped.
            await client.VerifyTargetAsync(candidate, timeout.Token);
            using var updaterLease = AcquireUpdaterLease();
            var host0 = await StatusAsync(false, timeout.Token);
            var viewer0 = await StatusAsync(true, timeout.Token);
            if (host0?.MigrationBusy == true || viewer0?.MigrationBusy == true) throw new InvalidOperationException("MIGRATION_BUSY");
            // Stopping is written before any process is asked to exit. That way the failure path
            // knows peers may already be down and must be started again.
            handoff = handoff with { Phase = "Stopping" }; AtomicWrite(HandoffPath, handoff); pending = handoff;
            // The viewer is asked first, then the host. Each must confirm MigrationExitPrepared,
            // or the run aborts, and confirmed process IDs are kept for waiting.
            foreach (var viewer in new[] { true, false })
            {
                if (!HostProcessOwner.IsRunning(viewer)) continue;
                var state = await HostProcessChannel.CallAsync(viewer, new(HostProcessCommand.MigrationExit), timeout.Token, 4000);
                if (!state.MigrationExitPrepared) throw new InvalidOperationException("MIGRATION_BUSY"); acknowledged.Add(state.ProcessId);
            }
            foreach (var pid in acknowledged) await WaitForExitAsync(pid, timeout.Token);
            // Exclusive access succeeds only after every ordinary run has closed its shared
            // run.lock.
            using var profileRunLease = await WaitExclusiveAsync(Path.Combine(WorkRoot, "run.lock"), timeout.Token);
            using var updateRunLease = File.Exists(Path.GetDirectoryName(Environment.ProcessPath!)! + ".update/installation.json")
                ? await WaitExclusiveAsync(Path.GetDirectoryName(Environment.ProcessPath!)! + ".update/run.lock", timeout.Token) : null;
            await client.VerifyTargetAsync(candidate, timeout.Token);
            // Apply, Committed and Restarting are saved in separate steps. A crash in between
            // leaves a state that the recovery branches above can resume.
            ClientMigrationStore.Apply(migration, handoff.EnvelopeHash); handoff = handoff with { Phase = "Committed" };
            AtomicWrite(HandoffPath, handoff);
            handoff = handoff with { Phase = "Restarting" }; AtomicWrite(HandoffPath, handoff);
            profileRunLease.Dispose(); updateRunLease?.Dispose();
            await RestartAsync(handoff, timeout.Token); File.Delete(HandoffPath); return 0;
        }
        catch
        {
            try
            {
                // Rolls back only when this helper held the coordinator lock and accepted the
                // handoff, and the new state was not applied: no stored state, or a commit for
                // another envelope. In any other case the handoff stays for a later helper run.
                var stateAfterFailure = ClientMigrationStore.ReadState();
                if (coordinator is not null && pending is not null
                    && (stateAfterFailure is null || (stateAfterFailure.Phase == "Committed" && stateAfterFailure.EnvelopeHash != pending.EnvelopeHash)))
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    foreach (var pid in acknowledged) await WaitForExitAsync(pid, timeout.Token);
                    // If peers had been stopped, the helper waits for any that still report
                    // prepared, deletes the handoff and starts them again without the restart
                    // argument, all within 15 seconds.
                    if (pending.Phase == "Stopping") await WaitStoppingPeersAsync(StatusAsync, WaitForExitAsync, timeout.Token);
                    using var updaterLease = AcquireUpdaterLease();
                    File.Delete(HandoffPath);
                    if (pending.Phase == "Stopping") RestartAbsent(pending, false);
                }
            }
            catch { }
            // Returns 6 whether or not the rollback succeeded.
            return 6;
        }
        finally { coordinator?.Dispose(); }
    }
    /// <summary>
    /// GetProcessById throws ArgumentException for a process that is already gone, which counts as
    /// exited.
    /// </summary>
    internal static async Task WaitForExitAsync(int pid, CancellationToken ct)
    {
        try { using var process = Process.GetProcessById(pid); await process.WaitForExitAsync(ct); }
        catch (ArgumentException) { }
    }
    /// <summary>
    /// The status and wait calls come in as delegates. Viewer, then host, is awaited only if it
    /// reports MigrationExitPrepared.
    /// </summary>
    internal static async Task WaitStoppingPeersAsync(Func<bool, CancellationToken, Task<HostProcessState?>> status,
        Func<int, CancellationToken, Task> wait, CancellationToken ct)
    {
        foreach (var viewer in new[] { true, false })
        {
            var state = await status(viewer, ct);
            if (state?.MigrationExitPrepared == true) await wait(state.ProcessId, ct);
        }
    }
    /// <summary>
    /// Returns null when there is no installation file. It throws while activation.lock exists, and
    /// otherwise returns an exclusive updater.lock that the caller holds across the critical steps.
    /// </summary>
    private static IDisposable? AcquireUpdaterLease()
    {
        var update = Path.GetDirectoryName(Environment.ProcessPath!)! + ".update";
        if (!File.Exists(Path.Combine(update, "installation.json"))) return null;
        if (File.Exists(Path.Combine(update, "activation.lock"))) throw new IOException();
        return new FileStream(Path.Combine(update, "updater.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Retries every 100 ms until the exclusive open succeeds or the token is cancelled.
    /// </summary>
    internal static async Task<FileStream> WaitExclusiveAsync(string path, CancellationToken ct)
    {
        SafePath(path);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(100, ct); }
        }
    }

    /// <summary>
    /// After starting any missing processes, polls every 100 ms until each recorded process is
    /// running. Only the token bounds the wait.
    /// </summary>
    private static async Task RestartAsync(ClientMigrationHandoff handoff, CancellationToken ct)
    {
        RestartAbsent(handoff, committed: true);
        while ((handoff.HostPresent && !HostProcessOwner.IsRunning(false)) || (handoff.ViewerPresent && !HostProcessOwner.IsRunning(true))) await Task.Delay(100, ct);
    }

    /// <summary>
    /// The host is started with --host-runtime, plus --auto-host if it was active. The viewer gets
    /// no arguments except the restart marker, and that marker is added only for committed
    /// restarts.
    /// </summary>
    private static void RestartAbsent(ClientMigrationHandoff handoff, bool committed)
    {
        if (handoff.HostPresent && !HostProcessOwner.IsRunning(false))
        {
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            info.ArgumentList.Add("--host-runtime"); if (handoff.HostActive) info.ArgumentList.Add("--auto-host");
            if (committed) info.ArgumentList.Add(RestartArgument); using var _ = Process.Start(info);
        }
        if (handoff.ViewerPresent && !HostProcessOwner.IsRunning(true))
        {
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            if (committed) info.ArgumentList.Add(RestartArgument); using var _ = Process.Start(info);
        }
    }

    /// <summary>
    /// Files over 128 KiB, versions other than 1 and phases outside the four known values are all
    /// rejected.
    /// </summary>
    private static ClientMigrationHandoff ReadHandoff()
    {
        SafePath(HandoffPath); using var stream = new FileStream(HandoffPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 128 * 1024) throw new InvalidDataException();
        var value = JsonSerializer.Deserialize<ClientMigrationHandoff>(stream, ReleaseSecurity.Json) ?? throw new InvalidDataException();
        if (value.Version is not 1 || value.Phase is not ("Pending" or "Stopping" or "Committed" or "Restarting")) throw new InvalidDataException();
        return value;
    }
    /// <summary>
    /// Checks the path, then serializes with the shared JSON options and hands the bytes to
    /// ReleaseSecurity.AtomicWrite.
    /// </summary>
    private static void AtomicWrite<T>(string path, T value) { SafePath(path); ReleaseSecurity.AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(value, ReleaseSecurity.Json)); }
    /// <summary>
    /// Walks from the full path up to the root, for example x.lock, then B, then A, then C:\ for
    /// C:\A\B\x.lock. Parts that do not exist are skipped, and any existing reparse point throws.
    /// </summary>
    private static void SafePath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException();
    }
}
