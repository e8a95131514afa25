/*
 * Turns a screen-capture update into a fixed big-endian binary layout and parses it back, with one
 * validation routine guarding both directions. A 48-byte header holds the sequence, capture time,
 * kind, desktop size, cursor state, region count and body length. Each region follows as a 24-byte
 * header and then its payload. Encode validates before sizing the buffer. TryDecode checks framing
 * and the reserved zero bytes, builds the record, then runs the same validation.
 */
using System.Buffers.Binary;

namespace SolvoVex.Contracts;

public sealed record ScreenPacket(
	long Sequence,
	long CapturedUnixMilliseconds,
	ScreenPacketKind Kind,
	int DesktopWidth,
	int DesktopHeight,
	IReadOnlyList<ScreenRegion> Regions,
	int CursorX = -1,
	int CursorY = -1,
	bool CursorVisible = false)
{
	private const uint Magic = 0x4A525334; // "JRS4"
	private const byte Version = 1;
	public const string ContractVersion = "jrs4";
	public const int HeaderLength = 48;
	public const int RegionHeaderLength = 24;
	public const int MaxRegions = 512;
	public const int MaxRegionPayloadBytes = 4 * 1024 * 1024;
	public const int MaxPacketBytes = 8 * 1024 * 1024;

	public byte[] Encode()
	{
		if (!IsValid())
		{
			throw new InvalidDataException("Invalid screen packet.");
		}

		var length = HeaderLength;
		foreach (var region in Regions)
		{
			// The checked addition throws OverflowException instead of wrapping. For example,
			// payloads of 100 and 8 bytes give 48 + 24 + 100 + 24 + 8 = 204.
			length = checked(length + RegionHeaderLength + region.Payload.Length);
		}
		if (length > MaxPacketBytes)
		{
			throw new InvalidDataException("Screen packet exceeds the transport limit.");
		}

		var packet = new byte[length];
		var span = packet.AsSpan();
		BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
		span[4] = Version;
		span[5] = (byte)Kind;
		BinaryPrimitives.WriteInt64BigEndian(span[8..], Sequence);
		BinaryPrimitives.WriteInt64BigEndian(span[16..], CapturedUnixMilliseconds);
		BinaryPrimitives.WriteInt32BigEndian(span[24..], DesktopWidth);
		BinaryPrimitives.WriteInt32BigEndian(span[28..], DesktopHeight);
		BinaryPrimitives.WriteInt32BigEndian(span[32..], CursorX);
		BinaryPrimitives.WriteInt32BigEndian(span[36..], CursorY);
		span[40] = CursorVisible ? (byte)1 : (byte)0;
		// IsValid caps the count at 512, so it fits in a ushort. Bytes 6, 7 and 41 are never
		// written and stay zero from allocation, which TryDecode requires.
		BinaryPrimitives.WriteUInt16BigEndian(span[42..], checked((ushort)Regions.Count));
		BinaryPrimitives.WriteInt32BigEndian(span[44..], length - HeaderLength);

		var offset = HeaderLength;
		foreach (var region in Regions)
		{
			BinaryPrimitives.WriteInt32BigEndian(span[offset..], region.X);
			BinaryPrimitives.WriteInt32BigEndian(span[(offset + 4)..], region.Y);
			BinaryPrimitives.WriteInt32BigEndian(span[(offset + 8)..], region.Width);
			BinaryPrimitives.WriteInt32BigEndian(span[(offset + 12)..], region.Height);
			// Bytes 17 to 19 of each region header also stay zero, and decoding rejects any
			// nonzero value there.
			span[offset + 16] = (byte)region.Codec;
			BinaryPrimitives.WriteInt32BigEndian(span[(offset + 20)..], region.Payload.Length);
			region.Payload.CopyTo(span[(offset + RegionHeaderLength)..]);
			offset += RegionHeaderLength + region.Payload.Length;
		}
		return packet;
	}

	public static bool TryDecode(ReadOnlySpan<byte> packet, out ScreenPacket? screenPacket)
	{
		screenPacket = null;
		if (packet.Length < HeaderLength || packet.Length > MaxPacketBytes)
		{
			return false;
		}
		if (BinaryPrimitives.ReadUInt32BigEndian(packet) != Magic || packet[4] != Version ||
			packet[6] != 0 || packet[7] != 0 || packet[41] != 0)
		{
			return false;
		}

		var kind = (ScreenPacketKind)packet[5];
		var regionCount = BinaryPrimitives.ReadUInt16BigEndian(packet[42..]);
		// The body-length field must equal exactly the bytes after the header. The cursor flag
		// byte may only be 0 or 1.
		if (!Enum.IsDefined(kind) || regionCount is < 0 or > MaxRegions ||
			BinaryPrimitives.ReadInt32BigEndian(packet[44..]) != packet.Length - HeaderLength ||
			packet[40] > 1)
		{
			return false;
		}

		var regions = new List<ScreenRegion>(regionCount);
		var offset = HeaderLength;
		for (var index = 0; index < regionCount; index++)
		{
			// The remaining length is checked before each region header is read, so the fixed
			// offsets below stay inside the span.
			if (packet.Length - offset < RegionHeaderLength)
			{
				return false;
			}
			if (packet[offset + 17] != 0 || packet[offset + 18] != 0 || packet[offset + 19] != 0)
			{
				return false;
			}
			var payloadLength = BinaryPrimitives.ReadInt32BigEndian(packet[(offset + 20)..]);
			// Comparing against the remaining bytes, rather than adding offset and payloadLength,
			// keeps the sum from overflowing.
			if (payloadLength <= 0 || payloadLength > MaxRegionPayloadBytes ||
				packet.Length - offset - RegionHeaderLength < payloadLength)
			{
				return false;
			}
			regions.Add(new ScreenRegion(
				BinaryPrimitives.ReadInt32BigEndian(packet[offset..]),
				BinaryPrimitives.ReadInt32BigEndian(packet[(offset + 4)..]),
				BinaryPrimitives.ReadInt32BigEndian(packet[(offset + 8)..]),
				BinaryPrimitives.ReadInt32BigEndian(packet[(offset + 12)..]),
				(ScreenRegionCodec)packet[offset + 16],
				packet.Slice(offset + RegionHeaderLength, payloadLength).ToArray()));
			offset += RegionHeaderLength + payloadLength;
		}
		// Rejects trailing bytes left over when the region count is smaller than the data present.
		if (offset != packet.Length)
		{
			return false;
		}

		var decoded = new ScreenPacket(
			BinaryPrimitives.ReadInt64BigEndian(packet[8..]),
			BinaryPrimitives.ReadInt64BigEndian(packet[16..]),
			kind,
			BinaryPrimitives.ReadInt32BigEndian(packet[24..]),
			BinaryPrimitives.ReadInt32BigEndian(packet[28..]),
			regions,
			BinaryPrimitives.ReadInt32BigEndian(packet[32..]),
			BinaryPrimitives.ReadInt32BigEndian(packet[36..]),
			packet[40] == 1);
		// The parse checks framing only. Geometry, codec values and kind-specific rules are
		// enforced here.
		if (!decoded.IsValid())
		{
			return false;
		}
		screenPacket = decoded;
		return true;
	}

	private bool IsValid()
	{
		// The area cap is tighter than the per-side limits: 8192 × 8192 equals 64 Mi pixels and
		// passes, but 16384 × 16384 fails.
		if (Sequence <= 0 || DesktopWidth is <= 0 or > 16_384 || DesktopHeight is <= 0 or > 16_384 ||
			(long)DesktopWidth * DesktopHeight > 64L * 1024 * 1024 ||
			!Enum.IsDefined(Kind) || Regions == null || Regions.Count > MaxRegions)
		{
			return false;
		}

		if (Kind == ScreenPacketKind.Cursor)
		{
			// Cursor packets carry no regions. Their coordinates must lie inside the desktop only
			// when the cursor is visible.
			return Regions.Count == 0 &&
				(!CursorVisible || (CursorX is >= 0 && CursorY is >= 0 &&
					CursorX < DesktopWidth && CursorY < DesktopHeight));
		}

		// Non-cursor packets need at least one region and must keep the cursor fields at their
		// defaults.
		if (Regions.Count == 0 || CursorX != -1 || CursorY != -1 || CursorVisible)
		{
			return false;
		}
		foreach (var region in Regions)
		{
			// Writing Width > DesktopWidth - X avoids overflowing X + Width.
			if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 ||
				region.Width > DesktopWidth - region.X || region.Height > DesktopHeight - region.Y ||
				!Enum.IsDefined(region.Codec) || region.Payload == null ||
				region.Payload.Length is <= 0 or > MaxRegionPayloadBytes)
			{
				return false;
			}
			if (region.Codec != ScreenRegionCodec.CopyRectangle)
			{
				continue;
			}
			// CopyRectangle is allowed only in delta frames. Its 8-byte payload holds a source X
			// and Y, and the copied source rectangle must also fit within the desktop.
			if (Kind != ScreenPacketKind.DeltaFrame || region.Payload.Length != 8)
			{
				return false;
			}
			var sourceX = BinaryPrimitives.ReadInt32BigEndian(region.Payload);
			var sourceY = BinaryPrimitives.ReadInt32BigEndian(region.Payload.AsSpan(4));
			if (sourceX < 0 || sourceY < 0 || region.Width > DesktopWidth - sourceX ||
				region.Height > DesktopHeight - sourceY)
			{
				return false;
			}
		}
		// A key frame must be a single region covering the whole desktop, for example (0, 0, 1920,
		// 1080) on a 1920 × 1080 desktop.
		return Kind != ScreenPacketKind.KeyFrame || (Regions.Count == 1 && Regions[0].X == 0 &&
			Regions[0].Y == 0 && Regions[0].Width == DesktopWidth &&
			Regions[0].Height == DesktopHeight);
	}
}
