using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using ZenvaNix.Realtime.Video;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Numbering jumps from DirectFirst (7) to 10, so 8 and 9 are undefined values. The desktop client's
/// names for the same modes are aliases; Lan, LanApi, BridgeLan and the last three have no
/// counterpart here and get their own values.
/// </summary>
public enum ManagedWanTransportMode
{
    Disabled, Auto, DirectOnly, DirectUdpOnly, DirectTcpOnly, RelayOnly, RelayWebSocketOnly, DirectFirst, OrderedBridgeDirect = 10, OrderedBridgeAuto = 11, OrderedBridgeRelay = 12, OrderedBridgeTcpOnly = 13, OrderedBridgeUdpOnly = 14,
    Lan = 15, LanApi = 16, BridgeLan = 17, PrelogonDirectTls = 18, SecureServiceCombined = 19, ZenvaNixRealtimeMediaPreferred = 20,
    Off = Disabled, DirectPreferred = Disabled, Multiplexed = Auto, DirectApi = DirectOnly, DirectManaged = DirectFirst,
    Relay = RelayOnly, RelayTcp = RelayWebSocketOnly, BridgeAuto = OrderedBridgeAuto, BridgeDirect = OrderedBridgeDirect,
    BridgeRelay = OrderedBridgeRelay, BridgeRelayTcp = OrderedBridgeRelay
}
public enum ManagedWebSocketProxyMode { Default, AuthenticatedSystem, Direct }
public enum HostRegistrationError { DeviceAlreadyOnline = 1, DeviceIdentityConflict = 2, ConflictingLease = DeviceAlreadyOnline }
/// <summary>
/// Unknown is zero, so DeviceAlreadyOnline and DeviceIdentityConflict keep the numbers 1 and 2 they
/// have in HostRegistrationError.
/// </summary>
public enum RdpHostRegistrationError { Unknown, DeviceAlreadyOnline, DeviceIdentityConflict, DeviceUnavailable, BindingMismatch, RecoveryQuarantined, RdpDeviceUnavailable = DeviceUnavailable, RdpBindingMismatch = BindingMismatch, RdpRecoveryQuarantined = RecoveryQuarantined }
