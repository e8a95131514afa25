/*
 * Checks three client-core policies as plain static calls with no network. The first is how
 * exceptions are classified into ConnectionFailure values, including causes nested inside
 * wrappers. The second is how configuration words parse into a WAN transport mode. The third is
 * when a direct-first connect falls back to the relay.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using SolvoVex.Client.Core;

namespace SolvoVex.Tests;

public sealed class ClientCorePolicyTests
{
    /// <summary>
    /// Status 400 is expected to give null, meaning no class at all, while 401 and 403 both map to
    /// AccessDenied.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, ConnectionFailure.AccessDenied)]
    [InlineData(HttpStatusCode.Forbidden, ConnectionFailure.AccessDenied)]
    [InlineData(HttpStatusCode.NotFound, ConnectionFailure.HostUnavailable)]
    [InlineData(HttpStatusCode.TooManyRequests, ConnectionFailure.RateLimit)]
    [InlineData(HttpStatusCode.InternalServerError, ConnectionFailure.ServerUnavailable)]
    [InlineData(HttpStatusCode.BadRequest, null)]
    public void ConnectionFailurePolicy_ClassifiesEachStatusClass(HttpStatusCode status, ConnectionFailure? expected) =>
        Assert.Equal(expected, ConnectionFailurePolicy.Classify(new HttpRequestException("broker", null, status)));

    [Fact]
    public void ConnectionFailurePolicy_ClassifiesTheCauseChain()
    {
        // An HttpRequestException that carries no status code is expected to count as a Network
        // failure.
        Assert.Equal(ConnectionFailure.Network, ConnectionFailurePolicy.Classify(new HttpRequestException("no response")));
        Assert.Equal(ConnectionFailure.ServerResponse, ConnectionFailurePolicy.Classify(new BrokerResponseException()));
        // A security failure anywhere in the chain wins over its wrapper.
        Assert.Equal(ConnectionFailure.Security,
            ConnectionFailurePolicy.Classify(new BrokerResponseException(new AuthenticationException())));
        // The ViewerConnectionException sits inside an IOException. Classification is expected to
        // look through the wrapper and return the inner failure value.
        Assert.Equal(ConnectionFailure.SessionEnded,
            ConnectionFailurePolicy.Classify(new IOException("outer", new ViewerConnectionException(ConnectionFailure.SessionEnded))));
        // An exception with no known meaning yields null rather than a default class.
        Assert.Null(ConnectionFailurePolicy.Classify(new InvalidOperationException()));
    }

    /// <summary>
    /// Words are matched after trimming and without regard to case, as " AUTO " shows. Several
    /// aliases map to one mode; for example, "relay-udp" still gives RelayOnly.
    /// </summary>
    [Theory]
    [InlineData("off", ManagedWanTransportMode.Disabled)]
    [InlineData("disabled", ManagedWanTransportMode.Disabled)]
    [InlineData("legacy", ManagedWanTransportMode.Disabled)]
    [InlineData(" AUTO ", ManagedWanTransportMode.Auto)]
    [InlineData("direct-first", ManagedWanTransportMode.DirectFirst)]
    [InlineData("direct", ManagedWanTransportMode.DirectOnly)]
    [InlineData("direct-only", ManagedWanTransportMode.DirectOnly)]
    [InlineData("udp", ManagedWanTransportMode.DirectUdpOnly)]
    [InlineData("direct-udp", ManagedWanTransportMode.DirectUdpOnly)]
    [InlineData("tcp", ManagedWanTransportMode.DirectTcpOnly)]
    [InlineData("direct-tcp", ManagedWanTransportMode.DirectTcpOnly)]
    [InlineData("relay", ManagedWanTransportMode.RelayOnly)]
    [InlineData("relay-only", ManagedWanTransportMode.RelayOnly)]
    [InlineData("relay-udp", ManagedWanTransportMode.RelayOnly)]
    [InlineData("wss", ManagedWanTransportMode.RelayWebSocketOnly)]
    [InlineData("relay-wss", ManagedWanTransportMode.RelayWebSocketOnly)]
    public void ManagedWanTransportModeParser_AcceptsEachWord(string word, ManagedWanTransportMode expected) =>
        Assert.Equal(expected, ManagedWanTransportModeParser.Parse(word));

    /// <summary>
    /// An unknown word throws InvalidDataException instead of falling back to some default mode.
    /// </summary>
    [Fact]
    public void ManagedWanTransportModeParser_RejectsAnUnknownWord() =>
        Assert.Throws<InvalidDataException>(() => ManagedWanTransportModeParser.Parse("carrier-pigeon"));

    [Fact]
    public async Task DirectFirstConnectionPolicy_FallsBackToRelayOnlyForConnectivityFailures()
    {
        Task<string> Relay(CancellationToken _) => Task.FromResult("relay");
        // A reset during the direct handshake reaches the caller as an IOException around the socket error.
        Assert.Equal("relay", await DirectFirstConnectionPolicy.ConnectAsync(
            _ => throw new IOException("reset", new SocketException((int)SocketError.ConnectionReset)), Relay, CancellationToken.None));
        // The same IOException wrapper around an AuthenticationException is not a connectivity
        // failure. The exception is expected to propagate, and the relay is not used.
        await Assert.ThrowsAsync<IOException>(() => DirectFirstConnectionPolicy.ConnectAsync(
            _ => throw new IOException("reset", new AuthenticationException()), Relay, CancellationToken.None));
    }
}
