/*
 * Declares the names used for the extension's diagnostic reporting: one enum lists the kinds of
 * event the service can report, and the other lists the stage an event is tied to.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// Members have no explicit values, so each takes its position counting from zero. Inserting or
/// reordering members changes the number of every later member wherever these values are stored or
/// compared as numbers.
/// </summary>
internal enum ExtensionDiagnosticEvent
{
    ServiceStarting,ServiceReady,ServiceStopping,ServiceStopped,ServiceFailed,
    ConfigurationApplied,NotEnrolled,EnrollmentFailed,BackendPaused,
    LeaseConnecting,LeaseRegistered,LeaseFailed,LeaseReleaseFailed,LeaseReleaseStarted,
    LeaseReleased,LeaseRenewing,OffersPolling,SessionValidating,SessionStarting,
    TransportConnecting,TransportConnected,TunnelRunning,SessionCompleted,SessionFailed,
    SessionStopped,SessionStopFailed,PipeFailed,TunnelTerminated,StreamEnded,
    TransportEvent,TransportFailed,DirectOpenFailed,DirectPeerFailed,SetupPhase,
    SetupMilestone,DirectCandidateSummary,DirectTransportDisabled,DirectFallback,
    DirectNoCandidates
}
/// <summary>
/// None comes first, so it is zero, which is also the default value of an unset field of this type.
/// </summary>
internal enum ExtensionDiagnosticStage
{
    None,Challenge,HostRegistration,Renew,Offers,Session,Pause,Identity,
    Profile,Directory,RdpProvision,Activate
}
