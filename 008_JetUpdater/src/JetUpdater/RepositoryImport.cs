/*
 * Copies verified releases from one repository tree into another. ReadVerified loads every trust
 * of the source, reads each branch's release and checks each listed file, so nothing is written
 * unless the whole source checks out. ImportAsync then, under the destination's lock file, checks
 * every branch against installed trusts and current pointers before copying anything. It copies
 * each release into a .import staging directory, moves it to its final path, adds its trust to
 * trust.json when new, and writes current.json last. VerifySource runs only the read-and-check
 * pass.
 */
using System.Security.Cryptography;

namespace JetUpdater;

public static class RepositoryImport
{
    /// <summary>
    /// Returns the total count of listed files, e.g. two branches with 3 and 4 files give 7.
    /// </summary>
    public static int VerifySource(string source)
    {
        return ReadVerified(Path.GetFullPath(source))
            .Sum(item => item.Item.Release.Files.Length);
    }

    /// <summary>
    /// One entry per trust holding its release, raw envelope bytes and the directory holding its
    /// files.
    /// </summary>
    private static (UpdateTrust Trust, (Release Release, byte[] Envelope, string Files) Item)[]
        ReadVerified(string source)
    {
        ReleaseSecurity.RejectLinks(source);
        var input = new UpdateRepository(source);
        var trusts = input.Trusts();
        // An empty trust list, or two trusts for the same product, channel and platform, is
        // rejected.
        if (trusts.Length == 0 ||
            trusts.Select(t => (t.Product, t.Channel, t.Platform)).Distinct().Count() !=
            trusts.Length)
            throw new InvalidDataException("Missing or duplicate import trusts.");
        // A null result from Read for any branch fails the whole import.
        var items = trusts
            .Select(t => (
                Trust: t,
                Item: input.Read(t.Product, t.Channel, t.Platform) ??
                    throw new InvalidDataException(
                        "Import release missing or incomplete.")))
            .ToArray();
        // Every file of every branch is checked before returning, so one corrupt file rejects the
        // entire source.
        foreach (var pair in items)
        {
            foreach (var file in pair.Item.Release.Files)
            {
                if (!ReleaseSecurity.Matches(
                    ReleaseSecurity.SafePath(pair.Item.Files, file.Path),
                    file))
                    throw new InvalidDataException("Import content corrupt.");
            }
        }
        return items;
    }

    /// <summary>
    /// Same as the four-argument form with preserveNewer false, so a newer destination release
    /// makes the import throw.
    /// </summary>
    public static Task<int> ImportAsync(
        string source,
        string destination,
        CancellationToken ct)
    {
        return ImportAsync(source, destination, ct, preserveNewer: false);
    }

