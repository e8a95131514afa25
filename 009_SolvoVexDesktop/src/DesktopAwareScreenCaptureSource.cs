/*
 * Captures frames for one screen while tracking which Windows desktop currently receives input.
 * Ordinary frames come from the wrapped source, and a GDI-based source takes over when a secure or
 * screen-saver desktop is active or a nonzero attention epoch is supplied. Each Capture call
 * attaches to the input desktop first and then chooses the source, so desktop switches are noticed
 * on every frame.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows.Forms;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed class SecureDesktopCaptureUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

[SupportedOSPlatform("windows")]
internal sealed class DesktopAwareScreenCaptureSource(
    Screen screen,
    IScreenCaptureSource normalSource,
    Func<bool>? allowSecurityScreen = null,
    Func<long>? secureAttentionEpoch = null) : IScreenCaptureSource
{
    private readonly WindowsDesktopThreadContext _desktop = new WindowsDesktopThreadContext(allowSecurityScreen);
    private GdiScreenCaptureSource? _secureSource;
    private WindowsDesktopKind? _lastDesktop;
    private bool _unavailableReported;
    private bool _disposed;

    public string Name => normalSource.Name + " + Secure Desktop";

    public CapturedScreenFrame Capture(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        WindowsDesktopKind active;
        // Attach failures are logged once per run of consecutive failures, and every failing call
        // still throws. The flag is cleared on the next successful attach, so a later outage is
        // logged again.
        try {
            active = _desktop.AttachToInputDesktop();
        } catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) {
            if (!_unavailableReported) { _unavailableReported = true; ClientDiagnostics.Exception("host_view", "desktop_attach_blocked", exception); }
            throw new SecureDesktopCaptureUnavailableException("Der aktive Windows-Sicherheitsdesktop ist momentan nicht erreichbar.", exception);
        }
        _unavailableReported = false;
        if (_lastDesktop != active) {
            _lastDesktop = active;
            ClientDiagnostics.Event("host_view", "desktop_changed", ("desktop", active == WindowsDesktopKind.Secure ? "secure_uac" : active == WindowsDesktopKind.ScreenSaver ? "screensaver" : "default"));
        }
        // With no epoch callback the epoch is 0, so the default desktop uses the normal source.
        // The timestamp is read before the capture starts, so it never postdates the frame.
        var attentionEpoch = secureAttentionEpoch?.Invoke() ?? 0;
        var capturedAt = Stopwatch.GetTimestamp();
        if (active == WindowsDesktopKind.Default && attentionEpoch == 0) {
            // The secure source is created lazily and kept across secure or epoch-flagged frames.
            // Returning to the plain default path disposes it.
            _secureSource?.Dispose();
            _secureSource = null;
            return normalSource.Capture(cancellationToken);
        }
        _secureSource ??= new GdiScreenCaptureSource(screen);
        var frame = _secureSource.Capture(cancellationToken);
        frame.SecurityScreen = active != WindowsDesktopKind.Default;
        frame.SecurityCapturedAt = capturedAt;
        frame.SecureAttentionEpoch = attentionEpoch;
        return frame;
    }

    /// <summary>
    /// Repeated calls do nothing. The wrapped normal source is disposed here as well, so this
    /// object owns it once constructed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        _secureSource?.Dispose(); normalSource.Dispose(); _desktop.Dispose();
    }
}
