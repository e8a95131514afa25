/*
 * Maps an exception and its InnerException chain to a ConnectionFailure category, or to null when
 * nothing in the chain is recognized.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace SolvoVex.Client.Core;

public static class ConnectionFailurePolicy
{
    public static ConnectionFailure? Classify(Exception error)
    {
        // A security error anywhere in the chain wins, even when an outer viewer or broker
        // exception would otherwise match first.
        for (Exception? exception = error; exception != null; exception = exception.InnerException)
            if (exception is AuthenticationException or CryptographicException) return ConnectionFailure.Security;
        // The second pass walks from the outermost to the innermost exception and returns at the
        // first recognized type.
        for (Exception? exception = error; exception != null; exception = exception.InnerException)
        {
            if (exception is ViewerConnectionException viewer) return viewer.Reason;
            if (exception is BrokerResponseException) return ConnectionFailure.ServerResponse;
            if (exception is AuthenticationException or CryptographicException) return ConnectionFailure.Security;
            // An HTTP error with no status code counts as a network failure. A status outside the
            // listed cases, such as 400, returns null and ends the walk.
            if (exception is HttpRequestException http)
                return http.StatusCode is { } status
                    ? status switch
                    {
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ConnectionFailure.AccessDenied,
                        HttpStatusCode.NotFound => ConnectionFailure.HostUnavailable,
                        HttpStatusCode.TooManyRequests => ConnectionFailure.RateLimit,
                        >= (HttpStatusCode)500 => ConnectionFailure.ServerUnavailable,
                        _ => null
                    }
                    : ConnectionFailure.Network;
        }
        return null;
    }
}
