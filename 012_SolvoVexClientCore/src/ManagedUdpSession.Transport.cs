/*
 * Helps the session decide how long an outgoing message may wait for delivery, and collects the
 * fragments of an incoming message. Classify reads a View payload's leading type and flag byte to
 * pick an optional expiry. FragmentAssembly keeps one slot per fragment index until every slot is
 * filled, then joins the slots in index order.
 */
namespace SolvoVex.Client.Core;

using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using SolvoVex.Contracts;

public sealed partial class ManagedUdpSession
{
    private readonly record struct MessageDeliveryPolicy(TimeSpan? ExpiresAfter)
    {
        /// <summary>
        /// Only View payloads of at least six bytes can expire. Bytes 0–3 are read as a big-endian
        /// type and byte 5 as a flag or kind. For the first two types, bit 0 set means no expiry
        /// and clear means 700 ms. For the third type, a keyframe gets 700 ms and a delta 200 ms.
        /// Anything else yields null.
        /// </summary>
        public static MessageDeliveryPolicy Classify(ManagedRelayChannel channel, ReadOnlySpan<byte> payload)
        {
            if (channel != ManagedRelayChannel.View || payload.Length < 6) return new(null);
            var type = BinaryPrimitives.ReadUInt32BigEndian(payload);
            if (type == 0x4a525631)
            {
                return (payload[5] & 0x01) != 0 ? new(null) : new(TimeSpan.FromMilliseconds(700));
            }
            if (type == 0x4a354631)
            {
                return (payload[5] & 0x01) != 0 ? new(null) : new(TimeSpan.FromMilliseconds(700));
            }
            if (type != 0x4a525334) return new(null);
            return (ScreenPacketKind)payload[5] switch
            {
                ScreenPacketKind.Keyframe => new(TimeSpan.FromMilliseconds(700)),
                ScreenPacketKind.Delta => new(TimeSpan.FromMilliseconds(200)),
                _ => new(null)
            };
        }
    }

    private sealed class FragmentAssembly(ushort fragmentCount, DateTimeOffset createdUtc)
    {
        private readonly byte[][] _fragments = new byte[fragmentCount][];
        private int _received;
        private int _bytes;
        public ushort FragmentCount { get; } = fragmentCount;
        public DateTimeOffset CreatedUtc { get; } = createdUtc;
        public ulong CompletionSequence { get; set; }
        public bool Complete => _received == FragmentCount;

        public bool TryAdd(ushort index, byte[] payload, int maximumBytes)
        {
            // A slot that is already filled is refused rather than overwritten, so a repeated
            // fragment neither replaces data nor counts twice toward completion.
            if (index >= FragmentCount || _fragments[index] is not null) return false;
            // Widening to long keeps the running total from overflowing before it is compared with
            // the per-channel message cap.
            if ((long)_bytes + payload.Length > maximumBytes) return false;
            _fragments[index] = payload;
            _bytes += payload.Length;
            _received++;
            return true;
        }

        public byte[] Join()
        {
            var joined = new byte[_bytes];
            var offset = 0;
            foreach (var fragment in _fragments)
            {
                // Callers check Complete first, so every slot is non-null here and the offsets add
                // up to exactly _bytes.
                fragment!.CopyTo(joined, offset);
                offset += fragment.Length;
            }
            return joined;
        }
    }
}
