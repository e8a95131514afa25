/*
 * Downloads a remote file snapshot in hash-checked ranges into a private staging directory,
 * keeping an encrypted checkpoint so an interrupted download can resume. DownloadAsync validates
 * its inputs, locks the directory, and keys the staging files by a digest of scope, remote path
 * and destination. It then resumes a matching checkpoint or starts a new one within the entry and
 * byte quota. The staged prefix is rehashed before more ranges are fetched, and the completed
 * length with its running hash is persisted as data arrives. When the whole-file hash matches, the
 * payload goes to StoreReceived and the checkpoint is deleted; data errors delete both staging
 * files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed class ResumableFileDownload
{
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes. It caps a single file's length and also the summed
    /// lengths of all checkpoints.
    /// </summary>
    internal const long MaximumStagingBytes = 2L << 30;
    /// <summary>
    /// A new download is refused once 8 valid checkpoints exist. After the first, checkpoints are
    /// rewritten only after at least 262,144 new bytes, or at the end of the file.
    /// </summary>
    const int MaximumEntries = 8, CheckpointInterval = 262_144;
    readonly string _root;
    readonly TimeProvider _clock;
    readonly Action<string, long> _ensureSpace;

    public ResumableFileDownload(string root, Action<string, long>? ensureFreeSpace = null,
        TimeProvider? clock = null)
    {
        _root = root;
        _clock = clock ?? TimeProvider.System;
        _ensureSpace = ensureFreeSpace ?? FileSystemSessionService.EnsureFreeSpace;
    }

    internal async Task<string> DownloadAsync(string trustedScope, string remotePath,
        string destination, FileConflictPolicy conflictPolicy, FileSnapshotResponse snapshot,
        Func<FileRangeRequest, CancellationToken, Task<FileRangeResponse>> read,
        Action<long, long>? progress, CancellationToken ct,
        Func<CancellationToken, Task<FileSnapshotResponse>>? renewSnapshot = null)
    {
        string binding;
        // IsHash accepts only 64 uppercase hex characters. The length must lie between 1 and
        // MaximumStagingBytes.
        if (!IsHash(trustedScope) || string.IsNullOrWhiteSpace(remotePath) || remotePath.Length > 4096 ||
            snapshot.Error is not null || snapshot.SnapshotId == Guid.Empty || !IsHash(snapshot.Sha256) ||
            snapshot.Length is <= 0 or > MaximumStagingBytes ||
            !Enum.IsDefined(conflictPolicy))
            throw new InvalidDataException("Invalid resumable download identity or size.");
        FileReceiveCommit.Name(snapshot.FileName);
        destination = FileSystemSessionService.ValidateLocalPath(destination);
        var directory = Path.GetFullPath(_root);
        // Ancestors are checked both before and after EnsurePrivateDirectory, so a directory
        // created or found by that call is checked again.
        FileReceiveCommit.CheckAncestors(directory);
        EnsurePrivateDirectory(directory);
        FileReceiveCommit.CheckAncestors(directory);
        // With a zero timeout the lock is not waited for when another holder has it.
        using var directoryLock = InterprocessFileLock.Acquire(Path.Combine(directory, "downloads"),
            TimeSpan.Zero);
        // Newline separators keep ("a", "bc") and ("ab", "c") from producing the same binding. The
        // same remote file saved to two destinations gets two separate checkpoints.
        binding = Digest(trustedScope + "\n" + remotePath + "\n" + destination);
        var metadataPath = Path.Combine(directory, binding + ".checkpoint");
        var payloadPath = Path.Combine(directory, binding + ".partial");
        FileReceiveCommit.CheckAncestors(metadataPath);
        FileReceiveCommit.CheckAncestors(payloadPath);
        var store = new WindowsProtectedRecordStore(metadataPath);
        Sweep(directory);
        var state = Read(store);
        // A checkpoint is reused only if the file identity and size still match and it is less
        // than 24 hours old; otherwise both staging files are deleted.
        if (state is not null && (state.Binding != binding || state.Hash != snapshot.Sha256 ||
            state.Length != snapshot.Length || state.Name != snapshot.FileName || Expired(state)))
        {
            DeleteOwned(directory, binding);
            state = null;
        }
        if (state is null)
        {
            var owned = 0L;
            var entries = 0;
            // Sums the lengths of the other valid checkpoints. Example: seven 300 MiB checkpoints
            // own 2100 MiB, and a new 100 MiB file is refused because 2100 > 2048 − 100.
            foreach (var candidate in Directory.EnumerateFiles(directory, "*.checkpoint",
                         SearchOption.TopDirectoryOnly))
            {
                FileReceiveCommit.CheckAncestors(candidate);
                var otherState = Read(new WindowsProtectedRecordStore(candidate));
                if (otherState is null) continue;
                owned = checked(owned + otherState.Length); entries++;
            }
            if (entries >= MaximumEntries || owned > MaximumStagingBytes - snapshot.Length)
                throw new IOException("Download checkpoint quota reached.");
            // Bytes left without a usable checkpoint cannot be verified, so staging restarts from
            // zero.
            if (File.Exists(payloadPath)) File.Delete(payloadPath);
            // PrefixHash starts as the SHA-256 of empty input, which matches a prefix of zero
            // bytes.
            state = new(1, binding, snapshot.Sha256, snapshot.FileName, snapshot.Length, 0,
                Convert.ToHexString(SHA256.HashData([])), _clock.GetUtcNow());
            Write(store, state);
        }
        // Staging needs room only for the bytes still missing, but the destination needs room for
        // the whole file.
        _ensureSpace(directory, snapshot.Length - state.Completed);
        _ensureSpace(destination, snapshot.Length);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using var output = new FileStream(payloadPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.SequentialScan |
                FileOptions.Asynchronous);
            // A payload shorter than the checkpoint is rejected. A longer one is cut back,
            // dropping bytes written after the last checkpoint that no persisted hash covers.
            if (output.Length < state.Completed) throw new InvalidDataException("Download checkpoint is incomplete.");
            output.SetLength(state.Completed);
            var buffer = new byte[64 * 1024];
            // Reads the kept prefix back in 64 KiB pieces, which verifies it against PrefixHash
            // and leaves digest ready to continue from that offset.
            for (var remaining = state.Completed; remaining > 0;)
            {
                var count = (int)Math.Min(buffer.Length, remaining);
                await output.ReadExactlyAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                digest.AppendData(buffer, 0, count);
                remaining -= count;
            }
            if (Convert.ToHexString(digest.GetCurrentHash()) != state.PrefixHash)
                throw new InvalidDataException("Download checkpoint hash mismatch.");
            var position = state.Completed;
            var persisted = position;
            var renewals = 0;
            progress?.Invoke(position, snapshot.Length);
            try
            {
                while (position < snapshot.Length)
                {
                    ct.ThrowIfCancellationRequested();
                    var count = (int)Math.Min(FileRanges.MaximumRangeBytes, snapshot.Length - position);
                    var response = await read(new(snapshot.SnapshotId, position, count), ct)
                        .ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // At most two renewals per call, since renewals++ < 2 passes only for the
                    // first two unavailable responses. A renewed snapshot must have a new id but
                    // the same length, hash and name, and the same position is then requested
                    // again.
                    if (response.Error == "snapshot_unavailable" && renewSnapshot is not null &&
                        renewals++ < 2)
                    {
                        var renewed = await renewSnapshot(ct).ConfigureAwait(false);
                        if (renewed.Error is not null || renewed.SnapshotId == Guid.Empty ||
                            renewed.SnapshotId == snapshot.SnapshotId || renewed.Length != snapshot.Length ||
                            renewed.Sha256 != snapshot.Sha256 || renewed.FileName != snapshot.FileName)
                            throw new InvalidDataException("Download source changed during snapshot renewal.");
                        snapshot = renewed;
                        continue;
                    }
                    // Each range must match the requested snapshot, offset and length. Its bytes
                    // must also hash to the 64-hex value carried in the response.
                    if (response.Error != null || response.SnapshotId != snapshot.SnapshotId ||
                        response.Offset != position || response.Bytes is null || response.Bytes.Length != count ||
                        !IsHash(response.Hash) || Convert.ToHexString(SHA256.HashData(response.Bytes)) != response.Hash)
                        throw new InvalidDataException("Download range verification failed.");
                    await output.WriteAsync(response.Bytes, ct).ConfigureAwait(false);
                    digest.AppendData(response.Bytes);
                    position += count;
                    if (position - persisted >= CheckpointInterval || position == snapshot.Length)
                    {
                        // The payload is flushed to disk before the checkpoint is written, so a
                        // checkpoint never records bytes that are not yet on disk.
                        output.Flush(flushToDisk: true);
                        state = state with { Completed = position,
                            PrefixHash = Convert.ToHexString(digest.GetCurrentHash()) };
                        Write(store, state);
                        persisted = position;
                    }
                    progress?.Invoke(position, snapshot.Length);
                }
            }
            catch
            {
                // On any failure, including cancellation, the real position and hash are saved so
                // the next call can resume exactly there.
                output.Flush(flushToDisk: true);
                Write(store, state with { Completed = position,
                    PrefixHash = Convert.ToHexString(digest.GetCurrentHash()) });
                throw;
            }
            if (Convert.ToHexString(digest.GetCurrentHash()) != snapshot.Sha256)
                throw new InvalidDataException("Completed download hash mismatch.");
            ct.ThrowIfCancellationRequested();
        }
        catch (InvalidDataException)
        {
            // Only data errors discard the staging files. I/O errors and cancellation leave them
            // in place for a later resume.
            DeleteOwned(directory, binding);
            throw;
        }
        // CancellationToken.None is used because the file is already fully verified, so the
        // caller's token no longer stops the commit.
        var committed = FileSystemSessionService.StoreReceived(payloadPath, new(
            snapshot.FileName, snapshot.Length, destination, false, null, 0, null, 0, 1,
            conflictPolicy), CancellationToken.None);
        FileReceiveCommit.CheckAncestors(metadataPath);
        // The checkpoint is removed only after StoreReceived returns.
        File.Delete(metadataPath);
        return committed;
    }

    /// <summary>
    /// A creation time in the future also counts as expired, so a clock moved backwards cannot keep
    /// a checkpoint alive.
    /// </summary>
    bool Expired(Checkpoint state) => state.Created > _clock.GetUtcNow() ||
        _clock.GetUtcNow() - state.Created >= TimeSpan.FromHours(24);

    /// <summary>
    /// A new directory gets a protected ACL owned by the current user, with full control for that
    /// user and LocalSystem only. New or existing, it must then be protected and owned by the user,
    /// and it may have no Allow rule for any other identity; Deny rules are tolerated.
    /// </summary>
    static void EnsurePrivateDirectory(string directory)
    {
        using var owner = System.Security.Principal.WindowsIdentity.GetCurrent();
        var user = owner.User ?? throw new UnauthorizedAccessException("Download staging identity unavailable.");
        var system = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        if (!Directory.Exists(directory))
        {
            var access = new System.Security.AccessControl.DirectorySecurity();
            access.SetOwner(user);
            access.SetAccessRuleProtection(true, false);
            foreach (var identifier in (System.Security.Principal.SecurityIdentifier[])[user, system])
                access.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identifier,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(directory).Create(access);
        }
        var current = new DirectoryInfo(directory).GetAccessControl(
            System.Security.AccessControl.AccessControlSections.Access |
            System.Security.AccessControl.AccessControlSections.Owner);
        if (!current.AreAccessRulesProtected ||
            !user.Equals(current.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))))
            throw new UnauthorizedAccessException("Download staging directory is not private.");
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in
            current.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow &&
                !user.Equals(rule.IdentityReference) && !system.Equals(rule.IdentityReference))
                throw new UnauthorizedAccessException("Download staging directory permits another identity.");
        }
    }

    void Sweep(string directory)
    {
        var checkpoints = 0;
        foreach (var path in Directory.EnumerateFiles(directory, "*.checkpoint", SearchOption.TopDirectoryOnly))
        {
            // Allows the 8 quota entries plus one more before throwing. A checkpoint whose name is
            // not a 64-hex key aborts the sweep instead of being skipped.
            if (++checkpoints > MaximumEntries + 1) throw new IOException("Download checkpoint count exceeded.");
            var key = Path.GetFileNameWithoutExtension(path);
            if (!IsHash(key)) throw new InvalidDataException("Invalid checkpoint filename.");
            FileReceiveCommit.CheckAncestors(path);
            var state = Read(new(path));
            if (state is not null && Expired(state)) DeleteOwned(directory, key);
        }
    }

    static Checkpoint? Read(WindowsProtectedRecordStore store)
    {
        // Reads at most 16 KiB. A null result means there is no record and the caller treats it as
        // no checkpoint; the decrypted bytes are zeroed after parsing.
        var bytes = store.Read(16 * 1024);
        if (bytes is null) return null;
        try
        {
            var value = JsonSerializer.Deserialize<Checkpoint>(bytes);
            // Completed must lie within 0..Length, so resume offsets and the hash-rebuild loop
            // stay inside the file.
            if (value is null || value.Version != 1 || !IsHash(value.Binding) || !IsHash(value.Hash) ||
                !IsHash(value.PrefixHash) || value.Length is <= 0 or > MaximumStagingBytes || value.Completed < 0 ||
                value.Completed > value.Length) throw new InvalidDataException("Invalid download checkpoint.");
            FileReceiveCommit.Name(value.Name);
            return value;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    static void Write(WindowsProtectedRecordStore store, Checkpoint state)
    {
        // The serialized plaintext buffer is zeroed whether or not the store write succeeds.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        try { store.Write(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    static void DeleteOwned(string directory, string key)
    {
        // Requiring a 64-hex key keeps path separators out of the file names passed to
        // FileReceiveCommit.Child.
        if (!IsHash(key)) throw new InvalidDataException("Invalid checkpoint identity.");
        foreach (var suffix in (string[])[".checkpoint", ".partial"])
            File.Delete(FileReceiveCommit.Child(directory, key + suffix));
    }

    internal static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Matches the format Convert.ToHexString gives for SHA-256; lowercase hex is rejected.
    /// </summary>
    static bool IsHash(string? value) => value is { Length: 64 } &&
        value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    sealed record Checkpoint(int Version, string Binding, string Hash, string Name, long Length,
        long Completed, string PrefixHash, DateTimeOffset Created);
}
