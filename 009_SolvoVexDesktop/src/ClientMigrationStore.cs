/*
 * Moves the local client stores from one broker authority to another through a protected journal,
 * so an interrupted move can be finished later. Apply validates the migration, takes the profile
 * gate and the scheduler lock, and builds exact before-and-after byte images for the settings
 * file, the jobs file and the company file. It then writes a Prepared journal and hands off to
 * ContinueHeld, which checks that each store still holds one of its two images, marks the journal
 * Applying, writes the after images and records Committed with the images dropped. ResumePending,
 * or a replay of the same migration through Apply, finishes a run left in Prepared or Applying.
 * GuardRead and GuardWrite let other store code refuse access while a journal is uncommitted or
 * when a broker has been retired.
 */
using JetUpdater;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolvoVex.Desktop;

/// <summary>Atomically prepares every local control-plane store approved by a migration document.</summary>
internal static class ClientMigrationStore
{
    /// <summary>
    /// Web defaults apply camelCase names, and disallowing unmapped members makes any unknown
    /// property in journal or company JSON fail to deserialize instead of being dropped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Upper bound of 16 MiB for journal plaintext and for every store read during continuation;
    /// the journal file itself may exceed it by 64 KiB to allow for headers and protection
    /// overhead.
    /// </summary>
    private const int Maximum = 16 * 1024 * 1024;

    /// <summary>
    /// Returns an absolute path so that lock, journal and store paths built from it compare
    /// consistently; a null root falls back to the local profile directory.
    /// </summary>
    internal static string ProfileRoot(string? root = null) =>
        Path.GetFullPath(root ?? UnattendedAccessProfileStore.SolvoVexLocalDirectory());

    private static string JournalPath(string root) => Path.Combine(root, "broker-migration.bin");

    /// <summary>Shared lock against transition-while-write/read between settings, jobs, and companies.</summary>
    internal static IDisposable AcquireProfileGate(string? root = null)
    {
        // The link check runs before the lock file is opened, so a reparse point anywhere on the
        // gate's path is refused.
        string gate = Path.Combine(ProfileRoot(root), "broker-migration-store"); AssertNoLinks(gate);
        return InterprocessFileLock.Acquire(gate);
    }

    internal static ClientMigrationStoreState? ReadState(string? profileRoot = null)
    {
        string root = ProfileRoot(profileRoot);
        // The gate is held only while the journal is read; the result is null when no journal
        // exists.
        using var _ = AcquireProfileGate(root); return ReadJournal(root)?.State;
    }

    /// <summary>
    /// Reads the journal without taking the gate. A missing journal lets reads proceed, and any
    /// phase other than Committed blocks them.
    /// </summary>
    internal static void GuardRead(string? profileRoot = null)
    {
        ClientMigrationStoreJournal? journal = ReadJournal(ProfileRoot(profileRoot));
        if (journal is not null && journal.State.Phase != "Committed") throw new InvalidOperationException("migration_pending");
    }

    /// <summary>
    /// A null journal allows the write. A committed journal still blocks a broker whose canonical
    /// form is in the retired list, while a broker that fails canonicalization is not checked
    /// against that list.
    /// </summary>
    internal static void GuardWrite(string? profileRoot = null, string? broker = null)
    {
        ClientMigrationStoreJournal? journal = ReadJournal(ProfileRoot(profileRoot));
        if (journal is null) return;
        if (journal.State.Phase != "Committed") throw new InvalidOperationException("migration_pending");
        if (broker is not null) {
            string? canonical = Canonical(broker);
            if (canonical is not null && journal.RetiredAuthorities.Contains(canonical, StringComparer.Ordinal))
                throw new InvalidOperationException("migration_retired_authority");
        }
    }

