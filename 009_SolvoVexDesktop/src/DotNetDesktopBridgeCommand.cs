namespace SolvoVex.Desktop;

/// <summary>
/// The packet kinds of the desktop bridge pipe, carried in byte 5 of the packet header. A request
/// is answered with Acknowledge, a Capture with Frame, and any refusal with Failure.
/// </summary>
internal enum DotNetDesktopBridgeCommand : byte
{
    Hello = 1,
    Capture,
    Frame,
    Acknowledge,
    Presented,
    RetainFrame,
    Input,
    Revoke,
    ReleaseInput,
    Failure,
}

/// <summary>
/// The setting a viewer's bridge-settings request names (the top byte of its packed value).
/// </summary>
internal enum DotNetBridgeSettingCode : byte
{
}
