/*
 * HTTP request failure for unconfirmed RDP maintenance, carrying a code string and an optional
 * status.
 */
using System.Net;
using System.Net.Http.Json;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed class RdpMaintenanceException(
    string code,
    HttpStatusCode? status = null) : HttpRequestException(
    "RDP maintenance could not be confirmed.",
    null,
    status)
{
    public string Code { get; } = code;
}
