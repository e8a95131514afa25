/*
 * Round-trips each wire packet type in the contracts library through Encode and TryDecode, or
 * Decode, and compares the fields. It then feeds decoders valid encodings with one byte changed,
 * added or cut, and expects each to be refused. It also checks STUN response parsing against a
 * hand-built packet, the transport fragmenter, and host locator formatting and normalization.
 * Payload arrays are compared as hex strings because record equality would compare array
 * references.
 */
using System.Buffers.Binary;
using System.Net;
using SolvoVex.Contracts;

namespace SolvoVex.Tests;

public class ContractsWireTests
{
    [Fact]
    public void ScreenPacket_KeyAndDeltaFramesRoundTrip()
    {
        // The CopyRectangle payload is eight bytes: the big-endian 32-bit values 10 and 20.
        var copy = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(copy, 10);
        BinaryPrimitives.WriteInt32BigEndian(copy.AsSpan(4), 20);
        ScreenPacket[] packets =
        [
            new(1, 1000, ScreenPacketKind.KeyFrame, 64, 32, [new ScreenRegion(0, 0, 64, 32, ScreenRegionCodec.Png, [1, 2, 3])]),
            new(2, 1001, ScreenPacketKind.DeltaFrame, 64, 32,
                [new ScreenRegion(0, 0, 16, 8, ScreenRegionCodec.CopyRectangle, copy), new ScreenRegion(30, 10, 4, 4, ScreenRegionCodec.Jpeg, [9])]),
        ];
        foreach (var packet in packets)
        {
            // TryDecode must accept the encoding. Header fields are then compared as one tuple and
            // regions one by one.
            Assert.True(ScreenPacket.TryDecode(packet.Encode(), out var decoded));
            Assert.Equal((packet.Sequence, packet.Kind, packet.DesktopWidth, packet.DesktopHeight, packet.CursorVisible),
                (decoded!.Sequence, decoded.Kind, decoded.DesktopWidth, decoded.DesktopHeight, decoded.CursorVisible));
            Assert.Equal(packet.Regions.Select(r => (r.X, r.Y, r.Width, r.Height, r.Codec, Convert.ToHexString(r.Payload))),
                decoded.Regions.Select(r => (r.X, r.Y, r.Width, r.Height, r.Codec, Convert.ToHexString(r.Payload))));
        }
        // A key frame must cover the whole desktop.
        Assert.Throws<InvalidDataException>(() => new ScreenPacket(3, 0, ScreenPacketKind.KeyFrame, 64, 32,
            [new ScreenRegion(0, 0, 32, 32, ScreenRegionCodec.Png, [1])]).Encode());
    }

    [Fact]
    public void FramePacket_RoundTrips()
    {
        Assert.True(FramePacket.TryDecode(new FramePacket(640, 480, 123, [0xFF, 0xD8, 0xFF]).Encode(), out var frame));
        Assert.Equal((640, 480, 123L, "FFD8FF"), (frame!.Width, frame.Height, frame.CapturedUnixMilliseconds, Convert.ToHexString(frame.JpegBytes)));
    }

    [Theory]
    [InlineData(ControlEventKind.MouseButton, ControlEventFlags.Down, 100, 200, (int)ControlMouseButton.Right)]
    [InlineData(ControlEventKind.Key, ControlEventFlags.Down | ControlEventFlags.Extended, 0x25, 0, 0)]
    [InlineData(ControlEventKind.Text, ControlEventFlags.None, 0x1F600, 0, 0)]
    public void ControlEvent_RoundTrips(ControlEventKind kind, ControlEventFlags flags, int value1, int value2, int value3)
    {
        var input = new ControlEvent(7, kind, flags, value1, value2, value3);
        var bytes = input.Encode();
        // Every encoding has the fixed length PacketLength, whatever the event kind.
        Assert.Equal(ControlEvent.PacketLength, bytes.Length);
        Assert.True(ControlEvent.TryDecode(bytes, out var decoded));
        Assert.Equal(input, decoded);
    }

    [Fact]
    public void DataPacket_RoundTrips()
    {
        var input = new DataPacket(3, DataMessageKind.ClipboardText, Guid.NewGuid(), "hello"u8.ToArray());
        Assert.True(DataPacket.TryDecode(input.Encode(), out var decoded));
        Assert.Equal((input.Sequence, input.Kind, input.TransferId, "hello"),
            (decoded!.Sequence, decoded.Kind, decoded.TransferId, System.Text.Encoding.UTF8.GetString(decoded.Payload)));
        // A ClipboardText packet reports the Clipboard capability as the one needed to accept it.
        Assert.Equal(RemoteCapability.Clipboard, decoded.RequiredCapability);
    }

