/*
 * HTTP-derived exceptions that carry a typed registration error code and take their message and
 * status from that code, plus a record pairing width and height with a pixel array.
 */
using System.Net;

namespace SolvoVex.Client.Core;

public sealed class RdpHostRegistrationException : HttpRequestException
{
    internal RdpHostRegistrationException(RdpHostRegistrationError code)
        : base(IsDenial(code) ? "RDP host registration denied." : "RDP host registration conflict.",
            null, IsDenial(code) ? HttpStatusCode.Forbidden : HttpStatusCode.Conflict)
    {
        Code = code;
    }

    public RdpHostRegistrationError Code { get; }
    /// <summary>
    /// Shifting by 3 and casting to uint puts values 3 to 5 at 0 to 2, while anything below 3 wraps
    /// to a huge number; so only 3, 4 and 5 yield Forbidden, and every other code yields Conflict.
    /// </summary>
    private static bool IsDenial(RdpHostRegistrationError code) => (uint)((int)code - 3) <= 2u;
}

/// <summary>
/// A recognised 409 body of a persistent host lease request; Code says which conflict.
/// </summary>
public sealed class HostRegistrationException : HttpRequestException
{
    internal HostRegistrationException(HostRegistrationError code)
        : base("Host registration conflict.", null, HttpStatusCode.Conflict)
    {
        Code = code;
    }

    public HostRegistrationError Code { get; }
}

public sealed record PixelSnapshot(int Width, int Height, int[] Pixels);
