using System.Security.Cryptography;namespace JetUpdater;public sealed record ReleaseFile(string Path,long Size,string Sha256);
