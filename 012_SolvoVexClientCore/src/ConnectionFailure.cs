/*
 * Classifies why a connection failed into fourteen distinct values, numbered 0 to 13. The alias
 * names below compare equal to those values.
 */
using System.Buffers;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public enum ConnectionFailure
{
    /// <summary>
    /// HostUnavailable is zero, so a default ConnectionFailure reads as HostUnavailable.
    /// </summary>
    HostUnavailable, ApprovalTimeout, AccessDenied, Network, ServerUnavailable, ServerResponse, SessionEnded, Transport, Security, RateLimit, BrokerUpdate,
    Unknown, Temporary, Maintenance,
    // Names the desktop client uses for the same reasons.
    TimedOut = ApprovalTimeout, Timeout = ApprovalTimeout, ApprovalDenied = AccessDenied, HostRejected = AccessDenied,
    /// <summary>
    /// NetworkInterrupted maps to Transport, not Network, while ConnectivityLost maps to Network.
    /// </summary>
    NetworkUnavailable = Network, NetworkInterrupted = Transport, ConnectivityLost = Network,
    BrokerUnavailable = ServerUnavailable, ProtocolMismatch = ServerUnavailable, ProtocolViolation = ServerResponse,
    SessionInvalidated = SessionEnded, SessionClosed = SessionEnded, TransportFailure = Transport, TransportUnavailable = Network,
    TrustFailure = Security, SecurityPolicyBlocked = Security, RateLimited = RateLimit, CompletionUnsupported = BrokerUpdate,
    TemporarilyUnavailable = Temporary
}
