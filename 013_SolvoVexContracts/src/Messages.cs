/*
 * Enumerations and constants shared by both ends of a session: message, packet, signal and control
 * kinds, conflict and operation choices, capability flags, and limits for file selections. Most of
 * the enums are backed by byte, so each of their values fits in one byte. Many members are aliases
 * that share a value with another member. Either name parses to the same number, so the two sides
 * must agree on the numeric value rather than the name, and formatting an aliased value may print
 * either name.
 */
namespace SolvoVex.Contracts;

public enum DataMessageKind : byte
{
    ClipboardText = 1,
    FileStart = 2,
    FileChunk = 3,
    FileEnd = 4,
    FileCancel = 5,
    FileSystemListRequest = 6,
    FileSystemListResponse = 7,
    FileSystemOperationRequest = 8,
    FileSystemOperationResult = 9,
    FileDownloadRequest = 10,
    HostInformationRequest = 11,
    HostInformationResponse = 12,
    SolvoVexNetworkSearchRequest = 13,
    SolvoVexNetworkSearchResponse = 14,
    ClipboardFileOffer = 15,
    ClipboardFileRead = 16,
    ClipboardFileData = 17,
    ClipboardFileClear = 18,
    FileSnapshotRequest = 19,
    FileSnapshotResponse = 20,
    FileRangeRequest = 21,
    FileRangeResponse = 22,
    FileDownloadCancel = 23,
    /// <summary>
    /// Alias of ClipboardFileClear: both are 18, so a receiver cannot tell the two names apart.
    /// </summary>
    ClipboardFileRevoke = ClipboardFileClear,
}

public enum DisplayControlKind : byte
{
    Inventory = 1,
    Select = 2,
    Ready = 3,
    Rejected = 4,
}

public enum FileConflictPolicy : byte
{
    /// <summary>
    /// Fail is 0, which makes it the value of default(FileConflictPolicy) and of any field of this
    /// type left unset.
    /// </summary>
    Fail = 0,
    Skip = 1,
    Replace = 2,
    KeepBoth = 3,
    Cancel = 4,
    /// <summary>
    /// None, Overwrite and Rename are aliases equal to Fail (0), Replace (2) and KeepBoth (3).
    /// </summary>
    None = Fail,
    Overwrite = Replace,
    Rename = KeepBoth,
}

public static class FileSelection
{
    public const string ArchiveRoot = "SolvoVexSelection";
    public const int MaxItems = 64;
    public const int MaxEntries = 4096;
    // Limits the final uncompressed archive size.
    public const long MaxExpandedBytes = 256L * 1024 * 1024;
    public const string TooLarge = "selection_too_large";
}

public enum FileSystemOperationKind : byte
{
    Move = 1,
    Delete = 2,
    CreateDirectory = 3,
    /// <summary>
    /// Rename is an alias of Move, so both send the value 1.
    /// </summary>
    Rename = Move,
}

public enum HostServiceDelegationPurpose
{
    Registration = 1,
    Lease = 2,
    Revocation = 3,
}

public enum ManagedRelayChannel : byte
{
    View = 1,
    Control = 2,
    Data = 3,
}

public enum ManagedRelayPacketKind : byte
{
    Bind = 1,
    Data = 2,
    Ping = 3,
    Acknowledgement = 4,
}

public enum ManagedRelayParticipantRole : byte
{
    Host = 1,
    Operator = 2,
}

public enum ManagedTransportFragmentKind : byte
{
    Hello = 1,
    Data = 2,
    Acknowledgement = 3,
    KeepAlive = 4,
    Close = 5,
    PathProbe = 6,
    /// <summary>
    /// Ack is a short alias for Acknowledgement, value 3.
    /// </summary>
    Ack = Acknowledgement,
}

public enum NativeVideoMode
{
    BrowserTestV1 = 1,
    NativeVideoV1 = 2,
}

public enum NativeVideoParticipantRole
{
    Host = 1,
    Operator = 2,
}

/// <summary>
/// The numbering starts at 1 here, while WebRtcSignalKind numbers the same names from 0. Offer is 1
/// here and 0 there, so a value cannot be cast from one enum to the other unchanged.
/// </summary>
public enum NativeVideoSignalKind
{
    Offer = 1,
    Answer = 2,
    Candidate = 3,
    End = 4,
}

