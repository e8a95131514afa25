/*
 * Runs a self-contained check of the Manager update path against synthetic files under a
 * caller-chosen output folder, returning 0 and writing a PASS line with the check count to
 * result.txt, or returning 1 with the exception text. It builds a seventeen-file fixture package
 * and signs its manifest with a freshly generated RSA key. It then rewrites that manifest again
 * and again so that ManagerUpdate.VerifyAsync, DetectPackageRoot and PayloadPath see valid,
 * unsigned, ambiguous and hostile input. Later steps check result parsing, helper launch
 * arguments, version classification and process stream capture, and the run ends by hashing the
 * embedded installer resource.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using JetUpdater;

namespace SolvoVex.RdpExtension.Manager;

// Exercises failure, malformed payload, hostile metadata and rollback
// semantics without installing services or touching credentials.
internal static class ManagerUpdateSelfTest
{
    internal static async Task<int> RunAsync(string output)
    {
        try
        {
            int checks = 0;
            // Only a passing check increments the counter. A false value throws with its label,
            // which lands in the catch block and makes the label the content of result.txt.
            void Assert(bool value, string label)
            { if (!value) throw new InvalidOperationException(label); checks++; }
            Directory.CreateDirectory(output);

            string fixture = Path.Combine(output, "fixture");
            Directory.CreateDirectory(fixture);
            List<string> names = [];
            // Adds four paths each for Service and Manager, always with forward slashes, for
            // example "Manager/SolvoVex.RdpExtension.Manager.dll". With the four Agent paths and
            // five runtime paths this gives the 17 entries asserted below.
            foreach (string file in new[] { "Service", "Manager" }) foreach (string extension in new[] { "exe", "dll", "deps.json", "runtimeconfig.json" }) names.Add($"{file}/SolvoVex.RdpExtension.{file}.{extension}");
            foreach (string extension in new[] { "exe", "dll", "deps.json", "runtimeconfig.json" }) names.Add($"Agent/SolvoVex.RdpFiles.Agent.{extension}");
            names.AddRange(["runtime/dotnet.exe", "runtime/host/fxr/10.0.12/hostfxr.dll", "runtime/shared/Microsoft.NETCore.App/10.0.12/coreclr.dll", "runtime/shared/Microsoft.NETCore.App/10.0.12/hostpolicy.dll", "runtime/shared/Microsoft.WindowsDesktop.App/10.0.12/PresentationFramework.dll"]);
            List<ReleaseFile> entries = [];
            foreach (string name in names)
            {
                string file = Path.Combine(fixture, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The content embeds the path, so each file has distinct bytes and a distinct
                // hash.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes($"Synthetic test only {name}");
                await File.WriteAllBytesAsync(file, bytes);
                // Size is the exact byte length and the hash is uppercase hex, so every entry
                // matches the file written just above it.
                entries.Add(new(name, bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes))));
            }

            // Each manifest is signed with a throw-away publisher key, which VerifyAsync is given in
            // place of the one the service ships.
            using RSA publisher = RSA.Create(3072);
            byte[] publisherKey = publisher.ExportSubjectPublicKeyInfo();
            // The signature always covers the exact serialized manifest bytes and is re-created on
            // each call. Later rejections therefore come from the manifest content, not from a bad
            // signature.
            async Task WriteManifest(IEnumerable<ReleaseFile> values, string product = "SolvoVexRDPExtension")
            {
                byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new { Product = product, Version = "0.1.6", Files = values });
                await File.WriteAllBytesAsync(Path.Combine(fixture, "manifest.json"), manifest);
                await File.WriteAllBytesAsync(Path.Combine(fixture, "manifest.signature.json"), JsonSerializer.SerializeToUtf8Bytes(new { Signature = Convert.ToBase64String(publisher.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }));
            }
            await WriteManifest(entries);
            UpdatePackage package = await ManagerUpdate.VerifyAsync(fixture, publisherKey: publisherKey);
            Assert(package.Files.Count == 17, "all components verified");
            File.Delete(Path.Combine(fixture, "manifest.signature.json"));
            // VerifyAsync must throw FileNotFoundException when the signature file is missing.
            // Acceptance hits the explicit throw, and any other exception type escapes to the
            // outer catch, so either case fails the run.
            try { await ManagerUpdate.VerifyAsync(fixture, publisherKey: publisherKey); throw new Exception("Unsigned package accepted"); } catch (FileNotFoundException) { checks++; }
            // Restores a signed, valid manifest before the package-root detection checks.
            await WriteManifest(entries);
            Assert(ManagerUpdate.DetectPackageRoot(fixture) == Path.GetFullPath(fixture), "recognizes package root");
            Assert(ManagerUpdate.DetectPackageRoot(Path.Combine(fixture, "Manager")) == Path.GetFullPath(fixture), "manager subfolder normalizes to package");
            // At this point the fixture is the only child of the output folder, so searching from
            // the parent is expected to settle on it.
            Assert(ManagerUpdate.DetectPackageRoot(output) == Path.GetFullPath(fixture), "single package child normalizes");
            string installedSibling = Path.Combine(output, "installed-no-manifest", "Manager");
            Directory.CreateDirectory(installedSibling);
            Assert(ManagerUpdate.DetectPackageRoot(installedSibling) is null, "installed Manager without manifest not a package");
            string sibling = Path.Combine(output, "second-candidate");
            Directory.CreateDirectory(sibling);
            foreach (string directory in new[] { "Service", "Manager", "Agent", "runtime" }) Directory.CreateDirectory(Path.Combine(sibling, directory));
            // A second child with the matching product and all four component folders gives the
            // parent two candidates, so detection from the parent must return null.
            await File.WriteAllTextAsync(Path.Combine(sibling, "manifest.json"), "{\"Product\":\"SolvoVexRDPExtension\"}");
            Assert(ManagerUpdate.DetectPackageRoot(output) is null, "ambiguous package children rejected");
            await File.WriteAllTextAsync(Path.Combine(sibling, "manifest.json"), "{\"Product\":\"Other\"}");
            Assert(ManagerUpdate.DetectPackageRoot(sibling) is null, "wrong metadata product rejected");
            await File.WriteAllTextAsync(Path.Combine(sibling, "manifest.json"), "not JSON");
            Assert(ManagerUpdate.DetectPackageRoot(sibling) is null, "malformed metadata rejected");
            // Passing the drive root must not start a search across the whole drive.
            Assert(ManagerUpdate.DetectPackageRoot(Path.GetPathRoot(fixture)!) is null, "no drive-wide search");
            // ExpectInvalid is a local function declared further down. Each case writes a freshly
            // signed manifest, so only the listed defect differs from the valid package.
            await ExpectInvalid(entries.Append(entries[0]), "duplicate");
            await ExpectInvalid(entries.Select((x, i) => i == 0 ? x with { Path = "Service/../../outside" } : x), "traversal");
            await ExpectInvalid(entries.Select((x, i) => i == 0 ? x with { Sha256 = new string('0', 64) } : x), "tamper");
            await ExpectInvalid(entries.Select((x, i) => i == 0 ? x with { Size = x.Size + 1 } : x), "length");
            // Each of these three cases drops a required component from the manifest while its
            // files stay on disk.
            await ExpectInvalid(entries.Where(x => !x.Path.Contains("hostfxr")), "missing hostfxr");
            await ExpectInvalid(entries.Where(x => !x.Path.Contains("PresentationFramework")), "missing desktop runtime");
            await ExpectInvalid(entries.Where(x => !x.Path.StartsWith("Agent/")), "missing agent");
            // The manifest is correctly signed but names another product, and it stays on disk
            // until the valid manifest is rewritten near the end.
            await WriteManifest(entries, "OtherProduct");
            try { await ManagerUpdate.VerifyAsync(fixture, publisherKey: publisherKey); throw new Exception("Wrong product accepted"); } catch (InvalidDataException) { checks++; }
            async Task ExpectInvalid(IEnumerable<ReleaseFile> values, string name)
            { await WriteManifest(values); try { await ManagerUpdate.VerifyAsync(fixture, publisherKey: publisherKey); throw new Exception("Accepted " + name); } catch (InvalidDataException) { checks++; } }
            // Each value must be rejected by PayloadPath: a colon stream suffix, a backslash, a
            // leading slash, a trailing dot, an empty segment, and an unknown top folder.
            foreach (string value in new[] { "Service/a:stream", "Service/a\\b", "/Service/a", "Service/a.", "Service//a", "Other/a" })
            { try { ManagerUpdate.PayloadPath(fixture, value); throw new Exception("Bad path accepted"); } catch (InvalidDataException) { checks++; } }
            Assert(ManagerUpdate.SuccessfulResult(0, "{\"success\":true,\"failed\":false,\"rolledBack\":false}"), "structured success");
            // A result without broker fields must not report pending broker registration.
            Assert(!ManagerUpdate.BrokerRegistrationPending(0, "{\"success\":true,\"failed\":false,\"rolledBack\":false}"), "legacy success has no invented offline warning");
            // With exit code 0 and brokerReady false, each of these states counts as pending. The
            // same JSON with exit code 1 never does.
            foreach (string brokerState in new[] { "Connecting", "BrokerUnavailable", "BrokerDeviceAlreadyOnline" })
            {
                string result = "{\"success\":true,\"failed\":false,\"rolledBack\":false,\"brokerReady\":false,\"brokerState\":\"" + brokerState + "\"}";
                Assert(ManagerUpdate.BrokerRegistrationPending(0, result), "offline success shown separately from remote readiness");
                Assert(!ManagerUpdate.BrokerRegistrationPending(1, result), "failed process is not successful offline completion");
            }
            // None of these count as pending: a ready broker, a disabled state, a brokerReady
            // written as a string, or a numeric state.
            foreach (var result in new[]
            {
                "\"brokerReady\":true,\"brokerState\":\"Ready\"",
                "\"brokerReady\":false,\"brokerState\":\"DisabledOrUnconfigured\"",
                "\"brokerReady\":\"false\",\"brokerState\":\"Connecting\"",
                "\"brokerReady\":false,\"brokerState\":17"
            })
                Assert(!ManagerUpdate.BrokerRegistrationPending(0,
                    "{\"success\":true,\"failed\":false,\"rolledBack\":false," + result + "}"),
                    "only typed pending broker state produces offline completion");
            // A nonzero exit code overrides a success flag in the JSON, and rolledBack or failed
            // set to true also override it.
            Assert(!ManagerUpdate.SuccessfulResult(1, "{\"success\":true,\"failed\":false,\"rolledBack\":false}"), "exit failure authoritative");
            Assert(!ManagerUpdate.SuccessfulResult(0, "{\"success\":true,\"failed\":false,\"rolledBack\":true}"), "rollback never success");
            Assert(!ManagerUpdate.SuccessfulResult(0, "{\"success\":true,\"failed\":true,\"rolledBack\":false}"), "conflicting failure wins");
            // The output path contains a space and an ampersand. The check expects it to reach the
            // third argument intact, without shell execution, through the private runtime's
            // dotnet.exe.
            ProcessStartInfo start = ManagerUpdate.HelperStart(Path.Combine(output, "space path & literal"), 1234, ManagerInstallMode.Update);
            Assert(start.ArgumentList.Count == 5 && start.ArgumentList[2].Contains('&') && !start.UseShellExecute && start.FileName.EndsWith("runtime\\dotnet.exe") && start.ArgumentList[4] == "Update", "structured literal arguments and private host");
            Assert(ManagerUpdate.HelperStart(output, 1234, ManagerInstallMode.Install).ArgumentList[4] == "Install", "explicit installation mode bound to helper");
            Assert(ManagerUpdate.VersionChange("0.1.6.0", "0.1.6") == "Repair", "trailing zero versions are repair");
            Assert(ManagerUpdate.VersionChange("0.1.7", "0.1.6") == "Downgrade", "older version recognized");
            Assert(ManagerUpdate.VersionChange("0.1.6", "0.1.7") == "Update", "newer version recognized");

            // Starts Windows PowerShell from the system folder with both output streams
            // redirected, so RunProcessAsync must drain each of them.
            ProcessStartInfo processStart = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32/WindowsPowerShell/v1.0/powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The script writes one line to stdout, one line to stderr, and exits with code 7.
            foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-Command", "[Console]::Out.WriteLine('synthetic progress'); [Console]::Error.WriteLine('synthetic failure'); exit 7" }) processStart.ArgumentList.Add(argument);
            // A ConcurrentBag accepts adds from more than one thread, since the two streams may
            // report concurrently.
            ConcurrentBag<string> observed = [];
            // SynchronousProgress calls the callback inline, whereas Progress<T> posts to a
            // captured context. The lines are therefore already in the bag when the call returns.
            int exitCode = await ManagerUpdate.RunProcessAsync(processStart, new SynchronousProgress(observed.Add));
            Assert(exitCode == 7 && observed.Contains("synthetic progress") && observed.Contains("synthetic failure"), "both streams drained and failure exit preserved");

            // A missing resource throws IOException, which turns into a failing result.txt.
            await using Stream archive = typeof(ManagerUpdate).Assembly.GetManifestResourceStream("TrustedRdpInstaller") ?? throw new IOException("Embedded installer missing");
            string archiveHash = Convert.ToHexString(await SHA256.HashDataAsync(archive));
            // Leaves the fixture as a valid signed package again, replacing the wrong-product
            // manifest.
            await WriteManifest(entries);
            await File.WriteAllTextAsync(Path.Combine(output, "result.txt"), $"PASS Manager update {checks} checks. Synthetic files, process stdout/stderr/exit, hostile metadata and rollback semantics. No install/service/credentials accessed.\nEmbeddedInstallerSha256={archiveHash}");
            return 0;
        }
        catch (Exception exception)
        {
            // The failure report holds only the exception text. The check count is not written on
            // failure.
            await File.WriteAllTextAsync(Path.Combine(output, "result.txt"), exception.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Forwards each report straight to the given delegate on the calling thread, with no context
    /// switch.
    /// </summary>
    internal sealed class SynchronousProgress(Action<string> report) : IProgress<string>
    { public void Report(string value) => report(value); }
}
