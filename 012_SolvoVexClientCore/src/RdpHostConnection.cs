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
/// Numbering jumps from DirectFirst (7) to 10, so 8 and 9 are undefined values.
/// </summary>
public enum ManagedWanTransportMode { Disabled, Auto, DirectOnly, DirectUdpOnly, DirectTcpOnly, RelayOnly, RelayWebSocketOnly, DirectFirst, OrderedBridgeDirect = 10, OrderedBridgeAuto = 11, OrderedBridgeRelay = 12, OrderedBridgeTcpOnly = 13, OrderedBridgeUdpOnly = 14 }
public enum ManagedWebSocketProxyMode { Default, AuthenticatedSystem, Direct }
public enum HostRegistrationError { DeviceAlreadyOnline = 1, DeviceIdentityConflict = 2 }
/// <summary>
/// Unknown is zero, so DeviceAlreadyOnline and DeviceIdentityConflict keep the numbers 1 and 2 they
/// have in HostRegistrationError.
/// </summary>
public enum RdpHostRegistrationError { Unknown, DeviceAlreadyOnline, DeviceIdentityConflict, DeviceUnavailable, BindingMismatch, RecoveryQuarantined }