/// <summary>
/// Values combine bitwise; for example, View|Control is 3 and View|Clipboard|File is 13.
/// </summary>
[Flags]
public enum RemoteCapability
{
    None = 0,
    View = 1,
    Control = 2,
    Clipboard = 4,
    File = 8,
    Tunnel = 16,
    RdpTunnel = 32,
    /// <summary>
    /// The aliases below add no new bits. Video is View (1); RemoteInput and SecureAttention are
    /// both Control (2); ClipboardFileTransfer is Clipboard|File, value 12.
    /// </summary>
    Video = View,
    RemoteInput = Control,
    SecureAttention = Control,
    Chat = Clipboard,
    FileTransfer = File,
    Files = File,
    TcpTunnel = Tunnel,
    ClipboardFileTransfer = Clipboard | File,
}

public enum RemoteRequestState
{
    /// <summary>
    /// Pending is 0, so an unset state reads as Pending.
    /// </summary>
    Pending = 0,
    Approved = 1,
    Denied = 2,
    Expired = 3,
    Revoked = 4,
    Rejected = 5,
}

public enum ScreenPacketKind : byte
{
    KeyFrame = 1,
    DeltaFrame = 2,
    Cursor = 3,
    /// <summary>
    /// Keyframe and Delta alias KeyFrame (1) and DeltaFrame (2).
    /// </summary>
    Keyframe = KeyFrame,
    Delta = DeltaFrame,
}

public enum ScreenQualityMode
{
    Automatic = 1,
    Sharp = 2,
    Balanced = 3,
    Fast = 4,
}

public enum ScreenRegionCodec : byte
{
    Png = 1,
    Jpeg = 2,
    CopyRectangle = 3,
}

public enum SecureAttentionStatus : byte
{
    Available = 1,
    Unavailable = 2,
    PolicyDenied = 3,
    Requested = 4,
    Ready = 5,
    Failed = 6,
    Revoked = 7,
    Busy = 8,
    /// <summary>
    /// Pending is listed last but holds 0, so it is the default value of SecureAttentionStatus.
    /// </summary>
    Pending = 0,
}

public enum ViewVideoControlKind : byte
{
    CapabilityOffer = 1,
    CapabilityAccept = 2,
    /// <summary>
    /// The Request and Grant names alias Offer (1) and Accept (2).
    /// </summary>
    CapabilityRequest = CapabilityOffer,
    CapabilityGrant = CapabilityAccept,
    RecoveryRequest = 3,
    TransportFeedback = 4,
    RecoveryDecoded = 5,
    Fallback = 6,
    FramePresented = 7,
    PresentationFence = 8,
    UserSessionHandoff = 9,
    LogoffServiceHandoff = 10,
    FramePresentationCancel = 11,
    FramePresentationClose = 12,
    /// <summary>
    /// The remaining names are aliases. For example, FramePresentationRequest and Fence both equal
    /// PresentationFence (8).
    /// </summary>
    FramePresentationRequest = PresentationFence,
    // Names the desktop's viewer uses for the same kinds.
    KeyframeRequest = RecoveryRequest,
    PictureIntraRequest = RecoveryRequest,
    Fence = PresentationFence,
    SessionMigration = UserSessionHandoff,
    Migration = UserSessionHandoff,
    SecureDesktopHandoff = LogoffServiceHandoff,
}

public enum ViewVideoRecoveryReason : byte
{
    /// <summary>
    /// None is 0 and therefore the default reason.
    /// </summary>
    None = 0,
    InitialFrame = 1,
    SequenceGap = 2,
    DecoderFailure = 3,
    EpochChange = 4,
    ResolutionChange = 5,
    TransportLoss = 6,
    TransportCorruption = 7,
    UnsupportedRequest = 8,
    FragmentInvalid = 9,
    RenderFailed = 10,
    CapabilityChanged = 11,
    NetworkQualityDegraded = 12,
    Timeout = 13,
    DecoderReset = 14,
}

/// <summary>
/// ControlRevoked (4) and DataRevoked (5) have no counterpart in NativeVideoSignalKind.
/// </summary>
public enum WebRtcSignalKind
{
    Offer = 0,
    Answer = 1,
    Candidate = 2,
    End = 3,
    ControlRevoked = 4,
    DataRevoked = 5,
}
