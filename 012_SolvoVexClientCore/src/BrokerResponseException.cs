/*
 * Defines two IOException types: one for an incomplete or invalid broker reply, and one that
 * carries the ConnectionFailure reason a viewer connection ended with.
 */
using System.IO;

namespace SolvoVex.Client.Core;

public sealed class BrokerResponseException : IOException
{
    public BrokerResponseException(Exception? inner = null) : base("Incomplete or invalid server response.", inner) { }
}

public sealed class ViewerConnectionException(ConnectionFailure reason) : IOException("Viewer connection ended.")
{ public ConnectionFailure Reason { get; } = reason; }