    internal static ClientMigrationStoreResult Apply(BrokerMigrationV1 migration, string envelopeHash, string? profileRoot = null, Action<string>? checkpoint = null)
    {
        string root = ProfileRoot(profileRoot); using var _ = AcquireProfileGate(root);
        string from = Canonical(migration.FromAuthority) ?? throw Denied(), to = Canonical(migration.ToAuthority) ?? throw Denied();
        // The envelope hash must be 64 hex digits; uppercasing it makes comparison with the stored
        // hash independent of the caller's letter case.
        if (from == to || migration.Sequence <= 0 || migration.MigrationId == Guid.Empty || envelopeHash.Length != 64 ||
            envelopeHash.Any(c => !Uri.IsHexDigit(c))) throw Denied(); envelopeHash = envelopeHash.ToUpperInvariant();
        ClientMigrationStoreJournal? existing = ReadJournal(root);
        // An equal or older sequence is accepted only as an exact replay. For example, a committed
        // journal at sequence 3 from A to B accepts sequence 3 A→B again and returns its state
        // with false, while sequence 2, or sequence 3 with any other identity, is denied.
        if (existing?.State.Sequence >= migration.Sequence) {
            if (existing.State.Sequence != migration.Sequence || existing.State.MigrationId != migration.MigrationId ||
                existing.State.EnvelopeHash != envelopeHash || existing.State.FromAuthority != from || existing.State.ToAuthority != to) throw Denied();
            return existing.State.Phase == "Committed" ? new(existing.State, false) : Continue(root, existing, checkpoint);
        }
        // A newer migration must chain on the last one: from the earlier example, sequence 4 B→C
        // passes, but A→C fails because A is not the committed destination, and C→A fails once A
        // is retired.
        if (existing is not null && (existing.State.Phase != "Committed" || existing.State.ToAuthority != from ||
            existing.RetiredAuthorities.Contains(to, StringComparer.Ordinal))) throw Denied();

        using IDisposable scheduler = AcquireScheduler(root);
        byte[]? settingsBefore = ReadRaw(Path.Combine(root, "client.json"), 64 * 1024);
        // A missing client.json is treated as default settings, which then must also canonicalize
        // to the source authority.
        JsonObject settings = settingsBefore is null ? JsonSerializer.SerializeToNode(new ClientSettings(ClientSettings.DefaultBrokerUrl, false, Language: SolvoVex.Localization.UiLanguage.CurrentCode), Json)!.AsObject() : Parse(settingsBefore, 64 * 1024);
        if (Canonical(settings["brokerUrl"]?.GetValue<string>()) != from) throw new InvalidOperationException("migration_settings_conflict");
        settings["brokerUrl"] = to;
        // Each entry holds the exact prior bytes (null when the file was absent) and the bytes
        // that will replace them.
        List<ClientMigrationStoreEntry> entries = [new("Settings", settingsBefore, JsonSerializer.SerializeToUtf8Bytes(settings, Json))];

        byte[]? jobsBefore = ReadRaw(Path.Combine(root, "distribution", "jobs.bin"), 64 * 1024 * 1024);
        if (jobsBefore is not null) {
            byte[] jobPlain = WindowsDataProtection.Unprotect(jobsBefore);
            try {
                DistributionState state = JsonSerializer.Deserialize<DistributionState>(jobPlain, DistributionValidation.Json) ?? throw Denied();
                // The typed state is used only to refuse a migration while any run is active, is
                // in one of the listed run states, or has a result in one of the listed result
                // states.
                if (state.Version != 1 || state.Runs.Any(r => DistributionValidation.Active(r.State) || r.State is "Unterbrochen" or "Start verpasst" ||
                    r.Results.Any(x => x.State is "Läuft" or "Prüfen"))) throw new InvalidOperationException("migration_jobs_busy");
                // The edit is made on the raw JSON tree, so only matching Broker values change and
                // the rest of the document is reserialized from its parsed form.
                JsonObject content = Parse(jobPlain, 64 * 1024 * 1024);
                foreach (JsonNode? job in content["Jobs"]?.AsArray() ?? []) RewriteTargets(job?["Targets"], from, to);
                foreach (JsonNode? list in content["Lists"]?.AsArray() ?? []) RewriteTargets(list?["Targets"], from, to);
                foreach (JsonNode? run in content["Runs"]?.AsArray() ?? []) RewriteTargets(run?["Definition"]?["Targets"], from, to);
                byte[] reencrypted = JsonSerializer.SerializeToUtf8Bytes(content, DistributionValidation.Json);
                try { entries.Add(new("Jobs", jobsBefore, WindowsDataProtection.Protect(reencrypted))); }
                finally { CryptographicOperations.ZeroMemory(reencrypted); }
            } finally { CryptographicOperations.ZeroMemory(jobPlain); }
        }

        // The company file is copied rather than rewritten: the target's after image is the source
        // file's protected bytes unchanged. The source file stays in place, and its digest is kept
        // in the journal.
        string sourcePath = CompanyPath(root, from), targetPath = CompanyPath(root, to);
        byte[]? sourceBefore = ReadRaw(sourcePath, 32 * 1024), targetBefore = ReadRaw(targetPath, 32 * 1024);
        if (sourceBefore is not null) {
            byte[] plain = WindowsDataProtection.Unprotect(sourceBefore);
            try {
                HostCompany? company = JsonSerializer.Deserialize<HostCompany>(plain, Json);
                if (company?.PendingRemoval == true || company?.Next is not null || company?.Registered == false) throw new InvalidOperationException("migration_company_pending");
                // An existing target file is accepted only if it deserializes to a company that
                // compares equal to the source's, so an unrelated company at the target is never
                // overwritten.
                if (targetBefore is not null) {
                    byte[] targetPlain = WindowsDataProtection.Unprotect(targetBefore);
                    try { if (JsonSerializer.Deserialize<HostCompany>(targetPlain, Json) != company) throw new InvalidOperationException("migration_company_conflict"); }
                    finally { CryptographicOperations.ZeroMemory(targetPlain); }
                }
                entries.Add(new("Company", targetBefore, sourceBefore));
            } finally { CryptographicOperations.ZeroMemory(plain); }
        } else if (targetBefore is not null) throw new InvalidOperationException("migration_company_conflict");

        // The retired list is capped at 256 before the source is appended, which matches the limit
        // that ReadJournal enforces.
        List<string> retired = existing is null ? [] : [.. existing.RetiredAuthorities]; if (retired.Count >= 256) throw Denied(); retired.Add(from);
        ClientMigrationStoreJournal journal = new(1, new(migration.Sequence, envelopeHash, migration.MigrationId, from, to, "Prepared"),
            retired, entries, sourceBefore is null ? null : Digest(sourceBefore));
        // The journal is written before any store is touched, so a crash after this point leaves a
        // Prepared journal that ResumePending can complete.
        WriteJournal(root, journal); checkpoint?.Invoke("Prepared");
        return ContinueHeld(root, journal, checkpoint);
    }

