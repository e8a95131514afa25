/*
 * Declares the video-mode states of a hybrid session, numbered from 1, and the reasons an RDP
 * tunnel ends, with None as zero.
 */
using System.Buffers;

namespace SolvoVex.Client.Core;

public enum HybridVideoMode { Jrs4Active = 1, NativePending, NativeActive, Stopped }
public enum RdpTunnelTerminationReason { None = 0, LocalCancellation, RemoteTransportClosed, StreamCompleted, RemoteStreamClosed, HeartbeatTimeout, Timeout, TransportError, ProtocolError, AuthorizationDenied, UnknownError }
