/*
 * Declares the small enums and one constant that desktop session code uses to label frame
 * decisions, WebRTC evaluation modes, congestion levels, input blocking and its transitions,
 * console state, media commands and button styles.
 */
using System;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop
{
    enum WanFrameDecision { Normal, Hold, MotionPreview, SharpUi, SharpPhoto }
    internal enum WebRtcEvaluationMode { Disabled, Auto, DirectOnly, RelayOnly, RelayUdpOnly, RelayTcpOnly, RelayTlsOnly }
    internal static class InteractiveSessionPolicy
    {
        /// <summary>
        /// The requested capabilities are one fixed value cast to RemoteCapability, not a
        /// combination of named members.
        /// </summary>
        public const RemoteCapability RequestedCapabilities = (RemoteCapability)15;
    }
    internal enum WanCongestionLevel { Healthy, Constrained, Severe }
    internal enum InputBlockReason { SecureDesktop, WindowsRejected }
    internal enum InputApplicationTransition { None, Blocked, Resumed }
    internal enum UserHostConsoleState { Unknown, Console, DisconnectedBackground }
    internal enum SessionMediaCommand { Screenshot, RecordingStart, RecordingStop }

    enum SolvoVexButtonStyle { Primary, Secondary, Danger, Ghost }
}
