/*
 * Runs a self-test against Program's path validation, manager launch settings, administrative ACL
 * and archive extraction. It counts each passing check and throws on the first failure. Most
 * negative cases go through a local helper that treats an IOException as a pass. Archives are
 * built in memory by BuildArchive as gzip-compressed ustar tar streams. Each extraction case gets
 * a fresh subdirectory under a temporary root, and the root is deleted in the finally block.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using JetUpdater;

namespace SolvoVex.RdpExtension.Setup;

internal static class SelfTest
{
    internal static void Run()
    {
        // Incremented once per passing assertion and reported in the final PASS line.
        int checks = 0;
        // The helper passes only when the action throws IOException or a subclass. Any other
        // exception propagates unchanged, and a normal return throws, so a wrong exception type
        // also fails the run.
        void ExpectRejection(Action action)
        {
            try { action(); }
            catch (IOException) { checks++; return; }
            throw new Exception("Expected rejection.");
        }
        // Each string is one path shape that SafeRelativePath is expected to refuse: traversal,
        // rooted or drive paths, backslashes, empty or dot segments, reserved device names,
        // colons, a trailing dot or space in a segment, and wildcards.
        foreach (string path in new[] { "../escape", "/absolute", "C:/drive", "a\\b", "a//b", "a/./b", "a/../b", "NUL.txt", "com1.exe", "x:stream", "a./b", "a /b", "a?b" })
            ExpectRejection(() => { Program.SafeRelativePath(path); });
        // A valid forward-slash path must come back joined with the platform separator.
        if (Program.SafeRelativePath("Manager/SolvoVex.RdpExtension.Manager.exe") != Path.Combine("Manager", "SolvoVex.RdpExtension.Manager.exe")) throw new Exception("Valid path rejected.");
        checks++;
        // This directory is never created; only the returned start info is inspected.
        string syntheticRoot = Path.Combine(Path.GetTempPath(), "synthetic-package-launch");
        ProcessStartInfo managerStart = Program.ManagerStartInfo(syntheticRoot);
        // SequenceEqual compares in order, so reordered arguments also fail.
        if (!managerStart.ArgumentList.SequenceEqual(new[] { "--admin", "settings" })) throw new Exception("Package Manager must use explicit administrative UI.");
        checks++;
        if (managerStart.FileName != Path.Combine(syntheticRoot, "Manager", "SolvoVex.RdpExtension.Manager.exe")) throw new Exception("Package Manager path changed.");
        checks++;
        // The check also requires UseShellExecute to be true.
        if (managerStart.WorkingDirectory != Path.Combine(syntheticRoot, "Manager") || !managerStart.UseShellExecute) throw new Exception("Package Manager working directory changed.");
        checks++;
        // The descriptor must block inheritance from the parent and be owned by the Administrators
        // group.
        DirectorySecurity acl = Program.AdministratorAcl();
        if (!acl.AreAccessRulesProtected || !new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Equals(acl.GetOwner(typeof(SecurityIdentifier))))
            throw new Exception("Administrative parent ownership/protection incorrect.");
        checks++;
        // Both explicit and inherited rules are read. There must be exactly two, and each must be
        // a full-control allow rule that inherits to subfolders and files and belongs to either
        // Administrators or LocalSystem.
        FileSystemAccessRule[] rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
        if (rules.Length != 2 || rules.Any(rule =>
                rule.AccessControlType != AccessControlType.Allow
                || rule.FileSystemRights != FileSystemRights.FullControl
                || rule.InheritanceFlags != (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)
                || (!rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null))
                    && !rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null))))) throw new Exception("Administrative parent ACL incorrect.");
        checks++;
        string root = Path.Combine(Path.GetTempPath(), "SeldaTix-Setup-Test-" + Guid.NewGuid().ToString("N"));
        Program.PrepareDestination(root, false);
        try
        {
            // A fresh directory per negative case ensures a rejection cannot come from leftover
            // output of an earlier case.
            string CreateDestination()
            {
                string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Program.PrepareDestination(dir, false);
                return dir;
            }
            byte[] content = Encoding.UTF8.GetBytes("Synthetic content");
            // The manifest entry declares 17 bytes, the UTF-8 length of the sample text, and its
            // SHA-256 digest as hex.
            ReleaseFile file = new("Service/content.txt", content.Length, Convert.ToHexString(SHA256.HashData(content)));
            using Stream valid = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]);
            string dir = CreateDestination();
            Program.Extract(valid, [file], dir);
            if (!File.ReadAllBytes(Path.Combine(dir, "Service", "content.txt")).SequenceEqual(content)) throw new Exception("Extracted content differs.");
            checks++;
            // The directory now holds extracted output, so both preparing it again and extracting
            // into it again must be refused.
            ExpectRejection(() => Program.PrepareDestination(dir, false));
            using Stream again = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]);
            ExpectRejection(() => Program.Extract(again, [file], dir));
            // An empty archive leaves the manifest file missing.
            using (Stream archive = BuildArchive([])) ExpectRejection(() => Program.Extract(archive, [file], CreateDestination()));
            // The same entry appears twice in the archive.
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.RegularFile), (file.Path, content, TarEntryType.RegularFile)]))
                ExpectRejection(() => Program.Extract(archive, [file], CreateDestination()));
            using (Stream archive = BuildArchive([("unexpected.txt", content, TarEntryType.RegularFile)])) ExpectRejection(() => Program.Extract(archive, [file], CreateDestination()));
            // A symbolic link stands at the expected path, and BuildArchive points its target
            // outside the tree.
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.SymbolicLink)])) ExpectRejection(() => Program.Extract(archive, [file], CreateDestination()));
            // The 7-byte content differs from the declared 17 bytes and digest.
            using (Stream archive = BuildArchive([(file.Path, Encoding.UTF8.GetBytes("changed"), TarEntryType.RegularFile)])) ExpectRejection(() => Program.Extract(archive, [file], CreateDestination()));
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]))
                ExpectRejection(() => Program.Extract(archive, [file with { Sha256 = new string('0', 64) }], CreateDestination()));
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]))
                ExpectRejection(() => Program.Extract(archive, [file, file with { Path = file.Path.ToUpperInvariant() }], CreateDestination()));
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]))
                ExpectRejection(() => Program.Extract(archive, [file with { Path = "../escape" }], CreateDestination()));
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]))
                ExpectRejection(() => Program.Extract(archive, [file with { Size = 3L * 1024 * 1024 * 1024 }], CreateDestination()));
            using (Stream archive = BuildArchive([(file.Path, content, TarEntryType.RegularFile)]))
                ExpectRejection(() => Program.Extract(archive, [file with { Sha256 = "invalid" }], CreateDestination()));
            byte[] invalid = Encoding.UTF8.GetBytes("invalid gzip");
            using (MemoryStream archive = new(invalid))
            {
                // InvalidDataException does not derive from IOException, so ExpectRejection would
                // not catch it and this case is handled inline.
                try { Program.Extract(archive, [file], CreateDestination()); throw new Exception("Invalid gzip accepted."); }
                catch (InvalidDataException) { checks++; }
            }
            Console.WriteLine($"PASS {checks} Setup security/extraction checks; no Manager, UAC, installer or services started.");
        }
        finally { Program.DeleteOwnedDirectory(root); }
    }

    internal static Stream BuildArchive(params (string Path, byte[] Content, TarEntryType Type)[] entries)
    {
        MemoryStream archive = new();
        // The gzip stream is told to leave the MemoryStream open, so the stream stays readable
        // after the usings dispose the writer and compressor and write the tar end and gzip
        // trailer.
        using (GZipStream compression = new(archive, CompressionLevel.Fastest, true))
        using (TarWriter writer = new(compression, TarEntryFormat.Ustar, false))
        {
            // Entries are written in the given order, with no deduplication.
            foreach (var entry in entries)
            {
                UstarTarEntry result = new(entry.Type, entry.Path);
                // Only regular files carry data; a symbolic link ignores its content and gets a
                // fixed target.
                if (entry.Type == TarEntryType.RegularFile) result.DataStream = new MemoryStream(entry.Content);
                else if (entry.Type == TarEntryType.SymbolicLink) result.LinkName = "../outside";
                writer.WriteEntry(result);
            }
        }
        // The stream is rewound so Extract reads from the gzip header.
        archive.Position = 0;
        return archive;
    }
}
