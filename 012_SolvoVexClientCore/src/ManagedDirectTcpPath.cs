/*
 * Groups a TcpClient, a proof string and an address family into one record.
 */
using System.Net.Sockets;

namespace SolvoVex.Client.Core;

public sealed record ManagedDirectTcpPath(
    TcpClient Client,
    string Proof,
    AddressFamily AddressFamily);
