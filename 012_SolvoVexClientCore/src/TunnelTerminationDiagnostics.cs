/*
 * Records why one tunnel ended and writes tagged diagnostic events about it. Tunnel code calls Set
 * as failures occur, and only the first non-zero reason is kept for Reason to read back. Classify
 * maps an exception to a reason. The Write methods emit events tagged with role and a hashed
 * session correlation, and they swallow any logging error.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace SolvoVex.Client.Core;

/// <summary>
/// Owns one tunnel's termination authority. Exactly one terminal classification
/// is retained (the first).
/// </summary>
internal sealed class TunnelTerminationDiagnostics
{
    /// <summary>
    /// Stays zero until the first Set, and holds the enum as an int so Interlocked and Volatile can
    /// operate on it.
    /// </summary>
    private int _reason;
    private readonly string _correlation;
    private readonly bool _host;

    internal TunnelTerminationDiagnostics(bool host, string? sessionId = null)
    {
        _host = host;
        // Logs a short hash instead of the session id: the first 12 lowercase hex characters of
        // its SHA-256, or "none" for a null or empty id, so all events from one session share a
        // tag.
        _correlation = string.IsNullOrEmpty(sessionId)
            ? "none"
            : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sessionId))).Substring(0, 12).ToLowerInvariant();
    }

    internal RdpTunnelTerminationReason Reason => (RdpTunnelTerminationReason)System.Threading.Volatile.Read(in _reason);

    internal void Set(RdpTunnelTerminationReason reason)
    {
        // Writes only while the field is still zero, so later calls, including concurrent ones,
        // leave the first reason in place.
        System.Threading.Interlocked.CompareExchange(ref _reason, (int)reason, 0);
    }

    internal void Write(string name, RdpTunnelTerminationReason reason)
    {
        // Any logging failure is swallowed so that diagnostics never throw into tunnel code.
        try
        {
            CoreDiagnostics.Event("rdp_tunnel", name,
                ("role", _host ? "host" : "operator"),
                ("correlation", _correlation),
                ("reason", reason.ToString()));
        }
        catch
        {
        }
    }

    internal static void WriteSetupFailure(string name, Exception error)
    {
        try
        {
            // Passes canceled as false, so an OperationCanceledException here is reported as
            // Timeout.
            CoreDiagnostics.Warning("managed_transport", name,
                ("reason", Classify(error, canceled: false).ToString()));
        }
        catch
        {
        }
    }

    internal void WriteHeartbeatState(long pingSent, long pongReceived, long pingReceived, long pongSent, long rxFrames, long txFrames, long sendPending, long lastPongAge)
    {
        try
        {
            CoreDiagnostics.Event("rdp_tunnel", "heartbeat_state",
                ("role", _host ? "host" : "operator"),
                ("correlation", _correlation),
                ("ping_sent", pingSent),
                ("pong_received", pongReceived),
                ("ping_received", pingReceived),
                ("pong_sent", pongSent),
                ("rx_frames", rxFrames),
                ("tx_frames", txFrames),
                ("send_pending", sendPending),
                ("last_pong_age_ms", lastPongAge));
        }
        catch
        {
        }
    }

    internal static RdpTunnelTerminationReason Classify(
        Exception error,
        bool canceled)
    {
        // The canceled flag takes precedence over the exception type.
        if (canceled) return RdpTunnelTerminationReason.LocalCancellation;
        // Checks run in order, so an HttpRequestException with status 403 becomes
        // AuthorizationDenied, while one with status 500 matches none of the later tests and
        // becomes UnknownError.
        return error is
            UnauthorizedAccessException or
            System.Security.Authentication.AuthenticationException or
            System.Security.Cryptography.CryptographicException ||
            error is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
                ? RdpTunnelTerminationReason.AuthorizationDenied
            : error is InvalidDataException
                ? RdpTunnelTerminationReason.ProtocolError
            : error is TimeoutException or OperationCanceledException
                ? RdpTunnelTerminationReason.Timeout
            : error is IOException or SocketException or WebSocketException or
              ChannelClosedException or ObjectDisposedException
                ? RdpTunnelTerminationReason.TransportError
            : RdpTunnelTerminationReason.UnknownError;
    }
}
