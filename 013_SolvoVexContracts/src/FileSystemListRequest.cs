namespace SolvoVex.Contracts;

/// <summary>A bounded request for the immediate contents of a directory.</summary>
public sealed record FileSystemListRequest(string Path, int Offset = 0, int PageSize = 500);
