using System.Buffers;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Values are implicit from zero, so reordering members changes their numbers.
/// </summary>
public enum ConnectionFailure { HostUnavailable, ApprovalTimeout, AccessDenied, Network, ServerUnavailable, ServerResponse, SessionEnded, Transport, Security, RateLimit, BrokerUpdate }
