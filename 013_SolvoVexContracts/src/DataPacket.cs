/*
 * Converts data-channel messages to and from a fixed 36-byte big-endian header followed by a
 * payload whose size limit depends on the message kind. Encode and TryDecode both run the same
 * IsValid check, so a packet that encodes also decodes, and one that breaks a kind's size rule
 * fails either way. Consumers then read the payload as JSON through Deserialize and check
 * RequiredCapability to see which permission a message kind needs.
 */
using System.Buffers.Binary;
using System.Text.Json;
namespace SolvoVex.Contracts;
public sealed record DataPacket(long Sequence, DataMessageKind Kind, Guid TransferId, byte[] Payload)
{
    /// <summary>
    /// MaxPacketLength is 36 + 8 MiB = 8,388,644 bytes, because directory-list responses are the
    /// largest payload any kind allows.
    /// </summary>
    private const uint Magic=0x4A524433;private const byte Version=1;public const int HeaderLength=36;public const int MaxChunkBytes=64*1024;public const int MaxClipboardBytes=1024*1024;public const int MaxMetadataBytes=32*1024;public const int MaxDirectoryListBytes=8*1024*1024;public const int MaxPacketLength=HeaderLength+MaxDirectoryListBytes;public const long MaxFileBytes=100L*1024*1024*1024;
    /// <summary>
    /// Header layout: bytes 0–3 magic, 4 version, 5 kind, 6–7 left zero, 8–23 transfer id, 24–31
    /// sequence, 32–35 payload length. The transfer id is written big-endian, which matches how
    /// TryDecode reads it.
    /// </summary>
    public byte[] Encode(){if(!IsValid())throw new InvalidDataException("Invalid data packet.");var result=new byte[HeaderLength+Payload.Length];var span=result.AsSpan();BinaryPrimitives.WriteUInt32BigEndian(span,Magic);span[4]=Version;span[5]=(byte)Kind;TransferId.TryWriteBytes(span.Slice(8,16),bigEndian:true,out _);BinaryPrimitives.WriteInt64BigEndian(span.Slice(24),Sequence);BinaryPrimitives.WriteInt32BigEndian(span.Slice(32),Payload.Length);Payload.CopyTo(span[HeaderLength..]);return result;}
    /// <summary>
    /// The declared length must equal the bytes actually present, so a truncated or padded buffer
    /// is rejected before anything is allocated. Bytes 6–7 are not checked. The final expression
    /// assigns the candidate and returns true only when IsValid passes; otherwise dataPacket stays
    /// null.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> packet,out DataPacket? dataPacket){dataPacket=null;if(packet.Length<HeaderLength||packet.Length>MaxPacketLength||BinaryPrimitives.ReadUInt32BigEndian(packet)!=Magic||packet[4]!=Version||BinaryPrimitives.ReadInt32BigEndian(packet.Slice(32))!=packet.Length-HeaderLength)return false;var candidate=new DataPacket(BinaryPrimitives.ReadInt64BigEndian(packet.Slice(24)),(DataMessageKind)packet[5],new Guid(packet.Slice(8,16),bigEndian:true),packet.Slice(HeaderLength).ToArray());return candidate.IsValid()?(dataPacket=candidate)!=null:false;}
    /// <summary>
    /// The request or transfer id the packet carries.
    /// </summary>
    public Guid Id=>TransferId;
    /// <summary>
    /// Reads the JSON payload; a missing value is invalid data.
    /// </summary>
    public T Deserialize<T>()=>JsonSerializer.Deserialize<T>(Payload)??throw new InvalidDataException("Data packet payload is missing.");
    /// <summary>
    /// The range test compares the enum's numeric values, so every kind declared between
    /// ClipboardFileOffer and ClipboardFileClear needs both flags. ClipboardText needs only
    /// Clipboard, and all other kinds need only File.
    /// </summary>
    public RemoteCapability RequiredCapability=>Kind==DataMessageKind.ClipboardText?RemoteCapability.Clipboard:Kind is >=DataMessageKind.ClipboardFileOffer and <=DataMessageKind.ClipboardFileClear?RemoteCapability.Clipboard|RemoteCapability.File:RemoteCapability.File;
    /// <summary>
    /// Sequence must be positive and the id non-empty. FileEnd carries exactly 32 bytes, and the
    /// cancel and clear kinds must be empty. Any defined kind not listed falls to false. For
    /// example, a 65,537-byte FileChunk fails even though FileRangeResponse accepts up to 131,072.
    /// </summary>
    private bool IsValid()=>Sequence>0&&TransferId!=Guid.Empty&&Payload is not null&&Enum.IsDefined(Kind)&&Kind switch{DataMessageKind.ClipboardText or DataMessageKind.ClipboardFileOffer=>Payload.Length is > 0 and <= MaxClipboardBytes,DataMessageKind.ClipboardFileRead or DataMessageKind.FileStart or DataMessageKind.FileSnapshotRequest or DataMessageKind.FileSnapshotResponse or DataMessageKind.FileRangeRequest or DataMessageKind.FileSystemListRequest or DataMessageKind.FileSystemOperationRequest or DataMessageKind.FileSystemOperationResult or DataMessageKind.FileDownloadRequest or DataMessageKind.HostInformationRequest or DataMessageKind.SolvoVexNetworkSearchRequest=>Payload.Length is > 0 and <= MaxMetadataBytes,DataMessageKind.ClipboardFileData or DataMessageKind.FileRangeResponse=>Payload.Length is > 0 and <= 128*1024,DataMessageKind.FileChunk=>Payload.Length is > 0 and <= MaxChunkBytes,DataMessageKind.FileEnd=>Payload.Length==32,DataMessageKind.FileCancel or DataMessageKind.FileDownloadCancel or DataMessageKind.ClipboardFileClear=>Payload.Length==0,DataMessageKind.FileSystemListResponse or DataMessageKind.HostInformationResponse or DataMessageKind.SolvoVexNetworkSearchResponse=>Payload.Length is > 0 and <=MaxDirectoryListBytes,_=>false};
}