    [Fact]
    public void DisplayControlPacket_InventoryRoundTrips()
    {
        var input = new DisplayControlPacket(DisplayControlKind.Inventory, 1, 0,
            Displays: [new RemoteDisplay(0, 1920, 1080, true), new RemoteDisplay(1, 1280, 1024, false)]);
        Assert.True(DisplayControlPacket.TryDecode(input.Encode(), out var decoded));
        Assert.Equal((input.Kind, input.Selection), (decoded!.Kind, decoded.Selection));
        Assert.Equal(input.Displays!, decoded.Displays!);
    }

    [Fact]
    public void ScreenSettingsPacket_RoundTripsAndKeepsRequestAndResponseApart()
    {
        var request = new ScreenSettingsPacket(1, 5, ScreenQualityMode.Balanced, 1080).Encode();
        // Decode's second argument selects which form to expect. A request read as the other form
        // throws.
        Assert.Equal(new ScreenSettingsPacket(1, 5, ScreenQualityMode.Balanced, 1080), ScreenSettingsPacket.Decode(request, false));
        Assert.Throws<InvalidDataException>(() => ScreenSettingsPacket.Decode(request, true));
        // 1080 encodes but 1000 is refused at Encode time, so only some values are allowed.
        Assert.Throws<InvalidDataException>(() => new ScreenSettingsPacket(1, 5, ScreenQualityMode.Balanced, 1000).Encode());
    }

    [Fact]
    public void SecureAttentionPacket_RoundTrips()
    {
        var input = new SecureAttentionPacket(SecureAttentionStatus.Ready, 4, 99);
        Assert.True(SecureAttentionPacket.TryDecode(input.Encode(), out var decoded));
        Assert.Equal(input, decoded);
    }

    [Theory]
    [InlineData(ViewVideoControlKind.CapabilityRequest, 0UL, "adaptive-screen-v1", ViewVideoRecoveryReason.None)]
    [InlineData(ViewVideoControlKind.RecoveryRequest, 17UL, "", ViewVideoRecoveryReason.SequenceGap)]
    [InlineData(ViewVideoControlKind.FramePresented, 3UL, "", ViewVideoRecoveryReason.None)]
    public void ViewVideoControlPacket_RoundTrips(ViewVideoControlKind kind, ulong sequence, string profile, ViewVideoRecoveryReason reason)
    {
        // The codec string depends on the kind: "jrs4" for FramePresented and "jrs5" for the other
        // kinds.
        var codec = kind == ViewVideoControlKind.FramePresented ? "jrs4" : "jrs5";
        var input = new ViewVideoControlPacket(kind, 2, sequence, codec, profile, reason);
        Assert.True(ViewVideoControlPacket.TryDecode(input.Encode(), out var decoded));
        Assert.Equal(input, decoded);
    }

    [Fact]
    public void ManagedTransportFragments_ReassembleAfterEncodeAndDecode()
    {
        var payload = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
        // 2500 bytes split into three fragments, so the largest fragment payload lies between 834
        // and 1249 bytes.
        var fragments = ManagedTransportFragmentProtocol.Fragment(ManagedRelayChannel.View, 9, payload);
        Assert.Equal(3, fragments.Count);
        var decoded = fragments.Select(fragment =>
        {
            Assert.True(ManagedTransportFragmentProtocol.TryDecode(ManagedTransportFragmentProtocol.Encode(fragment), out var result));
            return result!;
        }).ToArray();
        Assert.All(decoded, fragment => Assert.Equal((ManagedTransportFragmentKind.Data, ManagedRelayChannel.View, 9UL, (ushort)3),
            (fragment.Kind, fragment.Channel, fragment.MessageId, fragment.FragmentCount)));
        // Fragments are sorted by FragmentIndex before being joined, so the check does not rely on
        // list order.
        Assert.Equal(payload, decoded.OrderBy(f => f.FragmentIndex).SelectMany(f => f.Payload));
    }

