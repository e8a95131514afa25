/*
 * Platform hook that takes a local path and returns a string for it.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public interface IClientFilePlatform
{
    string ValidateLocalPath(string path);
}