    /// <summary>
    /// Returns null when no journal exists, and the stored state with false when the journal is
    /// already committed.
    /// </summary>
    internal static ClientMigrationStoreResult? ResumePending(string? profileRoot = null, Action<string>? checkpoint = null)
    {
        string root = ProfileRoot(profileRoot); using var _ = AcquireProfileGate(root);
        ClientMigrationStoreJournal? journal = ReadJournal(root);
        if (journal is null) return null;
        return journal.State.Phase == "Committed" ? new(journal.State, false) : Continue(root, journal, checkpoint);
    }

    /// <summary>
    /// Takes the scheduler lock for callers that do not hold it; Apply calls ContinueHeld directly
    /// because it already holds the lock.
    /// </summary>
    private static ClientMigrationStoreResult Continue(string root, ClientMigrationStoreJournal journal, Action<string>? checkpoint)
    {
        using IDisposable _ = AcquireScheduler(root); return ContinueHeld(root, journal, checkpoint);
    }

    private static ClientMigrationStoreResult ContinueHeld(string root, ClientMigrationStoreJournal journal, Action<string>? checkpoint)
    {
        byte[]? sourceCompany = ReadRaw(CompanyPath(root, journal.State.FromAuthority), 32 * 1024);
        // The source company must be unchanged since Prepared; when it was absent then, it must
        // still be absent, since both sides are null.
        if ((sourceCompany is null ? null : Digest(sourceCompany)) != journal.SourceCompanyHash) throw new InvalidOperationException("migration_source_company_changed");
        foreach (ClientMigrationStoreEntry entry in journal.Entries) {
            byte[]? current = ReadRaw(EntryPath(root, journal, entry.Kind), Maximum);
            // A store matching its after image means an earlier attempt already wrote it; anything
            // else means an outside change, and nothing is written.
            if (!Equal(current, entry.Before) && !Equal(current, entry.After)) throw new InvalidOperationException("migration_store_conflict");
        }
        journal = journal with { State = journal.State with { Phase = "Applying" } }; WriteJournal(root, journal);
        foreach (ClientMigrationStoreEntry entry in journal.Entries) {
            string path = EntryPath(root, journal, entry.Kind);
            // Stores already at their after image are skipped, so re-running after a crash is
            // idempotent, and each write is done atomically.
            if (!Equal(ReadRaw(path, Maximum), entry.After)) UnattendedAccessProfileStore.WriteAtomically(path, entry.After);
            checkpoint?.Invoke(entry.Kind);
        }
        // Entries are cleared on commit so the committed journal holds no store images;
        // ReadJournal permits an empty entry list only in this phase.
        journal = journal with { State = journal.State with { Phase = "Committed" }, Entries = [] }; WriteJournal(root, journal);
        checkpoint?.Invoke("Committed"); return new(journal.State, true);
    }

