/*
 * Records for offering a clipboard selection of files and reading them in chunks. An offer lists
 * entries by backslash-separated relative name, and Validate checks the whole list before any
 * entry is used. A read names the offer id, an entry index, an offset and a count. A data reply
 * echoes the id, index and offset, and adds the bytes, a hash and a failure flag.
 */
using System.IO; using static System.Linq.Enumerable;
namespace SolvoVex.Contracts;
public sealed record ClipboardFileEntry(string Name,bool Directory,long Length,long LastWriteUtcTicks);
public sealed record ClipboardFileOffer(System.Guid Id,ClipboardFileEntry[] Entries)
{public const string CapabilityPath="solvovex://capabilities/clipboard-files-v1";public const int MaxEntries=10000;
 /// <summary>
 /// Bad judges one path segment. Its stem is the text before the first dot, so "con.txt" is refused
 /// like "CON". COM or LPT followed by one digit, superscript digits included, is refused too.
 /// </summary>
 public void Validate(){static bool Bad(string n){var stem=n.Split('.')[0];return n.Length==0||n=="."||n==".."||n.EndsWith('.')||n.EndsWith(' ')||n.Any(c=>c<32||"<>:\"/|?*".Contains(c))||new[]{"CON","PRN","AUX","NUL","CONIN$","CONOUT$"}.Contains(stem,System.StringComparer.OrdinalIgnoreCase)||stem.Length==4&&(stem.StartsWith("COM",System.StringComparison.OrdinalIgnoreCase)||stem.StartsWith("LPT",System.StringComparison.OrdinalIgnoreCase))&&"123456789¹²³".Contains(stem[3]);}
  // A folder must come before its contents: a child's prefix up to its last backslash must already
  // be recorded as a directory. Names compare case-insensitively, so a duplicate fails TryAdd.
  // Lengths are summed with overflow checking against a fixed cap.
  if(Id==System.Guid.Empty||Entries==null||Entries.Length>MaxEntries||Entries.Length==0)throw new InvalidDataException("Invalid clipboard selection.");var kind=new System.Collections.Generic.Dictionary<string,bool>(System.StringComparer.OrdinalIgnoreCase);var total=0L;foreach(var x in Entries){if(x==null||string.IsNullOrEmpty(x.Name)||x.Name.Length>240||x.Name.Contains('/'))throw new InvalidDataException("Invalid clipboard name.");if(x.Name.Split('\\').Any(Bad))throw new InvalidDataException("Invalid clipboard name.");var parent=x.Name.LastIndexOf('\\');if(parent>=0&&(!kind.TryGetValue(x.Name[..parent],out var folder)||!folder))throw new InvalidDataException("Missing clipboard parent.");if(!kind.TryAdd(x.Name,x.Directory)||x.Length<0||x.Length>DataPacket.MaxFileBytes||(x.Directory&&x.Length!=0)||x.LastWriteUtcTicks<System.DateTime.UnixEpoch.Ticks||x.LastWriteUtcTicks>System.DateTime.MaxValue.Ticks)throw new InvalidDataException("Invalid clipboard metadata.");total=checked(total+x.Length);if(total>268435456000L)throw new InvalidDataException("Clipboard selection too large.");}}
}
public sealed record ClipboardFileRead(System.Guid OfferId,int Index,long Offset,int Count);
public sealed record ClipboardFileData(System.Guid OfferId,int Index,long Offset,byte[] Bytes,byte[] Hash,bool Failed=false);
