/*
 * Checks the bridge packet's binary framing, the failure reply bound to its request, and the
 * length-prefixed JSON prelogon protocol. Readers reject malformed headers, oversize payloads, bad
 * lengths and unknown fields. Writers refuse what the peer would reject before any byte goes out.
 */
using System.Buffers.Binary;
using System.Text;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopBridge;

public sealed class DesktopBridgeProtocolTests
{
    /// <summary>
    /// Defaults to an Input packet with epoch 1, grant 77 and sequence 2.
    /// </summary>
    static DotNetDesktopBridgePacket Packet(DotNetDesktopBridgeCommand kind = DotNetDesktopBridgeCommand.Input,
        ulong sequence = 2, ulong frame = 0, byte[]? payload = null) => new(kind, 1, 77, sequence, frame, payload ?? []);

    [Fact]
    public async Task BridgePacket_RoundTripsThroughStream()
    {
        var sent = Packet(DotNetDesktopBridgeCommand.Frame, 9, 4, [1, 2, 3]);
        using var stream = new MemoryStream();
        await sent.WriteAsync(stream, CancellationToken.None);
        // The encoding is the fixed header followed by the payload bytes, with nothing else added.
        Assert.Equal(DotNetDesktopBridgePacket.HeaderSize + 3, stream.Length);
        stream.Position = 0;
        var read = await DotNetDesktopBridgePacket.ReadAsync(stream, CancellationToken.None);
        Assert.Equal((sent.Kind, sent.Epoch, sent.Grant, sent.Sequence, sent.Frame), (read.Kind, read.Epoch, read.Grant, read.Sequence, read.Frame));
        Assert.Equal(sent.Payload, read.Payload);
    }

    [Fact]
    public void BridgePacket_RefusesMalformedHeadersAndPayloadsPastTheLimit()
    {
        var header = Packet().Encode();
        byte[] Changed(int offset, byte value) { var copy = (byte[])header.Clone(); copy[offset] = value; return copy; }
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgePacket.Header(Changed(0, 0)));   // magic
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgePacket.Header(Changed(4, 2)));   // version
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgePacket.Header(Changed(5, 0)));   // kind
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgePacket.Header(Changed(6, 1)));   // reserved
        // Packet() has sequence 2, so zeroing byte 28 gives sequence 0 with the sequence stored
        // little-endian from that offset.
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgePacket.Header(Changed(28, 0)));  // sequence 0
        var tooLong = (byte[])header.Clone();
        // The payload length is a little-endian Int32 at offset 8; one byte over MaximumPayload is
        // rejected in the header, before any payload is read.
        BinaryPrimitives.WriteInt32LittleEndian(tooLong.AsSpan(8), DotNetDesktopBridgePacket.MaximumPayload + 1);
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgePacket.Header(tooLong));
        // Encode applies the same limits on the sending side, including a nonzero grant.
        Assert.Throws<InvalidDataException>(() => Packet(payload: new byte[DotNetDesktopBridgePacket.MaximumPayload + 1]).Encode());
        Assert.Throws<InvalidDataException>(() => (Packet() with { Grant = 0 }).Encode());
    }

    [Fact]
    public void BridgeFailure_TravelsBoundToItsRequest()
    {
        var request = Packet(DotNetDesktopBridgeCommand.Capture, 5);
        // The failure's own stage 31 and error 7 come back, not the stage 12 given to Response.
        var reply = DotNetDesktopBridgeDiagnostics.Response(request, 12, new DotNetDesktopBridgeFailure(31, 7));
        var failure = Assert.Throws<DotNetDesktopBridgeFailure>(() => DotNetDesktopBridgeDiagnostics.ThrowFailure(reply, 1, 77, 5));
        Assert.Equal((31, 7), (failure.Stage, failure.Error));
        // The same reply checked against sequence 6 is not bound to that request, so it raises
        // InvalidDataException instead of the failure.
        Assert.Throws<InvalidDataException>(() => DotNetDesktopBridgeDiagnostics.ThrowFailure(reply, 1, 77, 6));
    }

    [Fact]
    public async Task PrelogonProtocol_RoundTripsAMessage()
    {
        var verifier = new UnattendedPasswordVerifier("c2FsdA==", "dmVyaWZpZXI=", 200_000);
        var sent = new DotNetPrelogonMessage("prepare", "ABC", "spki", "https://broker.test", verifier, Generation: 3);
        using var stream = new MemoryStream();
        await DotNetPrelogonProtocol.Write(stream, sent, CancellationToken.None);
        stream.Position = 0;
        // Compares by record equality, so every field, the verifier included, must survive the
        // round trip.
        Assert.Equal(sent, await DotNetPrelogonProtocol.Read(stream, CancellationToken.None));
    }

    [Theory]
    [InlineData(0, "{}")]
    [InlineData(32_769, "{}")]
    [InlineData(-1, "{}")]
    [InlineData(null, "{\"operation\":\"ok\",\"extra\":1}")]
    public async Task PrelogonProtocol_RefusesBadLengthsAndUnknownFields(int? length, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        using var stream = new MemoryStream();
        // Writes a 4-byte length prefix in host byte order; 0, -1 and 32,769 are each refused, as
        // is the extra field.
        stream.Write(BitConverter.GetBytes(length ?? body.Length));
        stream.Write(body);
        stream.Position = 0;
        await Assert.ThrowsAnyAsync<Exception>(() => DotNetPrelogonProtocol.Read(stream, CancellationToken.None));
    }

    [Fact]
    public async Task PrelogonProtocol_DoesNotSendAMessageThePeerWouldRefuse()
    {
        using var stream = new MemoryStream();
        await Assert.ThrowsAsync<InvalidDataException>(() => DotNetPrelogonProtocol.Write(stream,
            new DotNetPrelogonMessage("commit", Ticket: new string('a', 40_000)), CancellationToken.None));
        // The oversized ticket is refused before anything reaches the stream.
        Assert.Equal(0, stream.Length);
    }
}
