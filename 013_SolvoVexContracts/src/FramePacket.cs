/*
 * Packs a captured screen frame as a 20-byte big-endian header (magic, width, height, capture time
 * in Unix milliseconds) followed by JPEG bytes of at most 4 MiB.
 */
using System.Buffers.Binary;
namespace SolvoVex.Contracts;
public sealed record FramePacket(int Width,int Height,long CapturedUnixMilliseconds,byte[] JpegBytes)
{
    private const uint Magic=0x4A525031;public const int HeaderLength=20;public const int MaxPayloadBytes=4*1024*1024;
    /// <summary>
    /// Rejects non-positive dimensions and empty or oversized JPEG data before writing anything.
    /// </summary>
    public byte[] Encode(){if(Width<=0||Height<=0||JpegBytes is null||JpegBytes.Length==0||JpegBytes.Length>MaxPayloadBytes)throw new InvalidDataException("Invalid frame packet.");var result=new byte[HeaderLength+JpegBytes.Length];var span=result.AsSpan();BinaryPrimitives.WriteUInt32BigEndian(span,Magic);BinaryPrimitives.WriteInt32BigEndian(span.Slice(4),Width);BinaryPrimitives.WriteInt32BigEndian(span.Slice(8),Height);BinaryPrimitives.WriteInt64BigEndian(span.Slice(12),CapturedUnixMilliseconds);JpegBytes.CopyTo(span[HeaderLength..]);return result;}
    /// <summary>
    /// A packet exactly HeaderLength long is refused, so the decoded JPEG is never empty. The
    /// capture time and the JPEG content are taken as they are.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> packet,out FramePacket? frame){frame=null;if(packet.Length<=HeaderLength||packet.Length>HeaderLength+MaxPayloadBytes||BinaryPrimitives.ReadUInt32BigEndian(packet)!=Magic)return false;var width=BinaryPrimitives.ReadInt32BigEndian(packet.Slice(4));var height=BinaryPrimitives.ReadInt32BigEndian(packet.Slice(8));if(width<=0||height<=0)return false;frame=new(width,height,BinaryPrimitives.ReadInt64BigEndian(packet.Slice(12)),packet[HeaderLength..].ToArray());return true;}
}
