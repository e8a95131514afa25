/*
 * Defines an async-disposable WebRTC session that exposes separate view, control and data
 * transports, whether it is relayed, its candidate type, and revocation of each channel.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop
{
    internal interface IWebRtcDesktopSession : System.IAsyncDisposable
    {
        SolvoVex.Client.Core.IDesktopWebSocketTransport ViewTransport { get; }
        SolvoVex.Client.Core.IDesktopWebSocketTransport ControlTransport { get; }
        SolvoVex.Client.Core.IDesktopWebSocketTransport DataTransport { get; }
        bool IsRelay { get; }
        string CandidateType { get; }
        void RevokeChannel(SolvoVex.Client.Core.DirectChannelKind channel);
    }
}
