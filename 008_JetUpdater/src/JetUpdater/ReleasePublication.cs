/*
 * Stages and publishes signed releases into a repository tree laid out as
 * product/channel/platform/sequence. A publisher calls Begin to verify the envelope and learn
 * which files still need uploading, then UploadAsync once per missing file, then Commit. Commit
 * checks every file, moves the staging directory from under .incoming to its final path and
 * rewrites the branch's current.json pointer. Each step holds an exclusive lock file for its whole
 * body, so steps against one repository do not interleave. CheckCurrent refuses a lower sequence
 * than the current pointer, or a different envelope at the same sequence.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JetUpdater;

public sealed class ReleasePublication
{
    /// <summary>
    /// Absolute repository path; every path built here is passed through SafePath relative to it.
    /// </summary>
    private readonly string _root;

    public ReleasePublication(string repository)
    {
        _root = Path.GetFullPath(repository);
    }

    /// <summary>
    /// Relative branch path shared by the staging area, the final directory and the pointer, e.g.
    /// product "app", channel "stable", platform "win-x64" gives "app/stable/win-x64".
    /// </summary>
    private string Branch(Release release) =>
        $"{release.Product}/{release.Channel}/{release.Platform}";

    /// <summary>
    /// Staging directory for one sequence, kept under .incoming so an unfinished upload never sits
    /// at the final path.
    /// </summary>
    private string Incoming(Release release) =>
        ReleaseSecurity.SafePath(
            _root,
            $".incoming/{Branch(release)}/{release.Sequence}");

    private string Final(Release release) =>
        ReleaseSecurity.SafePath(_root, $"{Branch(release)}/{release.Sequence}");

    /// <summary>
    /// Opens .publish.lock with FileShare.None, so a second opener gets an IOException instead of
    /// waiting; the lock lasts until the returned stream is disposed. Links are rejected before the
    /// root is created.
    /// </summary>
    private FileStream Lock()
    {
        ReleaseSecurity.RejectLinks(_root);
        Directory.CreateDirectory(_root);
        return new FileStream(
            ReleaseSecurity.SafePath(_root, ".publish.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
    }

    public PublicationPlan Begin(byte[] envelope, UpdateTrust trust)
    {
        var release = ReleaseSecurity.Verify(
            envelope,
            trust,
            DateTimeOffset.UtcNow);
        // Verification runs before the lock; everything from here to the return runs under it.
        using var gate = Lock();
        // True when current.json already holds exactly this envelope; a rollback or a
        // same-sequence replacement throws here.
        var already = CheckCurrent(release, envelope, trust);
        var directory = Final(release);
        if (!Directory.Exists(directory))
        {
            directory = Incoming(release);
            var branch = Path.GetDirectoryName(directory)!;
            if (Directory.Exists(branch))
            {
                // Only one staged sequence per branch is kept: staging for any other sequence is
                // deleted, so beginning sequence 8 drops a half-uploaded sequence 7. The
                // comparison ignores case.
                foreach (var stale in Directory.EnumerateDirectories(branch))
                {
                    if (!stale.Equals(directory, StringComparison.OrdinalIgnoreCase))
                        DirectoryTransaction.DeleteTree(stale);
                }
            }
            Directory.CreateDirectory(directory);
            var metadata = Path.Combine(directory, "release.json");
            // An existing release.json is left alone; RequireSameEnvelope below rejects it if it
            // holds a different envelope.
            if (!File.Exists(metadata))
                ReleaseSecurity.AtomicWrite(metadata, envelope);
        }
        RequireSameEnvelope(directory, envelope);
        // Paths whose copy under files/ does not yet match its signed entry; this is what the
        // caller still has to upload.
        var remaining = release.Files
            .Where(file => !ReleaseSecurity.Matches(
                ReleaseSecurity.SafePath(Path.Combine(directory, "files"), file.Path),
                file))
            .Select(file => file.Path)
            .ToArray();
        // A final directory is never rewritten, so mismatching files there cannot be repaired by
        // uploading.
        if (Directory.Exists(Final(release)) && remaining.Length != 0)
            throw new InvalidDataException(
                "Immutable release is damaged; publish a new sequence.");
        return new PublicationPlan(already, remaining);
    }

    public async Task UploadAsync(
        byte[] envelope,
        UpdateTrust trust,
        string relative,
        Stream content,
        CancellationToken ct)
    {
        var release = ReleaseSecurity.Verify(
            envelope,
            trust,
            DateTimeOffset.UtcNow);
        // The path must equal a listed entry exactly (ordinal); SingleOrDefault throws if the list
        // holds it twice.
        var file = release.Files.SingleOrDefault(f => f.Path == relative)
            ?? throw new InvalidDataException("Unlisted upload.");
        using var gate = Lock();
        CheckCurrent(release, envelope, trust);
        // Uploads always target staging, which Begin must have set up with this envelope's
        // release.json, or RequireSameEnvelope throws.
        var directory = Incoming(release);
        RequireSameEnvelope(directory, envelope);
        var drive = new DriveInfo(Path.GetPathRoot(_root)!);
        if (drive.AvailableFreeSpace < file.Size + 128L * 1024 * 1024)
            throw new IOException("Insufficient publication storage.");
        var target = ReleaseSecurity.SafePath(
            Path.Combine(directory, "files"),
            relative);
        // Bytes go to a ".uploading" sibling and are renamed onto the target only after size and
        // content check out, so the target never holds a partial file.
        var partial = target + ".uploading";
        ReleaseSecurity.RejectLinks(partial);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            using (var output = new FileStream(
                partial,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                long total = 0;
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var count = await content.ReadAsync(buffer.AsMemory(), ct);
                    if (count == 0)
                        break;
                    // Aborts as soon as the running total passes the signed size, so an oversized
                    // body is never fully written.
                    total = checked(total + count);
                    if (total > file.Size)
                        throw new InvalidDataException("Upload exceeds signed size.");
                    await output.WriteAsync(buffer.AsMemory(0, count), ct);
                }
                if (total != file.Size)
                    throw new InvalidDataException("Truncated upload.");
                output.Flush(true);
            }
            if (!ReleaseSecurity.Matches(partial, file))
                throw new CryptographicException(
                    "Upload does not match the signed release.");
            File.Move(partial, target, true);
        }
        finally
        {
            // Removes the partial file on any failure, including cancellation; after a successful
            // move it no longer exists.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// Returns the staged release.json bytes for a sequence of the trust's branch; the sequence
    /// must be at least 1 and the file no larger than MaximumManifest.
    /// </summary>
    public byte[] Pending(UpdateTrust trust, long sequence)
    {
        if (sequence < 1)
            throw new InvalidDataException();
        var path = ReleaseSecurity.SafePath(
            _root,
            $".incoming/{trust.Product}/{trust.Channel}/{trust.Platform}/{sequence}/release.json");
        if (new FileInfo(path).Length > ReleaseSecurity.MaximumManifest)
            throw new InvalidDataException();
        return File.ReadAllBytes(path);
    }

    public void Commit(byte[] envelope, UpdateTrust trust)
    {
        var release = ReleaseSecurity.Verify(
            envelope,
            trust,
            DateTimeOffset.UtcNow);
        using var gate = Lock();
        CheckCurrent(release, envelope, trust);
        var final = Final(release);
        // An already final release is accepted too, so repeating a commit only rechecks files and
        // rewrites the pointer.
        var source = Directory.Exists(final) ? final : Incoming(release);
        RequireSameEnvelope(source, envelope);
        foreach (var file in release.Files)
        {
            if (!ReleaseSecurity.Matches(
                ReleaseSecurity.SafePath(Path.Combine(source, "files"), file.Path),
                file))
                throw new InvalidDataException("Release is incomplete or corrupt.");
        }
        // The move happens only after every file matched, and the pointer is written after it, so
        // current.json names a complete release.
        if (!Directory.Exists(final))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            Directory.Move(source, final);
        }
        ReleaseSecurity.AtomicWrite(
            ReleaseSecurity.SafePath(_root, Branch(release) + "/current.json"),
            envelope);
    }

    /// <summary>
    /// Verifies the pointer with allowExpired so an expired current release still acts as the
    /// floor. Example: pointer at 5; release 4 throws, 5 with other bytes throws, identical 5
    /// returns true, 6 returns false; no pointer returns false.
    /// </summary>
    private bool CheckCurrent(Release release, byte[] envelope, UpdateTrust trust)
    {
        var pointer = ReleaseSecurity.SafePath(
            _root,
            Branch(release) + "/current.json");
        if (!File.Exists(pointer))
            return false;
        var bytes = File.ReadAllBytes(pointer);
        var original = ReleaseSecurity.Verify(
            bytes,
            trust,
            DateTimeOffset.UtcNow,
            allowExpired: true);
        if (original.Sequence > release.Sequence ||
            (original.Sequence == release.Sequence && !bytes.SequenceEqual(envelope)))
            throw new InvalidDataException(
                "Publication cannot roll back or replace a release.");
        return original.Sequence == release.Sequence;
    }

    /// <summary>
    /// Throws unless the directory's release.json exists, is within MaximumManifest and is
    /// byte-identical to the envelope.
    /// </summary>
    private static void RequireSameEnvelope(string directory, byte[] envelope)
    {
        var path = ReleaseSecurity.SafePath(directory, "release.json");
        if (!File.Exists(path) || new FileInfo(path).Length > ReleaseSecurity.MaximumManifest ||
            !File.ReadAllBytes(path).SequenceEqual(envelope))
            throw new InvalidDataException(
                "Publication metadata differs.");
    }
}
