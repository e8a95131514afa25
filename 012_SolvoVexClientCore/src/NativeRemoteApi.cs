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
    /// Codes 3 through 5 are denials and map to Forbidden. The unsigned cast turns lower codes into
    /// huge values, so code 2 gives 0xFFFFFFFF and maps to Conflict.
    /// </summary>
    private static bool IsDenial(RdpHostRegistrationError code) => (uint)((int)code - 3) <= 2u;
}

public sealed record PixelSnapshot(int Width, int Height, int[] Pixels);
