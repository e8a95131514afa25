/*
 * Holds the contract version and the sequence constants, where zero means none.
 */
namespace SolvoVex.Video.Contracts;
public static class VideoContractVersion { public const int Current = 1; }
public static class VideoSequence { public const ulong None = 0; public const ulong First = 1; }
