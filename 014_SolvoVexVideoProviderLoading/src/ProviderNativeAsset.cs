/*
 * Holds one native asset's file name, SHA-256, architecture and publisher certificate hash as an
 * internal record.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Video;

namespace SolvoVex.Video.ProviderLoading;

internal sealed record ProviderNativeAsset(
    string FileName,
    string Sha256,
    string Architecture,
    string PublisherCertificateSha256);
