using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace JetUpdater.Cli;

/// <summary>
/// The updater's start: publish a release folder, import a repository, or update an installation
/// whose record sits in the sibling folder "&lt;install&gt;.update".
/// </summary>
public static class UpdaterProgram
{
    private const string Usage = """
        jetupdater publish --trust TRUST.json --key KEY.pem --files DIR --sequence N --version X.Y.Z [--days N] [--notes TEXT]
        jetupdater import --source DIR --destination DIR [--preserve-newer]
        jetupdater update --install DIR
        """;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            return await RunAsync(args);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// A supplied handler replaces the default HTTPS handler of UpdateClient and PublicationClient,
    /// which dispose it.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 1; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal)) return Fail();
            options[args[index][2..]] = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal) ? args[++index] : "";
        }
        string Option(string name) => options.TryGetValue(name, out var value) && value.Length != 0 ? value : throw new ArgumentException($"--{name} is required.");
        switch (args.FirstOrDefault())
        {
            case "publish":
                await PublishAsync(Read<UpdateTrust>(Option("trust")), Option("key"), Option("files"), long.Parse(Option("sequence")), Option("version"),
                    options.TryGetValue("days", out var days) ? int.Parse(days) : 30, options.GetValueOrDefault("notes", ""), handler, ct);
                return 0;
            case "import":
                Console.WriteLine($"imported {await RepositoryImport.ImportAsync(Option("source"), Option("destination"), ct, options.ContainsKey("preserve-newer"))} files");
                return 0;
            case "update":
                Console.WriteLine(await UpdateAsync(Option("install"), handler, ct));
                return 0;
            default:
                return Fail();
        }
    }

    private static int Fail()
    {
        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static T Read<T>(string path) where T : class =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), ReleaseSecurity.Json) ?? throw new InvalidDataException($"Empty {path}.");

    /// <summary>Signs every file under the folder as one release of the trust's branch and publishes it.</summary>
    private static async Task PublishAsync(UpdateTrust trust, string keyPath, string folder, long sequence, string version, int days, string notes,
        HttpMessageHandler? handler, CancellationToken ct)
    {
        folder = Path.GetFullPath(folder);
        var files = DirectoryTransaction.SafeFiles(folder).Order(StringComparer.Ordinal).Select(path =>
        {
            using var stream = File.OpenRead(path);
            return new ReleaseFile(Path.GetRelativePath(folder, path).Replace('\\', '/'), stream.Length, Convert.ToHexString(SHA256.HashData(stream)));
        }).ToArray();
        var now = DateTimeOffset.UtcNow;
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(keyPath));
        var envelope = ReleaseSecurity.Sign(new Release(trust.Product, trust.Channel, trust.Platform, sequence, version, now, now.AddDays(days),
            ReleaseSecurity.ProtocolVersion, notes, files), key);
        using var client = new PublicationClient(trust, key, handler);
        await client.PublishAsync(envelope, folder, ct, new Progress<string>(path => Console.WriteLine($"upload {path}")));
        Console.WriteLine($"published {trust.Product}/{trust.Channel}/{trust.Platform} sequence {sequence}");
    }

    /// <summary>
    /// Finishes or undoes an interrupted transaction, then installs the newest release when it is
    /// newer than the installed one. updater.lock is held throughout, so a second updater or the
    /// desktop's migration helper cannot run beside it.
    /// </summary>
    public static async Task<string> UpdateAsync(string installRoot, HttpMessageHandler? handler, CancellationToken ct)
    {
        installRoot = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
        var update = installRoot + ".update";
        var recordPath = Path.Combine(update, "installation.json");
        var installation = Read<Installation>(recordPath);
        if (!Path.GetFullPath(installation.InstallRoot).TrimEnd(Path.DirectorySeparatorChar).Equals(installRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installation path mismatch.");
        using var updater = new FileStream(Path.Combine(update, "updater.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var transaction = new DirectoryTransaction(installRoot, Path.Combine(update, "transaction"));
        if (transaction.HasPending || File.Exists(Path.Combine(update, "activation.lock")))
            await UnderActivationAsync(update, transaction, () => { transaction.Recover(); return Task.CompletedTask; }, ct);

        var installedPath = Path.Combine(installRoot, ".jet-update-release.json");
        var installed = File.Exists(installedPath)
            ? ReleaseSecurity.Verify(File.ReadAllBytes(installedPath), installation.Trust, DateTimeOffset.UtcNow, 0, allowExpired: true)
            : null;
        using var client = new UpdateClient(installation.Trust, handler);
        var (release, envelope) = await client.LatestAsync(installed?.Sequence ?? 0, ct);
        if (release.Sequence == installed?.Sequence) return $"up to date at sequence {release.Sequence}";
        ReleaseSecurity.RequireCompatibleServiceProfile(installed, release);
        var downloads = Path.Combine(update, "download");
        var staging = Path.Combine(downloads, release.Sequence.ToString());
        await client.DownloadAsync(release, staging, ct);

        const string prefix = "payload/client/";
        var inventory = Path.Combine(installRoot, ".jet-install.sha256");
        // Inventory lines after the header read "<sha256> *<path>"; those paths are the old payload.
        var managed = File.Exists(inventory)
            ? File.ReadAllLines(inventory).Skip(1).Select(line => line.Split(" *", 2)).Where(parts => parts.Length == 2).Select(parts => parts[1]).ToArray()
            : [];
        // A desktop running from this installation is asked first, through its update control: a busy
        // one (10) defers the update; an active or idle one (11, 12) has prepared to exit, and the
        // activation below waits for it.
        if (await AskDesktopAsync(installRoot, "ping", ct) == 13 && await AskDesktopAsync(installRoot, "exit", ct) == 10)
            return $"deferred: the desktop is busy (sequence {release.Sequence} not applied)";
        transaction.Prepare(release, staging, envelope, managed);
        var payload = release.Files.Where(file => file.Path.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
        await UnderActivationAsync(update, transaction, () => transaction.ActivateAsync(async () =>
            payload.All(file => ReleaseSecurity.Matches(ReleaseSecurity.SafePath(installRoot, file.Path[prefix.Length..]), file))
            && await DesktopSelfTestAsync(installRoot, update, ct)), ct);
        // The desktop accepts an installed source that is the release's next source.
        if (release.NextSource is { } next)
            ReleaseSecurity.AtomicWrite(recordPath, JsonSerializer.SerializeToUtf8Bytes(installation with { Trust = installation.Trust with { Source = next } }, ReleaseSecurity.Json));
        DirectoryTransaction.DeleteTree(downloads);
        return $"installed sequence {release.Sequence}";
    }

    /// <summary>
    /// Runs the installed desktop's "--update-control ping|exit" and returns its exit code (13 a host
    /// runs, 10 busy, 11 active, 12 idle); null when the installation holds no desktop to ask.
    /// </summary>
    private static async Task<int?> AskDesktopAsync(string installRoot, string mode, CancellationToken ct)
    {
        var desktop = Path.Combine(installRoot, "SolvoVex.Desktop.exe");
        if (!OperatingSystem.IsWindows() || !File.Exists(desktop)) return null;
        using var process = Process.Start(new ProcessStartInfo(desktop) { UseShellExecute = false, ArgumentList = { "--update-control", mode } })!;
        await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }

    /// <summary>
    /// The health check's run of the installed desktop's package self-test ("--package-smoke-test
    /// MARKER", 0 when the package works); true when the installation holds no desktop to run.
    /// </summary>
    private static async Task<bool> DesktopSelfTestAsync(string installRoot, string update, CancellationToken ct)
    {
        var desktop = Path.Combine(installRoot, "SolvoVex.Desktop.exe");
        if (!OperatingSystem.IsWindows() || !File.Exists(desktop)) return true;
        using var process = Process.Start(new ProcessStartInfo(desktop)
            { UseShellExecute = false, ArgumentList = { "--package-smoke-test", Path.Combine(update, "package-smoke-test.txt") } })!;
        await process.WaitForExitAsync(ct);
        return process.ExitCode == 0;
    }

    /// <summary>
    /// activation.lock makes desktops that start now exit; run.lock, which every running desktop
    /// holds shared, is then taken exclusively, waiting up to two minutes for them to exit. The
    /// activation lock stays while a transaction still needs recovery.
    /// </summary>
    private static async Task UnderActivationAsync(string update, DirectoryTransaction transaction, Func<Task> action, CancellationToken ct)
    {
        var activation = Path.Combine(update, "activation.lock");
        File.WriteAllBytes(activation, []);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            FileStream run;
            while (true)
            {
                try
                {
                    run = new FileStream(Path.Combine(update, "run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (IOException)
                {
                    // The two minutes ending fail the update like any other error; a cancellation
                    // through ct stays one.
                    try { await Task.Delay(100, timeout.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("A running desktop did not exit within two minutes.");
                    }
                }
            }
            using (run)
                await action();
        }
        finally
        {
            if (!transaction.HasPending) File.Delete(activation);
        }
    }

    private sealed record Installation(string InstallRoot, UpdateTrust Trust, string UserSid, string Language);
}
