/*
 * Provides standalone helpers for the desktop remote-session client: mapping Windows Forms keys to
 * compatibility-protocol key ordinals, a modal dialog that collects credentials or confirms a
 * tunnel or LAN connection, localized waiting and failure text, a gate that turns input-injection
 * exceptions into Blocked and Resumed transitions, and a lease over an NV12 Direct3D 11 texture.
 * These types do not call one another; each is used on its own by callers. The input gate
 * remembers the last block reason between calls, so the transitions it reports depend on the order
 * of calls.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SolvoVex.Desktop;

/// <summary>
/// Special returns 0 for any key not listed, so callers can treat 0 as "no special ordinal".
/// Function keys are computed from their offset after F1, which relies on F1 through F24 being
/// consecutive enum values. For example, F12 yields 0xffbe + 11 = 0xffc9.
/// </summary>
internal static class CompatibleKeyMap
{
    /// <summary>Known remote-desktop key ordinals use the compatibility protocol vocabulary. Character text is deliberately never emitted through this function.</summary>
    internal static uint Special(Keys key) => key switch
    {
        Keys.Back => 0xff08, Keys.Tab => 0xff09, Keys.Enter => 0xff0d, Keys.Escape => 0xff1b,
        Keys.Insert => 0xff63, Keys.Delete => 0xffff, Keys.Home => 0xff50, Keys.End => 0xff57,
        Keys.Left => 0xff51, Keys.Up => 0xff52, Keys.Right => 0xff53, Keys.Down => 0xff54,
        Keys.PageUp => 0xff55, Keys.PageDown => 0xff56, Keys.ShiftKey or Keys.LShiftKey => 0xffe1,
        Keys.RShiftKey => 0xffe2, Keys.ControlKey or Keys.LControlKey => 0xffe3, Keys.RControlKey => 0xffe4,
        Keys.Menu or Keys.LMenu => 0xffe9, Keys.RMenu => 0xffea, Keys.LWin => 0xffeb, Keys.RWin => 0xffec,
        Keys.CapsLock => 0xffe5, Keys.Scroll => 0xff14, Keys.Pause => 0xff13,
        >= Keys.F1 and <= Keys.F24 => 0xffbe + (uint)(key - Keys.F1), Keys.NumLock => 0xff7f,
        _ => 0
    };
}

/// <summary>
/// The dialog has three modes. With userName it asks for a user name and password. Without it, it
/// asks for a password only. With tunnelOnly it shows only help text and a confirmation, and it has
/// no inputs.
/// </summary>
internal sealed class CompatibleCredentialDialog : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _user = new() { Dock = System.Windows.Forms.DockStyle.Top, MaxLength = 256 };
    private readonly System.Windows.Forms.TextBox _password = new() { Dock = System.Windows.Forms.DockStyle.Top, UseSystemPasswordChar = true };

    /// <summary>
    /// Reads the text boxes when the property is accessed, so callers must read it before disposing
    /// the dialog, because Dispose clears both fields.
    /// </summary>
    internal CompatibleCredentials Credentials => new(_user.Text, _password.Text);
    internal CompatibleCredentialDialog(bool userName, bool tunnelOnly = false, bool unencryptedLan = false)
    {
        Text = UiLanguage.Text("compatible.title");
        Font = new System.Drawing.Font("Segoe UI", 10F);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        // tunnelOnly takes precedence over userName: 245 in tunnel mode, otherwise 340 with a user
        // name row and 290 without one.
        ClientSize = new System.Drawing.Size(550, tunnelOnly ? 245 : userName ? 340 : 290);
        var panel = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(18), ColumnCount = 1, RowCount = 6 };
        // unencryptedLan only changes the wording when tunnelOnly is set; in credential mode it
        // affects only the default button and initial focus.
        panel.Controls.Add(new System.Windows.Forms.Label { Text = UiLanguage.Text(tunnelOnly ? unencryptedLan ? "compatible.lanHelp" : "compatible.tunnelHelp" : "compatible.credentialsHelp"), AutoSize = true, MaximumSize = new System.Drawing.Size(505, 0) });
        if (!tunnelOnly)
        {
            if (userName)
            {
                panel.Controls.Add(new System.Windows.Forms.Label { Text = UiLanguage.Text("compatible.userName"), AutoSize = true });
                panel.Controls.Add(_user);
            }
            panel.Controls.Add(new System.Windows.Forms.Label { Text = UiLanguage.Text("common.password"), AutoSize = true });
            // In password-only mode the password is capped at 8 characters; with a user name it
            // allows 256, matching the user name limit.
            _password.MaxLength = userName ? 256 : 8;
            panel.Controls.Add(_password);
        }
        var buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft };
        var cancel = new System.Windows.Forms.Button { Text = UiLanguage.Text("compatible.cancel"), DialogResult = System.Windows.Forms.DialogResult.Cancel, AutoSize = true };
        var ok = new System.Windows.Forms.Button { Text = UiLanguage.Text(tunnelOnly ? unencryptedLan ? "compatible.lanConfirm" : "compatible.tunnelConfirm" : "compatible.connect"), DialogResult = System.Windows.Forms.DialogResult.OK, AutoSize = true };
        // Clicking the OK button has already set the form's DialogResult to OK when this handler
        // runs, so resetting it to None keeps the dialog open. The dialog stays open on an empty
        // password or a blank user name. A whitespace-only password passes, because only
        // IsNullOrEmpty is checked. Tunnel mode skips validation.
        ok.Click += (_, _) => { if (!tunnelOnly && (string.IsNullOrEmpty(_password.Text) || (userName && string.IsNullOrWhiteSpace(_user.Text)))) DialogResult = System.Windows.Forms.DialogResult.None; };
        buttons.Controls.AddRange([cancel, ok]);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        // In unencrypted LAN mode Enter triggers Cancel, so confirming requires explicitly
        // pressing the OK button.
        AcceptButton = unencryptedLan ? cancel : ok;
        CancelButton = cancel;
        // Focus is set in Shown because the controls cannot take focus before the form is
        // displayed.
        Shown += (_, _) => { if (unencryptedLan) cancel.Focus(); else if (userName) _user.Focus(); else _password.Focus(); };
    }

    protected override void Dispose(bool disposing)
    {
        // Clears the entered text when the dialog is disposed; Credentials read afterwards will be
        // empty.
        if (disposing) { _password.Clear(); _user.Clear(); }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Selects German text when the current UI language code is exactly "de" and English otherwise,
/// bypassing the UiLanguage key lookup used by the dialog.
/// </summary>
internal static class ConnectionMessages
{
    internal static string Waiting(long seconds) => UiLanguage.CurrentCode == "de" ? $"Warte auf Antwort oder Freigabe des Hosts … {seconds} s. Abbrechen beendet das Warten." : $"Waiting for a response or approval from the host … {seconds} s. Cancel to stop waiting.";
    /// <summary>
    /// Any ConnectionFailure value not listed, including ones added later, falls through to the
    /// generic server-unreachable message.
    /// </summary>
    internal static string Describe(ConnectionFailure reason) => (UiLanguage.CurrentCode == "de", reason) switch
    {
        (var de, ConnectionFailure.HostUnavailable) => de ? "Host beim Server nicht erreichbar. ID und Freigabe prüfen; nach einem Serverupdate die Neuanmeldung abwarten." : "Host unavailable on the server. Check ID and sharing; after a server update, wait for registration.",
        (var de, ConnectionFailure.ApprovalTimeout) => de ? "Keine rechtzeitige Antwort oder Freigabe vom Host. Hoststatus prüfen und erneut verbinden." : "No timely host response or approval. Check its status and reconnect.",
        (var de, ConnectionFailure.ApprovalDenied) => de ? "Zugang abgelehnt. Kennwort und Berechtigung prüfen." : "Access denied. Check the password and permission.",
        (var de, ConnectionFailure.ProtocolMismatch) => de ? "Server vorübergehend nicht verfügbar. Nach Update oder Neustart erneut verbinden." : "Server temporarily unavailable. Reconnect after its update or restart.",
        (var de, ConnectionFailure.ProtocolViolation) => de ? "Serverantwort unvollständig oder ungültig. Nach Abschluss des Updates erneut verbinden." : "Incomplete or invalid server response. Reconnect after the update completes.",
        (var de, ConnectionFailure.SessionInvalidated) => de ? "Sitzung abgelaufen, widerrufen oder durch Serverneustart ungültig. Neu verbinden." : "Session expired, revoked or invalidated by a server restart. Reconnect.",
        (var de, ConnectionFailure.TrustFailure) => de ? "Sicherer Verbindungsaufbau fehlgeschlagen. Geräteidentität, Serverzertifikat und Diagnose prüfen." : "Secure connection failed. Check device identity, server certificate and diagnostics.",
        (var de, ConnectionFailure.RateLimited) => de ? "Zu viele Verbindungsversuche. Kurz warten und erneut verbinden." : "Too many connection attempts. Wait briefly and reconnect.",
        (var de, ConnectionFailure.CompletionUnsupported) => de ? "Server unterstützt keine Sitzungsstatusprüfung. Broker aktualisieren." : "Server does not support session status checks. Update the broker.",
        (var de, ConnectionFailure.TransportFailure) => de ? "Verbindungsweg zum Host konnte nicht aufgebaut werden. Netzwerk und Diagnose prüfen." : "Could not establish a connection path. Check network and diagnostics.",
        (var de, _) => de ? "Serververbindung unterbrochen oder nicht erreichbar. Netzwerk und Server prüfen." : "Server connection interrupted or unreachable. Check network and server."
    };
}

internal readonly record struct InputApplicationResult(
    bool Applied,
    InputApplicationTransition Transition,
    InputBlockReason? BlockReason);

/// <summary>
/// Wraps the injection callback so that only Win32Exception and InvalidOperationException are
/// caught; any other exception propagates and leaves the block state unchanged.
/// </summary>
internal sealed class ControlInputApplicationGate(Action<ControlEvent> apply)
{
    private readonly Action<ControlEvent> _apply = apply;
    private InputBlockReason? _blockedReason;

    /// <summary>
    /// Applies one event. A refusal by Windows does not end the session: the first one reports
    /// Blocked (on the secure desktop, or Windows rejected the input), and the first success after
    /// it reports Resumed.
    /// </summary>
    public InputApplicationResult Apply(ControlEvent input)
    {
        try
        {
            _apply(input);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // InvalidOperationException is reported as the secure desktop, and Win32Exception as a
            // Windows rejection.
            var reason = error is InvalidOperationException ? InputBlockReason.SecureDesktop : InputBlockReason.WindowsRejected;
            // Only the first failure in a run reports Blocked. Later failures report None but
            // still replace the stored reason, so a SecureDesktop failure after a WindowsRejected
            // one updates the reason silently.
            var transition = _blockedReason is null ? InputApplicationTransition.Blocked : InputApplicationTransition.None;
            _blockedReason = reason;
            return new(false, transition, reason);
        }
        // Trace: success gives (true, None, null); a Win32 failure gives (false, Blocked,
        // WindowsRejected); another failure gives (false, None, reason); the next success gives
        // (true, Resumed, null) and clears the state.
        var resumed = _blockedReason is not null;
        _blockedReason = null;
        return new(true, resumed ? InputApplicationTransition.Resumed : InputApplicationTransition.None, null);
    }
}

/// <summary>
/// UnavailableReason defaults to null and is only meaningful when IsAvailable is false.
/// </summary>
internal sealed record NativeVideoConversionCapabilities(
    bool IsAvailable,
    bool UsesGpuConversion,
    bool IsZeroCopy,
    string Backend,
    string? UnavailableReason = null);

/// <summary>
/// Holds its own COM reference to the texture and a caller-supplied release action, and runs both
/// together once on Dispose.
/// </summary>
internal sealed class Nv12FrameLease : IDisposable
{
    private Action? _release;

    internal Nv12FrameLease(ID3D11Texture2D texture, int width, int height, Action release, bool isZeroCopy = false)
    {
        // QueryInterface returns a new reference, so the lease's Texture stays valid independently
        // of the caller's reference until the lease is disposed.
        Texture = texture.QueryInterface<ID3D11Texture2D>();
        Width = width;
        Height = height;
        IsZeroCopy = isZeroCopy;
        // The lease's texture reference is dropped before the caller's release action runs.
        _release = () =>
        {
            Texture.Dispose();
            release();
        };
    }

    public ID3D11Texture2D Texture { get; }
    public int Width { get; }
    public int Height { get; }
    public Format Format => Format.NV12;
    public bool IsZeroCopy { get; }
    public bool UsesGpuConversion => true;

    /// <summary>
    /// Interlocked.Exchange swaps the action out atomically, so repeated or concurrent Dispose
    /// calls run the release at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
