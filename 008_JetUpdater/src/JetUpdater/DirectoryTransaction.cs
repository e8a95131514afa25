/*
 * Stages a new installation in a work directory and swaps it into place under a journal, so that
 * an interrupted or failed swap can be rolled back or finished. Prepare builds Candidate from the
 * current installation's unmanaged files plus verified payload files, and writes an inventory.
 * ActivateAsync journals "prepared", moves the old installation to Previous and Candidate into its
 * place, runs a health check, then journals "committed". Recover acts on that journal. It must run
 * before Prepare whenever a journal or Previous is left over.
 */
using System.Text;
using System.Text.Json;
namespace JetUpdater;
public sealed class DirectoryTransaction{
 private readonly InstallationLayout _layout;public string InstallRoot{get;}public string WorkRoot{get;}
 public string Candidate=>Path.Combine(WorkRoot,"candidate");public string Previous=>Path.Combine(WorkRoot,"previous");string JournalPath=>Path.Combine(WorkRoot,"transaction.json");public bool HasPending=>File.Exists(JournalPath);
 public bool IsCommitted=>File.Exists(JournalPath)&&JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath),ReleaseSecurity.Json)?.Phase=="committed";
 internal sealed record Journal(bool HadPrevious,string Phase);
 public DirectoryTransaction(string installRoot,string workRoot,InstallationLayout? layout=null){
  _layout=layout??new("payload/client/",".jet-install.sha256","JET_INSTALL_V1");
  // The header must not contain control characters because it becomes the first line of the
  // newline-separated inventory file.
  if(!_layout.PayloadPrefix.EndsWith('/')||_layout.InventoryHeader.Any(char.IsControl))throw new InvalidDataException("Invalid installation layout.");
  ReleaseSecurity.ValidatePath(_layout.PayloadPrefix.TrimEnd('/'));ReleaseSecurity.ValidatePath(_layout.InventoryName);
  InstallRoot=Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);WorkRoot=Path.GetFullPath(workRoot).TrimEnd(Path.DirectorySeparatorChar);
  // Both roots must share a path root so the directory moves stay on one volume. They must also
  // differ, and neither may be nested in the other; for example C:\App with C:\App\work is
  // rejected. The install root cannot be a bare drive root.
  if(!(string.Equals(Path.GetPathRoot(InstallRoot),Path.GetPathRoot(WorkRoot),StringComparison.OrdinalIgnoreCase)&&!InstallRoot.Equals(WorkRoot,StringComparison.OrdinalIgnoreCase)&&!InstallRoot.StartsWith(WorkRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!WorkRoot.StartsWith(InstallRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Path.GetPathRoot(InstallRoot)!=InstallRoot))throw new InvalidDataException("Invalid transaction roots.");
  ReleaseSecurity.RejectLinks(InstallRoot);ReleaseSecurity.RejectLinks(WorkRoot);Directory.CreateDirectory(WorkRoot);
 }

 /// <summary>
 /// Without a journal, a Previous directory cannot be attributed to any swap, so recovery refuses
 /// to proceed. For "committed", leftovers are removed and the journal is deleted last, so a crash
 /// simply repeats the cleanup. For "prepared", an existing Previous is moved back. If nothing
 /// existed before, the partial installation is deleted. If Previous is absent but the original
 /// install is present, the first move never happened.
 /// </summary>
 public void Recover(){ReleaseSecurity.RejectLinks(JournalPath);if(!File.Exists(JournalPath)){if(Directory.Exists(Previous))throw new IOException("Untracked previous installation; manual recovery required.");return;} var journal=JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath),ReleaseSecurity.Json) ?? throw new InvalidDataException(); if(journal.Phase=="committed"){DeleteTree(Previous);DeleteTree(Candidate);File.Delete(JournalPath);return;} if(journal.Phase!="prepared")throw new InvalidDataException("Unknown update journal."); if(Directory.Exists(Previous)){DeleteTree(InstallRoot);Directory.Move(Previous,InstallRoot);} else if(!journal.HadPrevious){DeleteTree(InstallRoot);} else if(!Directory.Exists(InstallRoot)){throw new IOException("Previous installation missing; recovery required.");} DeleteTree(Candidate);File.Delete(JournalPath);}
 /// <summary>
 /// Current files outside the managed set are carried into Candidate so that user files survive.
 /// Payload paths lose the prefix, so payload/client/bin/a.dll becomes bin/a.dll. Each payload file
 /// is checksummed at its source and again after copying. An inventory count of one means only the
 /// header was added, i.e. no payload files.
 /// </summary>
 public void Prepare(Release release,string downloaded,byte[] envelope,IEnumerable<string> previouslyManaged){if(File.Exists(JournalPath)||Directory.Exists(Previous))throw new IOException("Pending recovery.");DeleteTree(Candidate);Directory.CreateDirectory(Candidate); var managed=new HashSet<string>(previouslyManaged,StringComparer.OrdinalIgnoreCase);managed.Add(_layout.InventoryName);managed.Add(".jet-update-release.json"); if(Directory.Exists(InstallRoot))foreach(var file in SafeFiles(InstallRoot)){var rel=Path.GetRelativePath(InstallRoot,file).Replace('\\','/');if(managed.Contains(rel))continue;var destination=ReleaseSecurity.SafePath(Candidate,rel);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(file,destination);} var inventory=new List<string>{_layout.InventoryHeader}; foreach(var item in release.Files.Where(f=>f.Path.StartsWith(_layout.PayloadPrefix,StringComparison.Ordinal))){var rel=item.Path[_layout.PayloadPrefix.Length..];if(rel==_layout.InventoryName||rel==".jet-update-release.json")throw new InvalidDataException("Reserved installation metadata.");string source=ReleaseSecurity.SafePath(downloaded,item.Path),destination=ReleaseSecurity.SafePath(Candidate,rel);if(!ReleaseSecurity.Matches(source,item))throw new InvalidDataException("Staged payload changed.");if(File.Exists(destination))throw new IOException("Product file conflicts with an unmanaged file.");Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(source,destination);if(!ReleaseSecurity.Matches(destination,item))throw new InvalidDataException("Candidate checksum mismatch.");inventory.Add($"{item.Sha256} *{rel}");} if(inventory.Count==1)throw new InvalidDataException("Missing client payload.");ReleaseSecurity.AtomicWrite(Path.Combine(Candidate,".jet-update-release.json"),envelope);ReleaseSecurity.AtomicWrite(Path.Combine(Candidate,_layout.InventoryName),Encoding.UTF8.GetBytes(string.Join('\n',inventory)+"\n"));}
 /// <summary>
 /// The journal is written before any move so that a crash mid-swap is recoverable. On failure the
 /// phase is still "prepared", so Recover restores the old version. On success it sees "committed"
 /// and deletes Previous.
 /// </summary>
 public async Task ActivateAsync(Func<Task<bool>> healthCheck, Func<Task>? beforeRollback = null){if(File.Exists(JournalPath)||Directory.Exists(Previous)||!Directory.Exists(Candidate))throw new IOException("Invalid transaction state.");ReleaseSecurity.RejectLinks(InstallRoot);ReleaseSecurity.RejectLinks(Candidate);var journal=new Journal(Directory.Exists(InstallRoot),"prepared");ReleaseSecurity.AtomicWrite(JournalPath,JsonSerializer.SerializeToUtf8Bytes(journal,ReleaseSecurity.Json));try{if(journal.HadPrevious)Directory.Move(InstallRoot,Previous);Directory.Move(Candidate,InstallRoot);if(!await healthCheck())throw new IOException("New version failed its local health check.");ReleaseSecurity.AtomicWrite(JournalPath,JsonSerializer.SerializeToUtf8Bytes(journal with{Phase="committed"},ReleaseSecurity.Json));}catch{if(beforeRollback!=null)await beforeRollback();Recover();throw;}Recover();}
 /// <summary>
 /// Enumeration is lazy and recursive, and links are rejected entry by entry.
 /// </summary>
 public static IEnumerable<string> SafeFiles(string directory){ReleaseSecurity.RejectLinks(directory);foreach(var f in Directory.EnumerateFileSystemEntries(directory)){ReleaseSecurity.RejectLinks(f);if(Directory.Exists(f)){foreach(var child in SafeFiles(f))yield return child;}else yield return f;}}
 /// <summary>
 /// The whole tree is enumerated first so that any link aborts the call before anything is deleted.
 /// </summary>
 public static void DeleteTree(string directory){ReleaseSecurity.RejectLinks(directory);if(!Directory.Exists(directory))return;_=SafeFiles(directory).ToArray();Directory.Delete(directory,true);}
}
