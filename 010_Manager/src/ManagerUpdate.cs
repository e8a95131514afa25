/*
 * Finds, verifies, stages and launches an update package for the extension. DetectPackageRoot
 * looks for a local folder whose manifest names the product, and VerifyAsync checks that folder's
 * publisher signature, each listed file's size and SHA-256, and the required files, returning an
 * UpdatePackage. StageAsync copies that package into a new folder under ProgramData that only
 * Administrators and SYSTEM can access, verifies the copy again, and adds a helper copy of the
 * running application plus a separate runtime. CheckInstalled checks the existing service and free
 * disk space to choose install or update, and HelperStart, RunProcessAsync, SuccessfulResult and
 * BrokerRegistrationPending run the helper and read its JSON result. SafePath and PayloadPath
 * guard the file paths used in these steps.
 */
using System.Diagnostics; using System.IO; using System.IO.Pipes; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using JetUpdater; using SolvoVex.RdpExtension.Core; using SolvoVex.RdpExtension.Windows; namespace SolvoVex.RdpExtension.Manager; internal static class ManagerUpdate { internal static string? DetectPackageRoot(string selected) { try { var full=Path.GetFullPath(selected).TrimEnd(Path.DirectorySeparatorChar); if(full.StartsWith(@"\\")||!Directory.Exists(full))return null; if(full.Equals(Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||new DriveInfo(Path.GetPathRoot(full)!).DriveType==DriveType.Network)return null; SafePath(full); if(IsPackageMetadata(full))return full; if(Path.GetFileName(full).Equals("Manager",StringComparison.OrdinalIgnoreCase)){var parent=Path.GetDirectoryName(full);if(parent!=null&&IsPackageMetadata(parent))return parent;} string? found=null; var visited=0; foreach(var child in Directory.EnumerateDirectories(full))if(++visited>64)return null; else if(IsPackageMetadata(child)){if(found!=null)return null;found=child;} return found; }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException){return null;}
}
/// <summary>
/// Returns true only when manifest.json exists, is at most 16 MiB, has the string Product
/// "SolvoVexRDPExtension", and Service, Manager, Agent and runtime folders all exist. No signature
/// or hash is checked here; that is left to VerifyAsync. The listed exceptions, including a reparse
/// point found by SafePath, give false instead of being thrown.
/// </summary>
private static bool IsPackageMetadata(string root){try{SafePath(root);var manifest=Path.Combine(root,"manifest.json");if(!File.Exists(manifest))return false;SafePath(manifest);if(new FileInfo(manifest).Length>16*1024*1024)return false;using var document=JsonDocument.Parse(File.ReadAllText(manifest));if(!document.RootElement.TryGetProperty("Product",out var product)||product.ValueKind!=JsonValueKind.String||product.GetString()!="SolvoVexRDPExtension")return false;foreach(var component in new[]{"Service","Manager","Agent","runtime"}){var folder=Path.Combine(root,component);if(!Directory.Exists(folder))return false;SafePath(folder);}return true;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException){return false;}}
/// <summary>
/// Walks from the full path up to the drive root and throws IOException at the first item marked as
/// a reparse point, so a junction or symlink anywhere in the chain is refused. File.GetAttributes
/// also throws for a path that does not exist, so callers get an exception for missing items too.
/// </summary>
internal static void SafePath(string path){var full=Path.GetFullPath(path);for(var item=full;item!=null;item=Path.GetDirectoryName(item))if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse paths are not supported.");}
/// <summary>
/// A relative path is accepted only if it is at most 240 characters, uses '/' only, has no colon or
/// leading '/', and each segment is non-empty, not "." or "..", ends in no dot or space, and uses
/// only ASCII letters, digits, '.', '_' or '-'. The first segment must name one of the four
/// components, and no segment may be a device name such as "nul.txt". Example: root C:\P with
/// "Agent/a.dll" gives C:\P\Agent\a.dll, while "Agent/../x" fails the segment rule. The final
/// prefix check keeps the result strictly inside root.
/// </summary>
internal static string PayloadPath(string root,string relative){if(relative.Length>240||relative.Contains('\\')||relative.Contains(':')||relative.StartsWith('/')||relative.Split('/').Any(x=>x.Length==0||x=="."||x==".."||x.EndsWith('.')||x.EndsWith(' ')||x.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('.'or'_'or'-'))))throw new InvalidDataException("Invalid package path.");string[] allowed=["Service","Manager","Agent","runtime"];if(!allowed.Contains(relative.Split('/')[0]))throw new InvalidDataException("Invalid package component.");if(relative.Split('/').Any(x=>Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("Reserved package path.");var combined=Path.GetFullPath(Path.Combine(root,relative));if(!combined.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package path escaped root.");return combined;}
/// <summary>
/// The publisher key is the one the service ships unless one is given; only the self-test gives its own.
/// </summary>
internal static async Task<UpdatePackage> VerifyAsync(string root,IProgress<string>? progress=null,CancellationToken ct=default,byte[]? publisherKey=null){
    // UNC paths and mapped network drives are refused, so the package must be read from a local
    // volume.
    root=Path.GetFullPath(root);if(root.StartsWith(@"\\")||new DriveInfo(Path.GetPathRoot(root)!).DriveType==DriveType.Network)throw new IOException("Select a local package folder.");
    SafePath(root);var manifestPath=Path.Combine(root,"manifest.json");SafePath(manifestPath);
    // The publisher signature over the folder is checked before any manifest field is trusted.
    ExtensionPackageTrust.VerifyFolder(root,publisherKey??ExtensionPackageTrust.TrustAnchor());
    if(new FileInfo(manifestPath).Length>16*1024*1024)throw new InvalidDataException("Manifest too large.");
    var json=await File.ReadAllTextAsync(manifestPath,ct);using var document=JsonDocument.Parse(json);var manifest=document.RootElement;
    // GetProperty and GetString throw if Product is missing or not a string, so a malformed
    // manifest fails here rather than being treated as a different product.
    if(manifest.GetProperty("Product").GetString()!="SolvoVexRDPExtension")throw new InvalidDataException("Not an Extension package.");
    var version=manifest.GetProperty("Version").GetString()??"";
    // Version.TryParse needs at least major.minor, so "1.2" passes and "1" is rejected.
    if(!Version.TryParse(version,out _))throw new InvalidDataException("Invalid package version.");
    // Names are compared case-insensitively, so "Agent/A.dll" and "agent/a.dll" count as
    // duplicates, matching how Windows resolves them.
    var files=new List<ReleaseFile>();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long bytes=0;
    foreach(var item in manifest.GetProperty("Files").EnumerateArray()){
        ct.ThrowIfCancellationRequested();
        var relative=item.GetProperty("Path").GetString()??"";var full=PayloadPath(root,relative);
        // The 20,001st distinct entry is rejected along with any repeat.
        if(!names.Add(relative)||names.Count>20000)throw new InvalidDataException("Duplicate or excessive package entries.");
        var size=item.GetProperty("Size").GetInt64();var hash=item.GetProperty("Sha256").GetString()??"";
        // Each declared size must be between 0 and 20 GiB, and each hash must be exactly 64 hex
        // characters.
        if(size<0||size>20L*1024*1024*1024||hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Invalid package metadata.");
        // The size is compared before hashing, so a wrong-length file is rejected without reading
        // it.
        SafePath(full);var info=new FileInfo(full);if(info.Length!=size)throw new InvalidDataException("Package file size mismatch: "+relative);
        // ToHexString yields uppercase, so the comparison ignores case and lowercase manifest
        // hashes still match.
        await using var stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);var actual=Convert.ToHexString(await SHA256.HashDataAsync(stream,ct));if(!actual.Equals(hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package hash mismatch: "+relative);
        // The checked addition throws OverflowException instead of wrapping, and the running total
        // is capped at 20 GiB. Progress is reported once every 20 verified files.
        bytes=checked(bytes+size);if(bytes>20L*1024*1024*1024)throw new InvalidDataException("Package too large.");files.Add(new(relative,size,hash));if(files.Count%20==0)progress?.Report($"Verified {files.Count} files");
    }
    // Requires eight entries, for example "Service/SolvoVex.RdpExtension.Service.exe" and
    // "Manager/SolvoVex.RdpExtension.Manager.deps.json".
    foreach(var component in new[]{"Service","Manager"})foreach(var suffix in new[]{"exe","dll","deps.json","runtimeconfig.json"})if(!names.Contains($"{component}/SolvoVex.RdpExtension.{component}.{suffix}"))throw new InvalidDataException("Required component missing.");
    foreach(var required in new[]{"Agent/SolvoVex.RdpFiles.Agent.exe","Agent/SolvoVex.RdpFiles.Agent.dll","Agent/SolvoVex.RdpFiles.Agent.deps.json","Agent/SolvoVex.RdpFiles.Agent.runtimeconfig.json","runtime/dotnet.exe"})if(!names.Contains(required))throw new InvalidDataException("Required user agent or runtime missing.");
    (string Prefix,string Suffix)[] runtime=[("runtime/host/fxr/","/hostfxr.dll"),("runtime/shared/Microsoft.NETCore.App/","/coreclr.dll"),("runtime/shared/Microsoft.NETCore.App/","/hostpolicy.dll"),("runtime/shared/Microsoft.WindowsDesktop.App/","/PresentationFramework.dll")];
    // Any version folder may sit between prefix and suffix, for example
    // "runtime/host/fxr/<version>/hostfxr.dll". The prefix match is case-sensitive and the suffix
    // match is not.
    foreach(var requirement in runtime)if(!names.Any(x=>x.StartsWith(requirement.Prefix,StringComparison.Ordinal)&&x.EndsWith(requirement.Suffix,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Required private runtime missing.");
    // The raw manifest text is kept alongside the verified file list.
    return new UpdatePackage(root,version,bytes,files,manifest.GetRawText());
}
internal static async Task<string> StageAsync(UpdatePackage package,IProgress<string> progress,CancellationToken ct){
    if(!MainWindow.IsCurrentAdministrator())throw new UnauthorizedAccessException("Administrator rights required.");
    var programData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);SafePath(programData);
    // Needs three times the package size plus 500 MiB on the ProgramData volume; a 1 GiB package
    // needs 3 GiB plus 500 MiB free.
    var free=new DriveInfo(Path.GetPathRoot(programData)!).AvailableFreeSpace;if(free<checked(package.Bytes*3+500L*1024*1024))throw new IOException("Insufficient staging/rollback disk space.");
    // A new GUID folder name means every staging run starts in an empty, unused directory.
    var stage=Path.Combine(programData,"SolvoVexRdpUpdate-"+Guid.NewGuid().ToString("N"));
    // Inheritance is turned off and only Administrators and SYSTEM get full control, which passes
    // to every child. The folder is not deleted afterwards.
    var directorySecurity=new DirectorySecurity();directorySecurity.SetAccessRuleProtection(true,false);foreach(var sid in new[]{WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})directorySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));new DirectoryInfo(stage).Create(directorySecurity);progress.Report("Staging retained for diagnostics: "+stage);
    var payload=Path.Combine(stage,"Package");Directory.CreateDirectory(payload);
    // Both source and destination go through PayloadPath. FileMode.CreateNew throws if a
    // destination file already exists, so nothing left over is overwritten.
    foreach(var file in package.Files){ct.ThrowIfCancellationRequested();var source=PayloadPath(package.Root,file.Path);SafePath(source);var destination=PayloadPath(payload,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true);await input.CopyToAsync(output,ct);}
    // The manifest and the optional signature (at most 16 KiB) are copied so the staged copy can
    // be verified on its own.
    var sourceManifest=Path.Combine(package.Root,"manifest.json");SafePath(sourceManifest);File.Copy(sourceManifest,Path.Combine(payload,"manifest.json"));
    var signature=Path.Combine(package.Root,"manifest.signature.json");if(File.Exists(signature)){SafePath(signature);if(new FileInfo(signature).Length>16*1024)throw new InvalidDataException("Publisher signature too large.");File.Copy(signature,Path.Combine(payload,"manifest.signature.json"));}
    // Verification runs again on the protected copy with the default publisher key, so later steps
    // rely on the bytes actually in the staging folder.
    await VerifyAsync(payload,progress,ct);
    var helper=Path.Combine(stage,"Helper");Directory.CreateDirectory(helper);
    // Copies the running application's assemblies and config files into Helper, where HelperStart
    // expects SolvoVex.RdpExtension.Manager.dll.
    foreach(var file in Directory.EnumerateFiles(AppContext.BaseDirectory).Where(x=>x.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||x.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||x.EndsWith(".deps.json",StringComparison.OrdinalIgnoreCase)||x.EndsWith(".runtimeconfig.json",StringComparison.OrdinalIgnoreCase))){SafePath(file);File.Copy(file,Path.Combine(helper,Path.GetFileName(file)));}
    // The runtime moves to stage\runtime, which HelperStart uses to launch the helper's
    // dotnet.exe.
    Directory.Move(Path.Combine(payload,"runtime"),Path.Combine(stage,"runtime"));
    Directory.CreateDirectory(Path.Combine(payload,"runtime"));
    var declaredRuntimeFiles=package.Files.Where(x=>x.Path.StartsWith("runtime/",StringComparison.Ordinal));
    // Each declared runtime file is copied back into Package\runtime, keeping the payload
    // complete. For example, "runtime/dotnet.exe" is copied from stage\runtime\dotnet.exe to
    // stage\Package\runtime\dotnet.exe.
    foreach(var file in declaredRuntimeFiles){ct.ThrowIfCancellationRequested();var relative=file.Path["runtime/".Length..];var destination=Path.Combine(payload,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(Path.Combine(stage,"runtime",relative),destination);}
    return stage;
}
internal static string VersionChange(string installed,string proposed){
    static Version Normalize(Version value)=>new(value.Major,value.Minor,Math.Max(0,value.Build),Math.Max(0,value.Revision));
    // A version string that cannot be parsed, such as "unknown", is treated as "Update".
    if(!Version.TryParse(installed,out var installedVersion)||!Version.TryParse(proposed,out var proposedVersion))return "Update";
    var comparison=Normalize(proposedVersion).CompareTo(Normalize(installedVersion));
    // For example, installed 2.0 with proposed 1.9 gives "Downgrade", and equal versions give
    // "Repair".
    return comparison<0?"Downgrade":comparison==0?"Repair":"Update";
}
internal static ManagerInstallationPlan CheckInstalled(UpdatePackage package,IProgress<string> progress){
    var installRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SolvoVexRDPExtension");var installedService=Path.Combine(installRoot,"Service","SolvoVex.RdpExtension.Service.exe");
    // A missing service key makes key null, which later selects install mode.
    using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SolvoVexRDPExtension");var imagePath=$"\"{installedService}\" --service";
    // A registered service must have exactly this quoted ImagePath and this virtual account,
    // compared without case; otherwise the method throws and changes nothing. Without a service,
    // an existing device-data folder also stops the process.
    if(key!=null){if(!string.Equals(key.GetValue("ImagePath") as string,imagePath,StringComparison.OrdinalIgnoreCase)||!string.Equals(key.GetValue("ObjectName") as string,@"NT SERVICE\SolvoVexRDPExtension",StringComparison.OrdinalIgnoreCase))throw new IOException("Installed service path/account differs. Installation preserved.");SafePath(installedService);}else if(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SolvoVexRDPExtension")))throw new IOException("Device data exists without the matching service. Preserved; service recovery requires separate review.");
    // Repeats StageAsync's staging-space rule so a shortfall is reported before staging begins.
    var programData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);var stagingFree=new DriveInfo(Path.GetPathRoot(programData)!).AvailableFreeSpace;if(stagingFree<checked(package.Bytes*3+500L*1024*1024))throw new IOException("Insufficient staging/rollback disk space.");
    // The install volume needs twice the package size plus 500 MiB, for the new files and the
    // backup.
    var installVolume=Path.GetPathRoot(installRoot)!;var installFree=new DriveInfo(installVolume).AvailableFreeSpace;if(installFree<checked(package.Bytes*2+500L*1024*1024))throw new IOException("Insufficient installation volume space for update/backup.");
    progress.Report("Installed service path/account and staging/installation volume space verified. The installer obtains an exclusive installer lock; other file locks can still make replacement fail and trigger rollback.");
    // "—" fills in for the installed version when there is no service to read it from.
    if(key==null){progress.Report("No installed service: installation mode selected.");return new ManagerInstallationPlan(ManagerInstallMode.Install,"—","Install");}
    // If the executable has no FileVersion, "unknown" is used, and VersionChange then reports
    // "Update".
    var installedVersion=FileVersionInfo.GetVersionInfo(installedService).FileVersion??"unknown";var operation=VersionChange(installedVersion,package.Version);
    progress.Report("Installed FileVersion: "+installedVersion+"; package version: "+package.Version+"; operation: "+operation);
    return new ManagerInstallationPlan(ManagerInstallMode.Update,installedVersion,operation);
}
/// <summary>
/// Starts the staged dotnet.exe with the helper DLL and passes --update-helper, the stage path,
/// managerId, the mode name and an optional language. Mode must be a defined enum value, and
/// language must be "de", "en" or null. Output is redirected so RunProcessAsync can forward it.
/// </summary>
internal static ProcessStartInfo HelperStart(string stage,int managerId,ManagerInstallMode mode=ManagerInstallMode.Update,string? language=null){var start=new ProcessStartInfo(Path.Combine(stage,"runtime","dotnet.exe")){UseShellExecute=false,WorkingDirectory=stage,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};start.ArgumentList.Add(Path.Combine(stage,"Helper","SolvoVex.RdpExtension.Manager.dll"));if(!Enum.IsDefined(mode))throw new ArgumentOutOfRangeException(nameof(mode));if(language!=null&&language!="de"&&language!="en")throw new ArgumentException("Unsupported helper language.",nameof(language));start.ArgumentList.Add("--update-helper");start.ArgumentList.Add(stage);start.ArgumentList.Add(managerId.ToString(System.Globalization.CultureInfo.InvariantCulture));start.ArgumentList.Add(mode.ToString());if(language!=null)start.ArgumentList.Add(language);return start;}
/// <summary>
/// The result JSON may be at most 1 MiB. The method returns true only for exit code 0, success
/// true, failed false, rolledBack false, and brokerReady either absent or not literally false. If a
/// required property is missing, GetProperty throws.
/// </summary>
internal static bool SuccessfulResult(int exitCode,string json){if(json.Length>1024*1024)throw new InvalidDataException("Installer result too large.");using var document=JsonDocument.Parse(json);var root=document.RootElement;return exitCode==0&&root.GetProperty("success").GetBoolean()&&!root.GetProperty("failed").GetBoolean()&&!root.GetProperty("rolledBack").GetBoolean()&&(!root.TryGetProperty("brokerReady",out var brokerReady)||brokerReady.ValueKind!=JsonValueKind.False);}
/// <summary>
/// Handles the case that SuccessfulResult rejects: no failure, no rollback and exit code 0, with
/// either code "registrationPending", or success with brokerReady false and brokerState set to
/// "Connecting", "BrokerUnavailable" or "BrokerDeviceAlreadyOnline".
/// </summary>
internal static bool BrokerRegistrationPending(int exitCode,string json){using var document=JsonDocument.Parse(json);var root=document.RootElement;if(exitCode!=0||root.GetProperty("failed").GetBoolean()||root.GetProperty("rolledBack").GetBoolean())return false;if(root.TryGetProperty("code",out var code)&&code.GetString()=="registrationPending")return true;if(!root.GetProperty("success").GetBoolean())return false;return root.TryGetProperty("brokerReady",out var ready)&&ready.ValueKind==JsonValueKind.False&&root.TryGetProperty("brokerState",out var state)&&state.ValueKind==JsonValueKind.String&&state.GetString() is "Connecting" or "BrokerUnavailable" or "BrokerDeviceAlreadyOnline";}
/// <summary>
/// Standard output and standard error are read at the same time while waiting for the process to
/// exit, so neither redirected pipe fills up and blocks the child. Every line is passed to
/// progress, and the exit code is read only after both streams and the exit have completed.
/// </summary>
internal static async Task<int> RunProcessAsync(ProcessStartInfo start,IProgress<string> progress){using var process=Process.Start(start)??throw new IOException("Installer did not start.");async Task Pipe(StreamReader reader){while(await reader.ReadLineAsync() is {} line)progress.Report(line);}await Task.WhenAll(Pipe(process.StandardOutput),Pipe(process.StandardError),process.WaitForExitAsync());return process.ExitCode;}
}
