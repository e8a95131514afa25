/*
 * Keeps distribution jobs, recipient lists, tunnel preferences and runs in one protected JSON
 * record and delivers staged parts to targets on a timer. Every mutation goes through Change,
 * which reloads the record under _gate, the profile gate and the record lock, applies the edit,
 * writes it back and only then replaces _state and raises Changed. ActivateAsync stages a run's
 * parts on disk and schedules it; Start runs RunDueAsync every five seconds, which resets stale
 * results, collects due ones, delivers them through IDistributionTransport one run at a time and
 * settles finished runs. _running holds a cancellation source per delivering run, so stop, delete
 * and dispose can cut a delivery short.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

/// <summary>
/// The way a distribution reaches its targets: an access check, a stored unattended credential, and
/// the delivery of a run's staged parts over a data channel to one target.
/// </summary>
internal interface IDistributionTransport
{
    Task CheckAccessAsync(DistributionTarget target, CancellationToken ct);
    /// <summary>
    /// Receives the caller's target after NormalizeTarget, together with the plain password.
    /// </summary>
    Task SaveCredentialAsync(DistributionTarget target, string password, CancellationToken ct);
    /// <summary>Sends parts in order; sent is called after each part the target confirmed.</summary>
    Task SendAsync(DistributionTarget target, DistributionJob job, IReadOnlyList<DistributionPart> parts, Action<DistributionPart> sent, CancellationToken ct);
}

/// <summary>
/// Runs the jobs that ExtendedDistribution's records describe. The whole state lives in one
/// protected record (distribution/jobs.bin under the profile root, the file the broker migration
/// rewrites), read again for every change; each scheduler pass holds distribution/scheduler, so
/// only one process delivers at a time and a migration is refused while a pass runs.
/// </summary>
internal sealed class DistributionService : IAsyncDisposable
{
    /// <summary>
    /// Upper bound passed to Read for the record size, 64 MiB.
    /// </summary>
    const int MaximumBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Guards _state and _running; Change holds it for the whole rewrite of the record.
    /// </summary>
    readonly object _gate = new();
    readonly string _root;
    readonly IProtectedRecordStore _store;
    readonly IDistributionTransport _transport;
    /// <summary>
    /// Runs delivering in this process, each with a source linked to the pass's token.
    /// </summary>
    readonly Dictionary<Guid, CancellationTokenSource> _running = [];
    readonly CancellationTokenSource _lifetime = new();
    DistributionState _state;
    /// <summary>
    /// Counts committed changes; read through Interlocked so other threads can poll for updates.
    /// </summary>
    long _revision;
    Task? _scheduler;

    public event Action? Changed;

    internal DistributionService(IDistributionTransport transport, string? profileRoot = null, IProtectedRecordStore? store = null)
    {
        _root = ClientMigrationStore.ProfileRoot(profileRoot);
        _store = store ?? new WindowsProtectedRecordStore(Path.Combine(_root, "distribution", "jobs.bin"));
        _transport = transport;
        Directory.CreateDirectory(Path.Combine(_root, "distribution"));
        // The migration store's read guard is checked before the first load.
        ClientMigrationStore.GuardRead(_root);
        // The initial load holds the record lock, like every later Load inside Change.
        using (_store.Acquire()) _state = Load();
    }

    public long Revision => Interlocked.Read(ref _revision);

    public string Status
    {
        get
        {
            lock (_gate)
                return _state.Jobs.Count == 0 ? UiLanguage.Text("extended.noJobs")
                    : HasPendingWorkLocked() ? UiLanguage.Text("extended.active")
                    : UiLanguage.Text("extended.jobs") + ": " + _state.Jobs.Count.ToString(CultureInfo.CurrentCulture);
        }
    }

    public bool HasPendingWork { get { lock (_gate) return HasPendingWorkLocked(); } }

    /// <summary>
    /// Pending when a delivery runs here or any stored run is in an active state, which includes
    /// runs still scheduled.
    /// </summary>
    bool HasPendingWorkLocked() => _running.Count > 0 || _state.Runs.Any(r => DistributionValidation.Active(r.State));

    /// <summary>
    /// Callers get a clone, so edits to it do not touch the service's state.
    /// </summary>
    public DistributionState Snapshot() { lock (_gate) return DistributionValidation.Clone(_state); }

    public TunnelPreference? TunnelFor(string target)
    {
        // Target names match ignoring case, as in SaveTunnel's replacement, so one preference is
        // kept per target name.
        lock (_gate) return _state.Tunnels.FirstOrDefault(x => x.Target.Equals(target, StringComparison.OrdinalIgnoreCase)) is { } found ? DistributionValidation.Clone(found) : null;
    }

    public void SaveTunnel(TunnelPreference value) => Change(state =>
    {
        state.Tunnels.RemoveAll(x => x.Target.Equals(value.Target, StringComparison.OrdinalIgnoreCase));
        state.Tunnels.Add(DistributionValidation.Clone(value));
    });

    /// <summary>Validates and stores a draft; an active job is changed only by stopping it first.</summary>
    public DistributionJob Save(DistributionJob job)
    {
        var copy = DistributionValidation.Clone(job);
        DistributionValidation.Validate(copy, false);
        Change(state =>
        {
            var index = state.Jobs.FindIndex(x => x.Id == copy.Id);
            // Thrown inside Change, so nothing is written and the stored job stays as it was.
            if (index >= 0 && DistributionValidation.Active(state.Jobs[index].State)) throw new InvalidOperationException(UiLanguage.Text("extended.stopBeforeEdit"));
            // Saving resets the state to "Gespeichert" and raises the revision: a job stored at
            // revision 3 comes back as 4, a new one as 1.
            copy.State = "Gespeichert";
            copy.Revision = index >= 0 ? state.Jobs[index].Revision + 1 : 1;
            if (index >= 0) state.Jobs[index] = copy; else state.Jobs.Add(copy);
        });
        return DistributionValidation.Clone(copy);
    }

    /// <summary>An unsaved copy under a new id.</summary>
    public DistributionJob Copy(DistributionJob job)
    {
        var copy = DistributionValidation.Clone(job);
        // The copy is not stored; a later Save adds it as a new job at revision 1.
        copy.Id = Guid.NewGuid(); copy.State = "Gespeichert"; copy.Revision = 1;
        return copy;
    }

    public void SaveList(RecipientList list) => Change(state =>
    {
        state.Lists.RemoveAll(x => x.Id == list.Id);
        state.Lists.Add(DistributionValidation.Clone(list));
    });

    public void DeleteList(Guid id) => Change(state => state.Lists.RemoveAll(x => x.Id == id));

    /// <summary>Stops the job's runs first; with removeLogs its runs go as well.</summary>
    public void DeleteJob(Guid id, bool removeLogs)
    {
        // In-process deliveries are signalled before the record changes; their own later updates
        // find nothing when the run is gone.
        Cancel(r => r.Definition.Id == id);
        List<Guid> removed = [];
        Change(state =>
        {
            state.Jobs.RemoveAll(x => x.Id == id);
            foreach (var run in state.Runs.Where(r => r.Definition.Id == id)) Interrupt(run);
            // The removed runs' ids are collected so their part folders can be deleted after
            // Change returns; without removeLogs the runs stay as interrupted history.
            if (removeLogs) removed = state.Runs.Where(r => r.Definition.Id == id).Select(r => r.Id).ToList();
            state.Runs.RemoveAll(r => removed.Contains(r.Id));
        });
        // Folder deletion runs outside the lock; a failure is only logged.
        foreach (var run in removed) DeleteParts(run);
    }

    public void DeleteRun(Guid id)
    {
        Cancel(r => r.Id == id);
        Change(state => state.Runs.RemoveAll(r => r.Id == id));
        DeleteParts(id);
    }

    void DeleteParts(Guid run)
    {
        // IO and access errors are logged, not thrown, so a locked part file leaves the folder
        // behind while the run still leaves the record.
        try { if (Directory.Exists(RunFolder(run))) Directory.Delete(RunFolder(run), true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ClientDiagnostics.Exception("distribution", "parts_delete_failed", exception); }
    }

    /// <summary>Ends the job's scheduled and running deliveries; their results stay as Interrupted.</summary>
    public Task StopAsync(Guid jobId)
    {
        Cancel(r => r.Definition.Id == jobId);
        Change(state =>
        {
            foreach (var run in state.Runs.Where(r => r.Definition.Id == jobId)) Interrupt(run);
            // Only an active job is marked; a saved draft keeps its state.
            if (state.Jobs.FirstOrDefault(x => x.Id == jobId) is { } job && DistributionValidation.Active(job.State)) job.State = "Unterbrochen";
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates the saved job, stages its sources under distribution/runs/{run} (folders as archive
    /// parts, each part hashed) and schedules a run with one waiting result per target.
    /// </summary>
    public async Task ActivateAsync(DistributionJob job, CancellationToken ct)
    {
        var definition = DistributionValidation.Clone(job);
        // Validation and the active check come before anything is staged; the active check reads
        // the in-memory state.
        DistributionValidation.Validate(definition, true);
        lock (_gate)
        {
            var saved = _state.Jobs.FirstOrDefault(x => x.Id == definition.Id);
            if (saved is not null && DistributionValidation.Active(saved.State)) throw new InvalidOperationException(UiLanguage.Text("extended.alreadyActive"));
        }
        var run = new DistributionRun { Definition = definition };
        var folder = RunFolder(run.Id);
        Directory.CreateDirectory(folder);
        try
        {
            for (var source = 0; source < definition.Sources.Count; source++)
            {
                using var batch = await TransferArchivePreparer.PrepareBatchAsync(definition.Sources[source], ct).ConfigureAwait(false);
                for (var index = 0; index < batch.Parts.Count; index++)
                {
                    var prepared = batch.Parts[index];
                    // Parts are numbered across all sources in order, 00000.part, 00001.part and
                    // so on, since the name follows run.Parts.Count.
                    var file = Path.Combine(folder, $"{run.Parts.Count:D5}.part");
                    await using (var input = new FileStream(prepared.PayloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
                    await using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                        await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    string hash;
                    // The hash is taken from the staged copy and stored as uppercase hex.
                    await using (var staged = File.OpenRead(file)) hash = Convert.ToHexString(await SHA256.HashDataAsync(staged, ct).ConfigureAwait(false));
                    // Each part records its batch, its index in the batch, the batch size and its
                    // source index; DeliverAsync treats a batch's last index as the end of that
                    // source.
                    run.Parts.Add(new(file, prepared.DisplayName, hash, new FileInfo(file).Length, prepared.IsArchive, prepared.RootName,
                        prepared.OriginalLength, batch.BatchId, index, batch.Parts.Count, source));
                }
            }
        }
        catch
        {
            // Staging that fails or is cancelled removes the whole run folder, and nothing is
            // written to the record.
            DeleteParts(run.Id);
            throw;
        }
        // The definition is marked "Geplant" before it is cloned into the record, so the stored
        // job shows the run's state.
        run.State = definition.State = "Geplant";
        // Every target starts waiting with its first attempt due at the job's StartUtc.
        run.Results = definition.Targets.Select(t => new DistributionResult { Target = DistributionValidation.Clone(t), NextUtc = definition.StartUtc }).ToList();
        Change(state =>
        {
            var index = state.Jobs.FindIndex(x => x.Id == definition.Id);
            var stored = DistributionValidation.Clone(definition);
            // An existing job keeps its stored revision; activation does not count as an edit.
            if (index >= 0) { stored.Revision = state.Jobs[index].Revision; state.Jobs[index] = stored; } else state.Jobs.Add(stored);
            state.Runs.Add(run);
        });
    }

    public Task CheckAccessAsync(DistributionTarget target, CancellationToken ct) => _transport.CheckAccessAsync(Normalized(target), ct);

    /// <summary>Checks and stores the target's access; the target is normalized in place.</summary>
    public async Task SaveCredentialAsync(DistributionTarget target, string password, CancellationToken ct)
    {
        // Unlike CheckAccessAsync, which sends a normalized copy, this changes the caller's
        // object.
        target.Target = DistributionValidation.NormalizeTarget(target.Target);
        await _transport.SaveCredentialAsync(target, password, ct).ConfigureAwait(false);
    }

    static DistributionTarget Normalized(DistributionTarget target)
    {
        var copy = DistributionValidation.Clone(target);
        copy.Target = DistributionValidation.NormalizeTarget(copy.Target);
        return copy;
    }

    /// <summary>Starts the scheduler: one pass now, then one every five seconds until disposal.</summary>
    public void Start()
    {
        // A second Start is ignored once a scheduler task exists.
        if (_scheduler is not null) return;
        _scheduler = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            // The do-while runs the first pass at once, before the first five-second tick.
            do
            {
                try { await RunDueAsync(DateTimeOffset.UtcNow, _lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { break; }
                catch (Exception exception) { ClientDiagnostics.Exception("distribution", "scheduler_failed", exception); }
            } while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false));
        });
    }

    /// <summary>
    /// One scheduler pass, skipped while another process (or a migration) holds the scheduler lock.
    /// Results another pass left running were cut off with it and wait again; a run whose deadline
    /// passed before it started is marked Start missed, every due waiting result of an active run
    /// is delivered, and a run whose results all ended takes its final state (Succeeded only when
    /// every target succeeded).
    /// </summary>
    internal async Task RunDueAsync(DateTimeOffset now, CancellationToken ct)
    {
        // The file lock is held for the whole pass; when someone else holds it, the pass does
        // nothing.
        if (!InterprocessFileLock.TryAcquire(Path.Combine(_root, "distribution", "scheduler"), out var scheduler)) return;
        using var held = scheduler;
        List<(DistributionRun Run, DistributionResult Result)> due = [];
        Change(state =>
        {
            // Results still "Läuft" or "Prüfen" in a running run were cut off with an earlier
            // pass; they go back to "Wartet" and become due again.
            foreach (var result in state.Runs.Where(r => r.State == "Läuft").SelectMany(r => r.Results).Where(x => x.State is "Läuft" or "Prüfen"))
                result.State = "Wartet";
            // Runs already delivering in this process are skipped.
            foreach (var run in state.Runs.Where(r => DistributionValidation.Active(r.State) && !_running.ContainsKey(r.Id)))
            {
                // A scheduled run whose deadline has passed never starts: with start 10:00 and
                // deadline 10:05, a pass at 10:06 that finds it "Geplant" marks the run, its
                // results and the job "Start verpasst".
                if (run.State == "Geplant" && run.Definition.DeadlineUtc is { } deadline && deadline <= now)
                {
                    run.State = "Start verpasst";
                    foreach (var result in run.Results) result.State = "Start verpasst";
                    SetJobState(state, run);
                    continue;
                }
                // Not started yet; it stays "Geplant" until a pass at or after StartUtc.
                if (run.Definition.StartUtc > now) continue;
                run.State = "Läuft"; SetJobState(state, run);
                // Only waiting results whose NextUtc has come are collected; those waiting for a
                // later retry stay for a later pass.
                foreach (var result in run.Results.Where(x => x.State == "Wartet" && x.NextUtc <= now)) due.Add((run, result));
            }
        });
        // Runs are delivered one after another, and within a run target by target, all in this
        // pass.
        foreach (var group in due.GroupBy(x => x.Run.Id))
        {
            var run = group.First().Run;
            CancellationTokenSource cancellation;
            // Registered under _gate so Cancel can find it; linked to the pass token so disposal
            // cancels it as well.
            lock (_gate) _running[run.Id] = cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                foreach (var (_, result) in group) await DeliverAsync(run.Id, result.Target.Key, now, cancellation.Token).ConfigureAwait(false);
            }
            finally { lock (_gate) _running.Remove(run.Id); cancellation.Dispose(); }
        }
        Change(state =>
        {
            // A running run settles when none of its results is still waiting, running or
            // checking; a result held for a retry keeps it "Läuft".
            foreach (var run in state.Runs.Where(r => r.State == "Läuft" && !_running.ContainsKey(r.Id) && r.Results.All(x => x.State is not ("Wartet" or "Läuft" or "Prüfen"))))
            {
                // Any result other than "Erfolgreich" makes the run "Unterbrochen", e.g. three
                // targets where one ran out of retries.
                run.State = run.Results.All(x => x.State == "Erfolgreich") ? "Erfolgreich" : "Unterbrochen";
                SetJobState(state, run);
            }
        });
        // Thrown after settling, so a cancelled pass still records final states before the caller
        // sees the cancellation.
        ct.ThrowIfCancellationRequested();
    }

    async Task DeliverAsync(Guid runId, string key, DateTimeOffset now, CancellationToken ct)
    {
        DistributionJob job; List<DistributionPart> parts; DistributionTarget target; int attempt;
        lock (_gate)
        {
            var run = _state.Runs.FirstOrDefault(x => x.Id == runId);
            var result = run?.Results.FirstOrDefault(x => x.Target.Key == key);
            // The result may have changed or gone since it was collected; only a still waiting
            // result is delivered.
            if (run is null || result is null || result.State != "Wartet") return;
            job = DistributionValidation.Clone(run.Definition);
            // Sources already delivered in an earlier attempt are not sent again.
            parts = run.Parts.Where(p => p.SourceIndex >= result.CompletedSources).ToList();
            target = DistributionValidation.Clone(result.Target);
            // Attempts counts every try including the first: a result that failed twice is sent as
            // attempt 3.
            attempt = result.Attempts + 1;
        }
        // Marked "Läuft" in the record before sending, so if this process stops mid-send a later
        // pass finds it and resets it to "Wartet".
        Update(runId, key, (run, result) => { result.State = "Läuft"; result.Attempts = attempt; });
        string outcome;
        try
        {
            await _transport.SendAsync(target, job, parts, part =>
            {
                // Only confirmation of a batch's last part completes its source: the last part of
                // source 1 sets CompletedSources to 2, so a retry sends parts from source 2 on.
                if (part.Index == part.Count - 1) Update(runId, key, (_, result) => result.CompletedSources = part.SourceIndex + 1);
            }, ct).ConfigureAwait(false);
            outcome = "Erfolgreich";
            Update(runId, key, (run, result) => { result.State = outcome; result.Detail = ""; });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            outcome = "Unterbrochen";
            Update(runId, key, (run, result) => result.State = outcome);
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("distribution", "delivery_failed", exception);
            outcome = exception.Message;
            // A failed attempt waits RetryMinutes for the next one, unless the retries are used up
            // or the next attempt would fall after the deadline.
            Update(runId, key, (run, result) =>
            {
                var next = now.AddMinutes(run.Definition.RetryMinutes);
                // now is the pass start, not the failure time. With RetryMinutes 10, MaxRetries 2
                // and deadline 12:00, attempt 2 in a pass at 11:40 retries at 11:50; in a pass at
                // 11:55 the next try would be 12:05, so it is interrupted; a failed attempt 3
                // stops since 3 > 2.
                var retry = result.Attempts <= run.Definition.MaxRetries && (run.Definition.DeadlineUtc is not { } deadline || next < deadline);
                result.State = retry ? "Wartet" : "Unterbrochen"; result.NextUtc = next; result.Detail = exception.Message;
            });
        }
        // Every attempt adds one log line whose outcome is the state name or the failure message.
        Update(runId, key, (run, _) => run.Log.Add(new(DateTimeOffset.UtcNow, target.Name, attempt, outcome)));
    }

    /// <summary>
    /// Run and result are looked up again by id and key in the freshly loaded state; if either is
    /// gone, nothing changes but the record is still written.
    /// </summary>
    void Update(Guid runId, string key, Action<DistributionRun, DistributionResult> change) => Change(state =>
    {
        var run = state.Runs.FirstOrDefault(x => x.Id == runId);
        var result = run?.Results.FirstOrDefault(x => x.Target.Key == key);
        if (run is not null && result is not null) change(run, result);
    });

    static void SetJobState(DistributionState state, DistributionRun run)
    {
        // The job mirrors its run's state; a job already deleted is skipped.
        if (state.Jobs.FirstOrDefault(x => x.Id == run.Definition.Id) is { } job) job.State = run.State;
    }

    static void Interrupt(DistributionRun run)
    {
        // Settled runs keep their final state; only active runs and their unfinished results
        // become "Unterbrochen".
        if (!DistributionValidation.Active(run.State)) return;
        run.State = "Unterbrochen";
        foreach (var result in run.Results.Where(x => x.State is "Wartet" or "Läuft" or "Prüfen")) result.State = "Unterbrochen";
    }

    void Cancel(Func<DistributionRun, bool> match)
    {
        lock (_gate)
        {
            // Only signals running deliveries; callers change the record afterwards.
            foreach (var run in _state.Runs.Where(match))
                if (_running.TryGetValue(run.Id, out var cancellation)) cancellation.Cancel();
        }
    }

    /// <summary>CSV of a run's results, one line per target, separated by semicolons.</summary>
    public static string Export(DistributionRun run)
    {
        static string Field(object? value)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // A field holding a separator, quote or line break is quoted with inner quotes
            // doubled: a"b;c becomes "a""b;c".
            return text.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }
        var csv = new StringBuilder();
        csv.AppendLine("Name;Target;Broker;State;Attempts;Detail");
        foreach (var result in run.Results)
            csv.AppendLine(string.Join(";", new object[] { result.Target.Name, result.Target.Target, result.Target.Broker, result.State, result.Attempts, result.Detail }.Select(Field)));
        return csv.ToString();
    }

    /// <summary>
    /// Run folders use the id's 32 hex digits without hyphens.
    /// </summary>
    string RunFolder(Guid id) => Path.Combine(_root, "distribution", "runs", id.ToString("N"));

    DistributionState Load()
    {
        var plaintext = _store.Read(MaximumBytes);
        // A missing record starts an empty state.
        if (plaintext is null) return new();
        // Only Version 1 is accepted, anything else throws InvalidDataException; the plaintext
        // bytes are zeroed even when parsing throws.
        try { return JsonSerializer.Deserialize<DistributionState>(plaintext, DistributionValidation.Json) is { Version: 1 } state ? state : throw new InvalidDataException("Invalid distribution state."); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Every change is made on the state under the lock and written through before Changed is
    /// raised; a change that throws leaves the state as the record holds it.
    /// </summary>
    void Change(Action<DistributionState> change)
    {
        lock (_gate)
        {
            // Lock order is _gate, then the profile gate, then the record lock; the write guard is
            // checked once the profile gate is held.
            using var profile = ClientMigrationStore.AcquireProfileGate(_root);
            ClientMigrationStore.GuardWrite(_root);
            using var record = _store.Acquire();
            // Each edit starts from the record, so it picks up changes another process wrote.
            var working = Load();
            change(working);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(working, DistributionValidation.Json);
            try { _store.Write(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); }
            // _state is replaced only after a successful write; a throwing change or write leaves
            // it untouched.
            _state = working;
            Interlocked.Increment(ref _revision);
        }
        // Raised after the lock is released, on the thread that made the change.
        Changed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling the lifetime also cancels every running delivery through its linked source.
        _lifetime.Cancel();
        // Waits for the current pass to end; only cancellation is swallowed.
        if (_scheduler is not null) { try { await _scheduler.ConfigureAwait(false); } catch (OperationCanceledException) { } }
        _lifetime.Dispose();
    }
}