    [Fact]
    public void StunBinding_ReadsXorMappedAddressOfMatchingResponse()
    {
        var request = StunBindingProtocol.CreateRequest(out var transactionId);
        // A bare STUN header, 20 bytes long, with no attributes.
        Assert.Equal(20, request.Length);
        // The response is 20 header bytes plus a 12-byte XOR-MAPPED-ADDRESS attribute, so the
        // header's length field is 12.
        var response = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
        // The STUN magic cookie goes at offset 4, followed by the request's transaction id at
        // offset 8.
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(4), 0x2112A442);
        transactionId.CopyTo(response, 8);
        // Attribute type 0x0020 with value length 8. Byte 25 sets the address family to 1, which
        // is IPv4.
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
        response[25] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), 50000 ^ 0x2112);
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(28), 0x7F000001 ^ 0x2112A442);

        Assert.True(StunBindingProtocol.TryParseResponse(response, transactionId, out var mapped));
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 50000), mapped);
        var otherTransaction = (byte[])transactionId.Clone();
        otherTransaction[0] ^= 1;
        // Changing one bit of the transaction id makes the same response unmatched.
        Assert.False(StunBindingProtocol.TryParseResponse(response, otherTransaction, out _));
    }

    /// <summary>
    /// Each case takes a valid encoding, breaks one rule, and expects the decoder to refuse it.
    /// </summary>
    [Theory]
    [InlineData("screen-magic")]
    [InlineData("screen-trailing")]
    [InlineData("frame-header-only")]
    [InlineData("control-length")]
    [InlineData("control-key-code")]
    [InlineData("data-length-field")]
    [InlineData("display-primary-flag")]
    [InlineData("secure-attention-ready-without-frame")]
    [InlineData("video-control-reserved")]
    [InlineData("fragment-reserved")]
    [InlineData("stun-not-success")]
    public void Decoders_RejectMalformedInput(string name)
    {
        // New encodings are built for each case, so Set can change them in place.
        var screen = new ScreenPacket(1, 0, ScreenPacketKind.KeyFrame, 4, 4, [new ScreenRegion(0, 0, 4, 4, ScreenRegionCodec.Png, [1])]).Encode();
        var control = new ControlEvent(1, ControlEventKind.Key, ControlEventFlags.Down, 0x41, 0, 0).Encode();
        bool accepted = name switch
        {
            "screen-magic" => ScreenPacket.TryDecode(Set(screen, 0, (byte)'X'), out _),
            "screen-trailing" => ScreenPacket.TryDecode([.. screen, 0], out _),
            "frame-header-only" => FramePacket.TryDecode(new FramePacket(1, 1, 0, [1]).Encode()[..FramePacket.HeaderLength], out _),
            "control-length" => ControlEvent.TryDecode([.. control, 0], out _),
            "control-key-code" => ControlEvent.TryDecode(Set(control, 19, 255), out _),
            "data-length-field" => DataPacket.TryDecode(Set(new DataPacket(1, DataMessageKind.ClipboardText, Guid.NewGuid(), [1, 2]).Encode(), 35, 3), out _),
            "display-primary-flag" => DisplayControlPacket.TryDecode(
                Set(new DisplayControlPacket(DisplayControlKind.Inventory, 0, 0, Displays: [new RemoteDisplay(0, 10, 10, true)]).Encode(), 47, 2), out _),
            "secure-attention-ready-without-frame" => SecureAttentionPacket.TryDecode(
                Set(new SecureAttentionPacket(SecureAttentionStatus.Ready, 1, 1).Encode(), 19, 0), out _),
            "video-control-reserved" => ViewVideoControlPacket.TryDecode(
                Set(new ViewVideoControlPacket(ViewVideoControlKind.TransportFeedback, 1, 0, "jrs5").Encode(), 44, 1), out _),
            "fragment-reserved" => ManagedTransportFragmentProtocol.TryDecode(
                Set(ManagedTransportFragmentProtocol.Encode(new ManagedTransportFragment(ManagedTransportFragmentKind.KeepAlive, ManagedRelayChannel.Control, 0, 0, 0, [])), 7, 1), out _),
            "stun-not-success" => StunBindingProtocol.TryParseResponse(StunBindingProtocol.CreateRequest(out var id), id, out _),
            _ => throw new ArgumentOutOfRangeException(nameof(name)),
        };
        Assert.False(accepted);
    }

    [Fact]
    public void HostLocator_CreatesFormatsAndNormalizes()
    {
        var created = HostLocator.Create();
        // Three groups of four characters from a 32-symbol alphabet that leaves out I, L, O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$", created);
        Assert.True(HostLocator.TryNormalize(created, out var raw));
        Assert.Equal(created, HostLocator.Format(raw));
        // FormatPartial uppercases the input, drops spaces and groups by four, even when the
        // locator is incomplete.
        Assert.Equal("ABCD-EFGH-J", HostLocator.FormatPartial("abcd efgh j"));
    }

    [Theory]
    [InlineData(" abcd-efgh-jkmn ", "ABCDEFGHJKMN")]
    [InlineData("olio-2345-6789", "011023456789")]
    [InlineData("ABCD-EFGH-JKMU", null)]
    [InlineData("ABCD-EFGH-JKM", null)]
    public void HostLocator_NormalizesLookAlikesAndRejectsOthers(string input, string? expected)
    {
        Assert.Equal(expected is not null, HostLocator.TryNormalize(input, out var normalized));
        // On failure, the out value is expected to be string.Empty rather than null.
        Assert.Equal(expected ?? string.Empty, normalized);
    }

    /// <summary>
    /// Changes the array in place and returns the same array, so it can be used inside an
    /// expression.
    /// </summary>
    private static byte[] Set(byte[] bytes, int index, byte value)
    {
        bytes[index] = value;
        return bytes;
    }
}
