using System.IO;
using System.Linq;

namespace JetUpdater;

public sealed class UpdateRepository(string root)
{
    string directory = root;

    /// <summary>
    /// A missing trust.json yields an empty array; a file over 1 MiB or a list of more than 32
    /// entries throws InvalidDataException.
    /// </summary>
    public UpdateTrust[] Trusts()
    {
        string p=ReleaseSecurity.SafePath(directory, "trust.json");
        if(!File.Exists(p)) return [];
        if(new FileInfo(p).Length>1048576L) throw new InvalidDataException();
        var t=System.Text.Json.JsonSerializer.Deserialize<UpdateTrust[]>(File.ReadAllBytes(p), ReleaseSecurity.Json) ?? [];
        if (t.Length>32) throw new InvalidDataException();
        foreach(var v in t)ReleaseSecurity.ValidateTrust(v); return t;
    }
    /// <summary>
    /// Each rejected argument, and each missing, oversized or mismatched file, yields null rather
    /// than an exception.
    /// </summary>
    public (Release Release, byte[] Envelope, string Files)? Read(string product, string channel, string platform, long? sequence=null)
    {
        if(!ReleaseSecurity.Identifier(product)||!ReleaseSecurity.Identifier(channel)||!ReleaseSecurity.Identifier(platform)||sequence<1)return null;
        // SingleOrDefault throws if two trust entries share this product, channel and platform.
        var trust=Trusts().SingleOrDefault(t=>t.Product==product&&t.Channel==channel&&t.Platform==platform);if(trust is null)return null;
        // Sequence 7 reads product/channel/platform/7/release.json, while no sequence reads
        // current.json.
        string branch=product+"/"+channel+"/"+platform, path=ReleaseSecurity.SafePath(directory, branch+(sequence is null ? "/current.json" : "/"+sequence+"/release.json"));
        if(!File.Exists(path)||new FileInfo(path).Length>ReleaseSecurity.MaximumManifest)return null;
        // An expired release is still read, so a stale branch is served and mirrored like the rest;
        // clients refuse it themselves.
        byte[] raw=File.ReadAllBytes(path);var release=ReleaseSecurity.Verify(raw, trust, DateTimeOffset.UtcNow, 0L, true);
        // A requested sequence must equal the manifest's own, and the files folder follows that
        // verified sequence, so current.json resolves to its numbered folder.
        if(sequence is not null&&release.Sequence!=sequence)return null;var files=ReleaseSecurity.SafePath(directory, branch+"/"+release.Sequence+"/files");
        // Files are checked only for existence and exact size, not content.
        foreach(var f in release.Files){string pf=ReleaseSecurity.SafePath(files,f.Path);if(!File.Exists(pf)||new FileInfo(pf).Length!=f.Size)return null;}
        return (release,raw,files);
    }
}