    private static IDisposable AcquireScheduler(string root)
    {
        // TryAcquire does not wait, so a running scheduler makes the migration fail immediately
        // instead of blocking.
        string gate = Path.Combine(root, "distribution", "scheduler"); AssertNoLinks(gate); return InterprocessFileLock.TryAcquire(gate, out InterprocessFileLock? held) ? held! : throw new InvalidOperationException("migration_scheduler_running");
    }

    /// <summary>
    /// The company entry maps to the destination authority's path, because its before and after
    /// images describe the target file.
    /// </summary>
    private static string EntryPath(string root, ClientMigrationStoreJournal journal, string kind) => kind switch {
        "Settings" => Path.Combine(root, "client.json"),
        "Jobs" => Path.Combine(root, "distribution", "jobs.bin"),
        "Company" => CompanyPath(root, journal.State.ToAuthority),
        _ => throw Denied()
    };

    internal static string CompanyPath(string root, string broker) =>
        WindowsAccountTokenStore.PathForBroker(broker, root) + ".host-company";

    /// <summary>
    /// Non-array targets are ignored, and only object items whose Broker canonicalizes to the
    /// source authority are changed.
    /// </summary>
    private static void RewriteTargets(JsonNode? targets, string from, string to)
    {
        if (targets is not JsonArray array) return;
        foreach (JsonNode? raw in array) if (raw is JsonObject target && Canonical(target["Broker"]?.GetValue<string>()) == from)
            target["Broker"] = to;
    }

    /// <summary>
    /// A canonicalization failure becomes null, which callers treat as a mismatch or a denial.
    /// </summary>
    private static string? Canonical(string? value)
    {
        if (value is null) return null;
        try { return BrokerMigrationSecurity.CanonicalAuthority(value); } catch (InvalidDataException) { return null; }
    }

    private static JsonObject Parse(byte[] bytes, int max)
    {
        if (bytes.Length > max) throw Denied();
        // Nesting is limited to 32 levels, and a JSON null root is denied.
        return JsonNode.Parse(bytes, documentOptions: new() { MaxDepth = 32 })?.AsObject() ?? throw Denied();
    }

    private static byte[]? ReadRaw(string path, int max)
    {
        AssertNoLinks(path); if (!File.Exists(path)) return null;
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty or oversized file is denied; reading one more byte after the declared length
        // catches a file that grew while it was being read.
        if (file.Length <= 0 || file.Length > max) throw Denied(); byte[] value = new byte[(int)file.Length];
        file.ReadExactly(value); return file.ReadByte() == -1 ? value : throw Denied();
    }

    private static void AssertNoLinks(string path)
    {
        // Walks from the full path up to the root, refusing any existing component that is a
        // reparse point; components that do not exist are skipped.
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw Denied();
    }

