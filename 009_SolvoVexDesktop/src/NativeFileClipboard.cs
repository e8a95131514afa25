using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SolvoVex.Contracts;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace SolvoVex.Desktop;

/// <summary>
/// The local clipboard's file side: its change counter, the files a user copied, and a remote offer
/// placed as virtual files (FileGroupDescriptorW with one FileContents stream per file), whose
/// bytes are pulled from the peer only when a paste reads them.
/// </summary>
internal static class NativeFileClipboard
{
    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// The paths of a copied file selection, or null when the clipboard holds none.
    /// </summary>
    internal static string[]? ReadFileDropList() =>
        Clipboard.ContainsFileDropList() ? [.. Clipboard.GetFileDropList().Cast<string>()] : null;

    /// <summary>
    /// Puts the offer on the clipboard; open(index) gives the read stream of a file entry.
    /// </summary>
    internal static void Place(ClipboardFileOffer offer, Func<int, IStream> open) =>
        Clipboard.SetDataObject(new VirtualFiles(offer, open), false);

    [ComVisible(true)]
    private sealed class VirtualFiles(ClipboardFileOffer offer, Func<int, IStream> open) : ComDataObject
    {
        private const int DvAspectContent = 1, NotFound = unchecked((int)0x80040064), FdAttributes = 0x4, FdWriteTime = 0x20, FdFileSize = 0x40, FdUnicode = unchecked((int)0x80000000);
        private const int FileDescriptorBytes = 592;
        private static readonly short Descriptor = (short)DataFormats.GetFormat("FileGroupDescriptorW").Id;
        private static readonly short Contents = (short)DataFormats.GetFormat("FileContents").Id;

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = default;
            if (format.cfFormat == Descriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
            {
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = DescriptorMemory();
            }
            else if (format.cfFormat == Contents && (format.tymed & TYMED.TYMED_ISTREAM) != 0 &&
                     format.lindex >= 0 && format.lindex < offer.Entries.Length && !offer.Entries[format.lindex].Directory)
            {
                medium.tymed = TYMED.TYMED_ISTREAM;
                medium.unionmember = Marshal.GetComInterfaceForObject(open(format.lindex), typeof(IStream));
            }
            else Marshal.ThrowExceptionForHR(NotFound);
        }

        /// <summary>
        /// FILEGROUPDESCRIPTORW: a count, then one 592-byte FILEDESCRIPTORW per entry with its
        /// attributes, last write time, size and relative name.
        /// </summary>
        private IntPtr DescriptorMemory()
        {
            var memory = Marshal.AllocHGlobal(4 + FileDescriptorBytes * offer.Entries.Length);
            var bytes = new byte[4 + FileDescriptorBytes * offer.Entries.Length];
            BitConverter.GetBytes(offer.Entries.Length).CopyTo(bytes, 0);
            for (var index = 0; index < offer.Entries.Length; index++)
            {
                var entry = offer.Entries[index];
                var at = 4 + index * FileDescriptorBytes;
                BitConverter.GetBytes(FdAttributes | FdWriteTime | FdFileSize | FdUnicode).CopyTo(bytes, at);
                BitConverter.GetBytes((int)(entry.Directory ? FileAttributes.Directory : FileAttributes.Normal)).CopyTo(bytes, at + 36);
                BitConverter.GetBytes(new DateTime(entry.LastWriteUtcTicks, DateTimeKind.Utc).ToFileTimeUtc()).CopyTo(bytes, at + 56);
                BitConverter.GetBytes((uint)(entry.Length >> 32)).CopyTo(bytes, at + 64);
                BitConverter.GetBytes((uint)entry.Length).CopyTo(bytes, at + 68);
                System.Text.Encoding.Unicode.GetBytes(entry.Name).CopyTo(bytes, at + 72);
            }
            Marshal.Copy(bytes, 0, memory, bytes.Length);
            return memory;
        }

        public int QueryGetData(ref FORMATETC format) =>
            format.cfFormat == Descriptor || format.cfFormat == Contents ? 0 : NotFound;

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) => direction == DATADIR.DATADIR_GET
            ? new Formats([
                new FORMATETC { cfFormat = Descriptor, dwAspect = (DVASPECT)DvAspectContent, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
                new FORMATETC { cfFormat = Contents, dwAspect = (DVASPECT)DvAspectContent, lindex = -1, tymed = TYMED.TYMED_ISTREAM }], 0)
            : throw new NotSupportedException();

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotSupportedException();
        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) { formatOut = formatIn; return NotFound; }
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new NotSupportedException();
        public int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink sink, out int connection) { connection = 0; return unchecked((int)0x80040003); }
        public void DUnadvise(int connection) => throw new NotSupportedException();
        public int EnumDAdvise(out IEnumSTATDATA? advise) { advise = null; return unchecked((int)0x80040003); }
    }

    private sealed class Formats(FORMATETC[] formats, int position) : IEnumFORMATETC
    {
        public int Next(int count, FORMATETC[] result, int[]? fetched)
        {
            var taken = 0;
            while (taken < count && position < formats.Length) result[taken++] = formats[position++];
            if (fetched is not null) fetched[0] = taken;
            return taken == count ? 0 : 1;
        }

        public int Skip(int count) { position = Math.Min(formats.Length, position + count); return position < formats.Length ? 0 : 1; }
        public int Reset() { position = 0; return 0; }
        public void Clone(out IEnumFORMATETC clone) => clone = new Formats(formats, position);
    }
}
