/*
 * Runs a direct-first connection attempt that falls back to a relay, and decides which direct-path
 * errors allow that fallback. It also declares the records for discovery replies and handshakes on
 * the direct path. IsConnectivityFailure classifies an error, and ConnectAsync applies that result
 * and logs why it fell back. ManagedDirectUnavailableException derives from TimeoutException, so
 * it counts as a connectivity failure.
 */
using System.IO;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Buffers.Binary;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed record DirectDiscoveryResponse(
    string HostLocator,
    string Proof,
    string? ComputerName = null,
    string? Version = null);

public sealed record DirectHandshake(
    string Mode,
    string? SessionId = null,
    string? Token = null,
    DirectChannelKind Channel = DirectChannelKind.Control);

internal static class DirectFirstConnectionPolicy
{
    internal static bool IsConnectivityFailure(Exception error)
    {
        // The whole InnerException chain is checked first, so an authentication, crypto, access or
        // data error, or an HTTP error with a status code, rules out connectivity at any depth,
        // even when wrapped in a WebSocketException.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException or
                CryptographicException or
                UnauthorizedAccessException or
                InvalidDataException)
            {
                return false;
            }
            if (current is HttpRequestException { StatusCode: not null })
            {
                return false;
            }
        }
        // Only the outermost type decides here, except that an IOException wrapping a
        // SocketException also counts as a connectivity failure.
        return error is SocketException or
            IOException { InnerException: SocketException } or
            TimeoutException or
            OperationCanceledException or
            HttpRequestException or
            WebSocketException;
    }

    internal static async Task<T> ConnectAsync<T>(
        Func<CancellationToken, Task<T>> direct,
        Func<CancellationToken, Task<T>> relay,
        CancellationToken token) where T : class
    {
        token.ThrowIfCancellationRequested();
        var reason = "no_direct_path";
        T? established = null;
        // The filter lets an error escape when the caller's token is cancelled or the error is not
        // connectivity, so the relay is never tried for those.
        try
        {
            established = await direct(token).ConfigureAwait(false);
        }
        catch (Exception error)
            when (!token.IsCancellationRequested && IsConnectivityFailure(error))
        {
            // ManagedDirectUnavailableException is tested first because it is also a
            // TimeoutException and would otherwise be labelled timeout.
            reason = error is ManagedDirectUnavailableException ? "authenticated_unavailable"
                : error is TimeoutException or OperationCanceledException ? "timeout"
                : "connectivity";
        }
        token.ThrowIfCancellationRequested();
        // A direct attempt that returns null without throwing keeps the reason no_direct_path and
        // falls through to the relay.
        if (established is not null)
        {
            return established;
        }
        CoreDiagnostics.Event("managed_transport", "direct_first_fallback", ("reason", reason));
        return await relay(token).ConfigureAwait(false);
    }
}

public sealed class ManagedDirectUnavailableException : TimeoutException
{
    internal ManagedDirectUnavailableException()
        : base("Managed direct path is unavailable for this session.")
    {
    }
}
