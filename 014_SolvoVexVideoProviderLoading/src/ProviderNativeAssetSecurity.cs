using System.Buffers.Binary;
using System.Reflection.PortableExecutable;
using System.Text;

namespace SolvoVex.Video.ProviderLoading;

/// <summary>
/// A native asset must be a native (not managed) x64 DLL whose imports name either another
/// declared package file or an operating-system library, so no undeclared DLL can be planted beside
/// the package and picked up by the loader's search.
/// </summary>
internal static class ProviderNativeAssetSecurity
{
    private const int ImportDescriptorBytes = 20;
    private const int MaximumImports = 256;

    internal static void ValidatePortableExecutable(Stream stream, ISet<string> declaredFiles)
    {
        IReadOnlyList<string> imports;
        try
        {
            using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen | PEStreamOptions.PrefetchEntireImage);
            var headers = pe.PEHeaders;
            if (headers.CoffHeader.Machine != Machine.Amd64 ||
                headers.PEHeader is not { Magic: PEMagic.PE32Plus } ||
                (headers.CoffHeader.Characteristics & Characteristics.Dll) == 0 ||
                headers.CorHeader != null)
            {
                throw new ProviderLoadException("native_asset_architecture");
            }

            imports = ReadImportNames(pe, headers.PEHeader.ImportTableDirectory);
        }
        catch (BadImageFormatException)
        {
            throw new ProviderLoadException("native_asset_format");
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
        {
            throw new ProviderLoadException("native_asset_format");
        }

        foreach (var name in imports)
        {
            if (!declaredFiles.Contains(name) && !IsSystemLibrary(name))
            {
                throw new ProviderLoadException("native_asset_import");
            }
        }
    }

    private static IReadOnlyList<string> ReadImportNames(PEReader pe, DirectoryEntry directory)
    {
        var names = new List<string>();
        if (directory.RelativeVirtualAddress == 0 || directory.Size == 0)
        {
            return names;
        }

        var table = pe.GetSectionData(directory.RelativeVirtualAddress).GetContent().AsSpan();
        for (var offset = 0; ; offset += ImportDescriptorBytes)
        {
            if (table.Length - offset < ImportDescriptorBytes || names.Count > MaximumImports)
            {
                throw new BadImageFormatException();
            }

            // The table ends with an all-zero descriptor; the name RVA sits at offset 12.
            var descriptor = table.Slice(offset, ImportDescriptorBytes);
            if (descriptor.IndexOfAnyExcept((byte)0) < 0)
            {
                return names;
            }

            var name = pe.GetSectionData(checked((int)BinaryPrimitives.ReadUInt32LittleEndian(descriptor[12..]))).GetContent().AsSpan();
            var end = name.IndexOf((byte)0);
            if (end <= 0)
            {
                throw new BadImageFormatException();
            }

            names.Add(Encoding.ASCII.GetString(name[..end]));
        }
    }

    /// <summary>
    /// API-set contracts are resolved by the loader itself; any other library must be a simple
    /// name present in the system directory.
    /// </summary>
    private static bool IsSystemLibrary(string name)
    {
        if (name.Length > 128 || name.IndexOfAny(['\\', '/', ':']) >= 0 || name is "." or "..")
        {
            return false;
        }

        return name.StartsWith("api-ms-win-", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("ext-ms-win-", StringComparison.OrdinalIgnoreCase) ||
            (OperatingSystem.IsWindows() && File.Exists(Path.Combine(Environment.SystemDirectory, name)));
    }
}