    public static async Task<int> ImportAsync(
        string source,
        string destination,
        CancellationToken ct,
        bool preserveNewer)
    {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        // Source and destination must differ and neither may lie inside the other. Appending the
        // separator keeps a sibling such as "repo2" from counting as inside "repo"; case is
        // ignored.
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith(
                destination.TrimEnd(Path.DirectorySeparatorChar) +
                    Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            destination.StartsWith(
                source.TrimEnd(Path.DirectorySeparatorChar) +
                    Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Import source and destination must be disjoint.");
        ReleaseSecurity.RejectLinks(source);
        ReleaseSecurity.RejectLinks(destination);
        var verified = ReadVerified(source);
        var trusts = verified.Select(item => item.Trust).ToArray();
        Directory.CreateDirectory(destination);
        // Same lock file name that ReleasePublication uses, so a publication and an import into
        // one repository exclude each other for the whole import.
        using var gate = new FileStream(
            ReleaseSecurity.SafePath(destination, ".publish.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        var installed = new UpdateRepository(destination).Trusts().ToList();
        // Installed plus imported trusts, counted once per branch, may not exceed 32.
        if (installed.Concat(trusts).DistinctBy(
            item => (item.Product, item.Channel, item.Platform))
            .Count() > 32)
            throw new InvalidDataException("Too many repository trusts.");
        var newerBranches = new HashSet<string>(StringComparer.Ordinal);
        // First pass writes nothing, so any conflict throws before a copy starts.
        foreach (var item in verified)
        {
            var trust = item.Trust;
            var supplied = installed.SingleOrDefault(
                t => t.Product == trust.Product && t.Channel == trust.Channel &&
                    t.Platform == trust.Platform);
            // An installed trust for the same branch must compare equal to the imported one.
            if (supplied is not null && supplied != trust)
                throw new InvalidDataException(
                    "Import cannot replace an existing trust.");
            var branch = $"{trust.Product}/{trust.Channel}/{trust.Platform}";
            var pointer = ReleaseSecurity.SafePath(
                destination,
                branch + "/current.json");
            // The pointer is verified with allowExpired so an outdated current release still
            // counts. Without preserveNewer, an older source sequence, or the same sequence with
            // different bytes, throws.
            if (File.Exists(pointer))
            {
                var bytes = File.ReadAllBytes(pointer);
                var current = ReleaseSecurity.Verify(
                    bytes,
                    trust,
                    DateTimeOffset.UtcNow,
                    allowExpired: true);
                // With preserveNewer, a destination already ahead keeps its release, but only once
                // its release.json and every file are confirmed intact; the branch is then skipped
                // by the copy pass.
                if (current.Sequence > item.Item.Release.Sequence && preserveNewer)
                {
                    // A pointer exists but no installed trust covers this branch.
                    if (supplied is null)
                        throw new InvalidDataException(
                            "Newer destination release has no installed trust.");
                    var newerDirectory = ReleaseSecurity.SafePath(
                        destination,
                        $"{branch}/{current.Sequence}");
                    if (!File.ReadAllBytes(
                        Path.Combine(newerDirectory, "release.json"))
                        .SequenceEqual(bytes) ||
                        current.Files.Any(f => !ReleaseSecurity.Matches(
                            ReleaseSecurity.SafePath(
                                Path.Combine(newerDirectory, "files"),
                                f.Path),
                            f)))
                        throw new InvalidDataException(
                            "Newer destination release is incomplete or damaged.");
                    newerBranches.Add(branch);
                }
                else if (current.Sequence > item.Item.Release.Sequence ||
                    (current.Sequence == item.Item.Release.Sequence &&
                        !bytes.SequenceEqual(item.Item.Envelope)))
                    throw new InvalidDataException(
                        "Import cannot roll back or replace a release.");
            }
        }
        var count = 0;
        // Second pass; count adds the listed files of every branch handled here, including those
        // whose identical final directory already existed, and leaves out branches in
        // newerBranches.
        foreach (var item in verified)
        {
            ct.ThrowIfCancellationRequested();
            var release = item.Item.Release;
            var trust = item.Trust;
            var branch = $"{trust.Product}/{trust.Channel}/{trust.Platform}";
            if (newerBranches.Contains(branch))
                continue;
            var final = ReleaseSecurity.SafePath(
                destination,
                $"{branch}/{release.Sequence}");
            // Fresh random staging directory per branch, so a failed copy never appears at the
            // final path.
            var stage = ReleaseSecurity.SafePath(
                destination,
                $".import/{Guid.NewGuid():N}");
            // An existing final directory is never overwritten; it must already hold the same
            // envelope and matching files.
            if (Directory.Exists(final))
            {
                if (!File.ReadAllBytes(
                    Path.Combine(final, "release.json")).SequenceEqual(item.Item.Envelope) ||
                    release.Files.Any(
                        file => !ReleaseSecurity.Matches(
                            ReleaseSecurity.SafePath(
                                Path.Combine(final, "files"),
                                file.Path),
                            file)))
                    throw new InvalidDataException(
                        "Immutable destination release differs or is damaged.");
            }
            else
            {
                try
                {
                    foreach (var file in release.Files)
                    {
                        ct.ThrowIfCancellationRequested();
                        var target = ReleaseSecurity.SafePath(
                            stage,
                            "files/" + file.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Copy(
                            ReleaseSecurity.SafePath(item.Item.Files, file.Path),
                            target);
                        // Each copy is checked again at its staged location.
                        if (!ReleaseSecurity.Matches(target, file))
                            throw new InvalidDataException("Import copy corrupt.");
                    }
                    ReleaseSecurity.AtomicWrite(
                        Path.Combine(stage, "release.json"),
                        item.Item.Envelope);
                    Directory.CreateDirectory(Path.GetDirectoryName(final)!);
                    // Retries the move on IOException while final does not exist, waiting 100,
                    // 200, 300 and 400 ms; the fifth failure, or any failure once final exists,
                    // propagates.
                    for (var attempt = 0; ; attempt++)
                    {
                        try
                        {
                            Directory.Move(stage, final);
                            break;
                        }
                        catch (IOException)
                            when (attempt < 4 && !Directory.Exists(final))
                        {
                            await Task.Delay(100 * (attempt + 1), ct);
                        }
                    }
                }
                finally
                {
                    // Staging is deleted on every exit; after a successful move it is already
                    // gone.
                    if (Directory.Exists(stage))
                        DirectoryTransaction.DeleteTree(stage);
                }
            }
            // trust.json is rewritten with the whole installed list whenever a branch's trust is
            // new.
            if (!installed.Contains(trust))
            {
                installed.Add(trust);
                ReleaseSecurity.AtomicWrite(
                    ReleaseSecurity.SafePath(destination, "trust.json"),
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                        installed,
                        ReleaseSecurity.Json));
            }
            // The pointer is written only after the release directory and its trust are in place.
            ReleaseSecurity.AtomicWrite(
                ReleaseSecurity.SafePath(
                    destination,
                    branch + "/current.json"),
                item.Item.Envelope);
            count += release.Files.Length;
        }
        return count;
    }
}