    /// <summary>
    /// Two nulls are equal, and null against non-null is unequal.
    /// </summary>
    private static bool Equal(byte[]? a, byte[]? b) => a is null ? b is null : b?.AsSpan().SequenceEqual(a) == true;
    private static string Digest(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    private static ClientMigrationStoreJournal? ReadJournal(string root)
    {
        // The decrypted journal bytes are zeroed once deserialization finishes, whether or not it
        // succeeds.
        AssertNoLinks(JournalPath(root)); byte[]? bytes = ReadProtectedJournal(JournalPath(root)); if (bytes is null) return null;
        try {
            ClientMigrationStoreJournal journal = JsonSerializer.Deserialize<ClientMigrationStoreJournal>(bytes, Json) ?? throw Denied();
            // Stored authorities must already be in canonical form, an entry kind may not repeat
            // (at most three entries), and an uncommitted journal must carry a Settings entry.
            if (journal.Version != 1 || journal.State.Sequence <= 0 || journal.State.EnvelopeHash.Length != 64 ||
                journal.State.MigrationId == Guid.Empty || Canonical(journal.State.FromAuthority) != journal.State.FromAuthority ||
                Canonical(journal.State.ToAuthority) != journal.State.ToAuthority || journal.State.Phase is not ("Prepared" or "Applying" or "Committed") ||
                journal.RetiredAuthorities.Count > 256 || journal.Entries.Count > 3 || journal.Entries.Select(x => x.Kind).Distinct().Count() != journal.Entries.Count ||
                (journal.State.Phase != "Committed" && !journal.Entries.Any(x => x.Kind == "Settings"))) throw Denied();
            return journal;
        } finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private static void WriteJournal(string root, ClientMigrationStoreJournal journal)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(journal, Json); try { if (plain.Length > Maximum) throw Denied(); WriteProtectedJournal(JournalPath(root), plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    private static void WriteProtectedJournal(string path, byte[] plaintext)
    {
        // Splits the plaintext into 1 MiB chunks by ceiling division; for example, 2.5 MiB gives 3
        // chunks of 1 MiB, 1 MiB and 0.5 MiB.
        Guid id = Guid.NewGuid(); int chunks = (plaintext.Length + 1024 * 1024 - 1) / (1024 * 1024);
        using MemoryStream file = new(); using BinaryWriter writer = new(file);
        // The header holds an 8-byte ASCII magic, a 16-byte random id, the total length and the
        // chunk count, written little-endian by BinaryWriter.
        writer.Write(Encoding.ASCII.GetBytes("JRMC0001")); writer.Write(id.ToByteArray()); writer.Write(plaintext.Length); writer.Write(chunks);
        for (int index = 0; index < chunks; index++) {
            // Each protected envelope starts with the id, the chunk index, the chunk count and the
            // total length at offsets 0, 16, 20 and 24, followed by the payload at 28, binding
            // every chunk to this journal and its position.
            int width = Math.Min(1024 * 1024, plaintext.Length - index * 1024 * 1024); byte[] envelope = new byte[28 + width];
            id.TryWriteBytes(envelope); BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(16), index);
            BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(20), chunks); BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(24), plaintext.Length);
            plaintext.AsSpan(index * 1024 * 1024, width).CopyTo(envelope.AsSpan(28)); byte[] cipher = WindowsDataProtection.Protect(envelope);
            // Each chunk is stored as its cipher length followed by the cipher bytes.
            try { writer.Write(cipher.Length); writer.Write(cipher); }
            finally { CryptographicOperations.ZeroMemory(envelope); CryptographicOperations.ZeroMemory(cipher); }
        }
        writer.Flush(); byte[] bytes = file.ToArray();
        try { UnattendedAccessProfileStore.WriteAtomically(path, bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private static byte[]? ReadProtectedJournal(string path)
    {
        byte[]? bytes = ReadRaw(path, Maximum + 64 * 1024); if (bytes is null) return null; byte[]? result = null;
        try {
            using MemoryStream file = new(bytes, false); using BinaryReader reader = new(file);
            if (!reader.ReadBytes(8).AsSpan().SequenceEqual("JRMC0001"u8)) throw Denied(); byte[] id = reader.ReadBytes(16);
            int length = reader.ReadInt32(), chunks = reader.ReadInt32();
            // The length must be within 1 to Maximum, and the chunk count must equal the same
            // ceiling that the writer used.
            if (length <= 0 || length > Maximum || chunks != (length + 1048576 - 1) / 1048576) throw Denied(); result = new byte[length];
            for (int index = 0; index < chunks; index++) {
                // The cipher length must be positive, at most 2 MiB and no longer than the bytes
                // left, so a corrupt prefix cannot overrun the buffer.
                int cipherLength = reader.ReadInt32(); if (cipherLength <= 0 || cipherLength > 2 * 1024 * 1024 || cipherLength > file.Length - file.Position) throw Denied();
                byte[] plain = WindowsDataProtection.Unprotect(reader.ReadBytes(cipherLength));
                try {
                    int width = Math.Min(1048576, length - index * 1024 * 1024);
                    // A chunk is rejected if its size, id, index, count or total length disagrees
                    // with the header, which catches chunks that were swapped, reordered or taken
                    // from another journal.
                    if (plain.Length != 28 + width || !plain.AsSpan(0, 16).SequenceEqual(id) ||
                        BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(16)) != index || BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(20)) != chunks ||
                        BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(24)) != length) throw Denied();
                    plain.AsSpan(28).CopyTo(result.AsSpan(index * 1024 * 1024));
                } finally { CryptographicOperations.ZeroMemory(plain); }
            }
            // Trailing bytes after the last chunk are denied; on any failure the catch below
            // zeroes the partly filled result before rethrowing.
            if (file.Position != file.Length) throw Denied(); return result;
        } catch { if (result is not null) CryptographicOperations.ZeroMemory(result); throw; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Every validation failure uses the same exception type and message.
    /// </summary>
    private static InvalidDataException Denied() => new("migration_store_invalid");
}
