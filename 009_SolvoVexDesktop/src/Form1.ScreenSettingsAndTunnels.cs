/*
 * Runs a timed motion endurance test and writes reliability reports, stores per-target screen
 * transmission settings, wraps host and viewer channel runs under a session authority, keeps the
 * tray icon re-registered for a while, and runs operator, automatic and host TCP tunnels. The
 * screen settings code shares the current settings session (_viewerScreenSettings):
 * RestoreScreenSettingsAsync loads a saved file once per session, and ShowScreenSettingsAsync
 * applies a choice from a dialog and saves or deletes that file. Host tunnels coordinate through
 * _hostTunnelCancellation, _revokedHostTunnelSession and _activeHostManagedWanSession. These let
 * CancelHostTunnel stop a run, and they keep a finishing run from clearing or disposing what a
 * newer run published.
 */
using SolvoVex.Branding;
using System.Text;
using System.Text.Json;
using SolvoVex.Contracts;
using SolvoVex.Client.Core;
using SolvoVex.Localization;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography;
using SolvoVex.Desktop.Wpf;
using JetUpdater;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Reads a session code from the clipboard, starts the operator and polls until a first frame
    /// or an error appears. It then samples status text about once a second for MotionDuration,
    /// writes motion-results.json and exits the application. The result stays TIMEOUT if neither a
    /// frame nor an error shows up before ReliabilityFirstFrameTimeout.
    /// </summary>
    private async Task RunMotionModeAsync()
    {
        var samples = new List<MotionSample>();
        long firstFrameMs = 0;
        long stopMs = 0;
        var result = "TIMEOUT";
        var detail = string.Empty;
        try
        {
            var text = Clipboard.GetText().Trim();
            if (!HostLocator.TryNormalize(text, out var normalized))
                throw new InvalidOperationException("Zwischenablage enthält keine gültige kurzlebige Sitzungs-ID.");
            _operatorCode.Text = normalized;
            var firstFrameTimer = Stopwatch.StartNew();
            await StartOperatorAsync(tunnel: false);
            // Polls every 25 ms. A non-null viewer image counts as the first frame, and
            // error-looking status text ends the wait early with ERROR.
            while (firstFrameTimer.Elapsed < ReliabilityFirstFrameTimeout)
            {
                if (_viewer.Image is not null)
                {
                    result = "CONNECTED";
                    firstFrameMs = firstFrameTimer.ElapsedMilliseconds;
                    break;
                }
                if (IsReliabilityError(_operatorStatus.Text))
                {
                    result = "ERROR";
                    detail = _operatorStatus.Text;
                    break;
                }
                await Task.Delay(25);
            }
            if (result == "CONNECTED")
            {
                var motionTimer = Stopwatch.StartNew();
                while (motionTimer.Elapsed < MotionDuration)
                {
                    // The colon is escaped because TimeSpan custom format strings need a literal
                    // colon quoted. The total shown after the slash is fixed text.
                    Text = $"Link2View – Motion-Dauerlauf {motionTimer.Elapsed:mm\\:ss}/10:00";
                    // Each sample records elapsed milliseconds plus both status texts. The sample
                    // count is written to the result beside the samples themselves.
                    samples.Add(new(motionTimer.ElapsedMilliseconds, _performanceStatus.Text, _operatorStatus.Text));
                    if (IsReliabilityError(_operatorStatus.Text))
                    {
                        result = "ERROR";
                        detail = _operatorStatus.Text;
                        break;
                    }
                    await Task.Delay(1000);
                }
                // COMPLETED needs both conditions: no error broke the loop, and the full
                // MotionDuration elapsed.
                if (result == "CONNECTED" && motionTimer.Elapsed >= MotionDuration)
                    result = "COMPLETED";
            }
        }
        catch (Exception exception)
        {
            // Failures such as a clipboard without a valid code, or an exception from
            // StartOperatorAsync, end here with the exception message as detail.
            result = "RUNNER_ERROR";
            detail = exception.Message;
        }
        finally
        {
            // Runs on every path, so the operator is always stopped and a result file is written
            // even after TIMEOUT or RUNNER_ERROR. The stop time covers only StopOperatorAsync.
            var stopTimer = Stopwatch.StartNew();
            await StopOperatorAsync(true, true);
            stopMs = stopTimer.ElapsedMilliseconds;
            var resultsPath = Path.Combine(AppContext.BaseDirectory, "motion-results.json");
            File.WriteAllText(resultsPath, JsonSerializer.Serialize(new MotionResult(result, firstFrameMs, stopMs, samples.Count, detail, samples), new JsonSerializerOptions { WriteIndented = true }));
            Text = "Link2View – Motion-Dauerlauf beendet (" + result + ")";
            // The short delay leaves the final title visible before the tray exit closes the
            // application.
            await Task.Delay(500);
            ExitApplicationFromTray();
        }
    }

    /// <summary>
    /// Writes the same iterations twice next to the executable: as indented JSON, and as a CSV with
    /// one header row and CRLF line endings.
    /// </summary>
    private static void WriteReliabilityReports(IReadOnlyCollection<ReliabilityIteration> results)
    {
        var directory = AppContext.BaseDirectory;
        var jsonPath = Path.Combine(directory, "reliability-results.json");
        var csvPath = Path.Combine(directory, "reliability-results.csv");
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        var builder = new StringBuilder("Iteration,Result,FirstFrameMs,StopMs,Detail\r\n");
        foreach (var item in results)
        {
            // Only Detail is quoted. Embedded quotes are doubled in CSV style, so a detail of say
            // "x" becomes a field with each quote doubled, wrapped in outer quotes.
            var escaped = item.Detail.Replace("\"", "\"\"");
            // StopMs is formatted with the invariant culture, so locale-specific separators cannot
            // end up in the comma-separated row.
            builder.Append(item.Iteration).Append(',').Append(item.Result).Append(',').Append(item.FirstFrameMs).Append(',').Append(item.StopMs.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append('"').Append(escaped).Append("\"\r\n");
        }
        // UTF-8 without a byte order mark, so the header's first column name starts with plain
        // bytes.
        File.WriteAllText(csvPath, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Switches the form to the WPF shell. It records the WinForms controls the shell works
    /// through, so that Dispose can release them explicitly. The two saved-connection columns get
    /// empty headers and fixed widths of 185 and 258 pixels.
    /// </summary>
    private void InitializeWpfAdapter()
    {
        _usesWpfShell = true;
        ConfigureActions();
        _savedConnections.Columns.Add(string.Empty, 185);
        _savedConnections.Columns.Add(string.Empty, 258);
        _wpfAdapterControls =
        [
            _hostCode,
            _hostLanAddress,
            _copyHostCode,
            _hostStatus,
            _hostPerformanceStatus,
            _screenPicker,
            _qualityPicker,
            _hostStart,
            _hostStop,
            _controlStop,
            _dataStop,
            _operatorCode,
            _operatorRequest,
            _operatorStop,
            _savedConnections,
            _addSavedConnection,
            _editSavedConnection,
            _removeSavedConnection,
            _fullscreen,
            _mediaSettings,
            _operatorStatus,
            _performanceStatus,
            _viewer,
            _deviceDirectory,
            _tunnelStart,
            _tunnelLocalPort,
            _tunnelRemotePort
        ];
    }

    /// <summary>
    /// Cancels host recovery and the process channel lifetime before disposing timers, the
    /// framebuffer and tools. The keyboard message filter is removed so the application no longer
    /// routes messages to a disposed form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CancelHostRecovery();
            _processChannelLifetime.Cancel();
            _splitViewerLifetimeTimer?.Dispose();
            _hostIdleMemoryTimer?.Dispose();
            Application.RemoveMessageFilter(_remoteKeyboardFilter);
            _viewerRefreshTimer.Dispose();
            _remoteFramebuffer.Dispose();
            _hostTools?.Dispose();
            _operatorTools?.Dispose();
            _fileManager?.Dispose();
            _mainToolTip.Dispose();
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
            // The list is null unless InitializeWpfAdapter ran.
            if (_wpfAdapterControls is not null)
                foreach (var control in _wpfAdapterControls)
                    control.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// One settings file per broker and target: the name is the uppercase 64-character hex SHA-256
    /// of the broker URL, a newline, and the recovery locator or the typed operator code. The
    /// newline keeps the two parts from running together. The path depends on current state, so it
    /// is computed at each use.
    /// </summary>
    private string ScreenSettingsPath => Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(),
        "viewer-display",
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_brokerUrl + "\n" + (_viewerRecovery?.Locator ?? _operatorCode.Text)))) + ".json");

    /// <summary>
    /// Restores saved settings at most once per settings session. The session is marked restored
    /// before any file access, so a missing, oversized or unreadable file is not retried for that
    /// session.
    /// </summary>
    private async Task RestoreScreenSettingsAsync()
    {
        var session = _viewerScreenSettings;
        if (session is null || ReferenceEquals(session, _restoredScreenSettings) || _viewerTransition) return;
        _restoredScreenSettings = session;
        try
        {
            var path = ScreenSettingsPath;
            if (!File.Exists(path)) return;
            ReleaseSecurity.RejectLinks(path);
            // Files over 1024 bytes are refused before deserialization, and that lands in the
            // logging catch below.
            if (new FileInfo(path).Length > 1024) throw new InvalidDataException("Screen preferences exceed limit.");
            var packet = JsonSerializer.Deserialize<ScreenSettingsPacket>(File.ReadAllBytes(path))
                ?? throw new InvalidDataException();
            packet.Encode();
            await session.ApplyAsync(packet.Quality, packet.MaximumHeight);
        }
        catch (Exception exception)
        {
            // Restore failures are only logged; the session keeps its current settings and the
            // user sees no message.
            ClientDiagnostics.Exception("viewer_settings", "restore_failed", exception);
        }
    }

    /// <summary>
    /// Shows a modal WPF dialog for quality and maximum height, applies the choice to the session,
    /// and then saves or deletes the per-target file. Nothing opens while there is no session, an
    /// apply is pending, or a viewer transition is running.
    /// </summary>
    private async Task ShowScreenSettingsAsync()
    {
        var session = _viewerScreenSettings;
        var german = UiLanguage.CurrentCode == "de";
        if (session is null || session.Pending || _viewerTransition) return;
        var quality = new System.Windows.Controls.ComboBox
        {
            ItemsSource = german ? new[] { "Automatisch", "Scharf – Text", "Ausgewogen", "Schnell – Bewegung" }
                : new[] { "Automatic", "Sharp – text", "Balanced", "Fast – motion" },
            SelectedIndex = (int)session.Current.Quality - 1, Margin = new System.Windows.Thickness(0, 4, 0, 16)
        };
        // Index 0 stands for original size and is stored as height 0. Indices 1 to 3 map to 720,
        // 1080 and 1440.
        int[] heights = { 0, 720, 1080, 1440 };
        var maximum = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { german ? "Originalgröße" : "Original size", "720 px", "1080 px", "1440 px" },
            SelectedIndex = Math.Max(0, Array.IndexOf(heights, session.Current.MaximumHeight)),
            Margin = new System.Windows.Thickness(0, 4, 0, 16)
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = german ? "Bildqualität" : "Image quality" });
        panel.Children.Add(quality);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = german ? "Maximale Übertragungshöhe" : "Maximum transmitted height" });
        panel.Children.Add(maximum);
        var save = new System.Windows.Controls.CheckBox
        {
            Content = german ? "Für diesen Rechner merken" : "Remember for this computer",
            IsChecked = true
        };
        panel.Children.Add(save);
        var apply = new System.Windows.Controls.Button
            { Content = german ? "Übernehmen" : "Apply", IsDefault = true, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        panel.Children.Add(apply);
        var window = new System.Windows.Window
        {
            Title = german ? "Bildübertragung" : "Screen transmission", Width = 380, SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize, Content = panel, ShowInTaskbar = false
        };
        DialogWindows.Prepare(window);
        // Apply closes the dialog with DialogResult true; closing it any other way yields false
        // and changes nothing.
        apply.Click += (_, _) => window.DialogResult = true;
        // The dialog is modal and may stay open a while, so the session and transition state are
        // checked again before applying.
        if (!window.ShowDialog().GetValueOrDefault() || !ReferenceEquals(session, _viewerScreenSettings) || _viewerTransition) return;
        try
        {
            // Saving happens only after a successful apply. An apply failure skips both saving and
            // deleting, and reaches the message box below.
            await session.ApplyAsync((ScreenQualityMode)(quality.SelectedIndex + 1), heights[maximum.SelectedIndex]);
            var path = ScreenSettingsPath;
            ReleaseSecurity.RejectLinks(path);
            if (save.IsChecked == true)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writes session.Current, the settings as the session reports them after applying,
                // rather than the raw dialog values.
                UnattendedAccessProfileStore.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(session.Current));
            }
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("viewer_settings", "apply_failed", exception);
            DesktopMessageBox.Show(this, german ? "Bildeinstellungen konnten nicht übernommen werden." : "Screen settings could not be applied.", "Link2View");
        }
    }

    /// <summary>
    /// Maps each direct, relay, relay-over-TCP and LAN mode to its bridge counterpart. Every other
    /// mode, Auto included, maps to BridgeAuto.
    /// </summary>
    private static ManagedWanTransportMode BridgeTransportMode(ManagedWanTransportMode mode) => mode switch
    {
        ManagedWanTransportMode.DirectApi => ManagedWanTransportMode.BridgeDirect,
        ManagedWanTransportMode.Relay => ManagedWanTransportMode.BridgeRelay,
        ManagedWanTransportMode.RelayTcp => ManagedWanTransportMode.BridgeRelayTcp,
        ManagedWanTransportMode.Lan or ManagedWanTransportMode.LanApi => ManagedWanTransportMode.BridgeLan,
        _ => ManagedWanTransportMode.BridgeAuto
    };

    /// <summary>
    /// Loads the session's status from the broker and refuses the run if the broker's capabilities
    /// differ from those requested. It then runs the status monitor and the channels side by side
    /// on one linked token. Whichever task ends first ends the run and rethrows its failure. The
    /// other task is then cancelled and awaited; cancellations are ignored and other failures from
    /// the join are logged.
    /// </summary>
    private static async Task WithSessionAuthorityAsync(
        BrokerApiClient broker, LeaseCredentials lease, string session, string? grant,
        RemoteCapability capabilities, CancellationToken ct, Func<SessionAuthority, CancellationToken, Task> channels)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var authority = new SessionAuthority(session, capabilities);
        await authority.InitializeAsync(token => broker.GetSessionStatusAsync(lease, session, grant, token), ct).ConfigureAwait(false);
        if (authority.Capabilities != capabilities) throw new ViewerConnectionException(ConnectionFailure.SessionClosed);
        // Capability changes reported while monitoring are accepted without any action here.
        authority.ApplyCapabilitiesAsync = _ => Task.CompletedTask;
        var watch = authority.MonitorAsync(token => broker.GetSessionStatusAsync(lease, session, grant, token), stop.Token);
        var running = channels(authority, stop.Token);
        try { await await Task.WhenAny(watch, running).ConfigureAwait(false); }
        finally { stop.Cancel(); try { await Task.WhenAll(watch, running).ConfigureAwait(false); } catch (OperationCanceledException) { } catch (Exception exception) { ClientDiagnostics.Exception("session_authority", "joined_failure", exception); } }
    }

    /// <summary>
    /// The host variant passes no grant. A missing host broker or lease throws right away, before
    /// any task is created, because this method is not async.
    /// </summary>
    private Task RunHostSessionAsync(Screen screen, string sessionId, RemoteCapability capabilities, CancellationToken ct, bool displaySwitch = false, bool secureAttention = false, bool jrs5Video = false, ManagedTransportAuthenticationContext? authentication = null, bool secureDesktopBridge = false, bool continuity = false, bool textInput = false, bool screenSettings = false, bool jrs5Resize = false)
            => WithSessionAuthorityAsync(_hostBroker ?? throw new InvalidOperationException(), _hostLease ?? throw new InvalidOperationException(), sessionId, null, capabilities, ct,
                (authority, token) => RunHostSessionChannelsAsync(screen, sessionId, capabilities, token, displaySwitch, secureAttention, jrs5Video, authentication, secureDesktopBridge, authority, continuity, textInput, screenSettings, jrs5Resize));

    /// <summary>
    /// Same wrapper on the viewer side, passing the viewer's grant to every status request.
    /// </summary>
    private Task RunViewerAsync(BrokerApiClient broker, LeaseCredentials lease, string sessionId, string grant, RemoteCapability capabilities, DirectTransportSession? directTransport, long generation, CancellationToken ct, bool displaySwitch = false, bool secureAttention = false, bool jrs5Video = false, bool serviceSession = false, Action? userSessionHandoff = null, ManagedTransportAuthenticationContext? authentication = null, bool secureDesktopBridge = false, bool screenSettings = false, bool jrs5Resize = false)
            => WithSessionAuthorityAsync(broker, lease, sessionId, grant, capabilities, ct,
                (authority, token) => RunViewerChannelsAsync(broker, lease, sessionId, grant, capabilities, directTransport, generation, token, displaySwitch, secureAttention, jrs5Video, serviceSession, userSessionHandoff, authentication, secureDesktopBridge, authority, screenSettings, jrs5Resize));

    /// <summary>
    /// Every 2000 ms a visible tray icon is hidden and shown again, which registers it anew. The
    /// counter is decremented before the check, so a start value of 5 toggles on four ticks and
    /// stops on the fifth. Closing or disposal stops the timer at the next tick.
    /// </summary>
    private void InitializeTrayRecovery()
    {
        _trayRecoveryTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        Disposed += (_, _) => { _trayRecoveryTimer?.Dispose(); _trayRecoveryTimer = null; };
        _trayRecoveryTimer.Tick += (_, _) =>
        {
            if (_applicationClosing || IsDisposed || --_trayRecoveryRemaining <= 0)
            {
                _trayRecoveryTimer.Stop();
                return;
            }
            if (_trayIcon.Visible) { _trayIcon.Visible = false; _trayIcon.Visible = true; }
        };
        RestartTrayRecovery();
    }

    /// <summary>
    /// Resets the tick budget and starts the timer. Before InitializeTrayRecovery has created the
    /// timer, only the counter changes.
    /// </summary>
    private void RestartTrayRecovery()
    {
        _trayRecoveryRemaining = TrayRecoveryTicks;
        _trayRecoveryTimer?.Start();
    }

    /// <summary>
    /// The session id is recorded before the current source is cancelled. A tunnel run that
    /// publishes its source later checks this id, so a revoke that arrives early still stops it.
    /// </summary>
    private void CancelHostTunnel(string sessionId)
    {
        Interlocked.Exchange(ref _revokedHostTunnelSession, sessionId);
        // The source may already be disposed by a run that ended, because RunHostTunnelAsync
        // disposes it through using; that case is ignored.
        try { Volatile.Read(ref _hostTunnelCancellation)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Lays out one row with three columns: the start button sized to its content, then the local
    /// and remote port fields sharing the remaining width equally.
    /// </summary>
    private Control BuildTunnelRow()
    {
        var row = new TableLayoutPanel
        {
            Name = "TunnelRow", AutoSize = true, Dock = DockStyle.Top, ColumnCount = 3, RowCount = 1,
            Margin = new Padding(0, 0, 0, 10), BackColor = Color.Transparent
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _tunnelStart.Text = UiLanguage.Text("tunnel.start");
        _tunnelStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _tunnelStart.Margin = new Padding(0, 0, 8, 0);
        // Starting a tunnel runs the operator start with tunnel set.
        _tunnelStart.Click += async (_, _) => await StartOperatorAsync(tunnel: true);
        row.Controls.Add(_tunnelStart, 0, 0);
        row.Controls.Add(new SolvoVexLabeledField(UiLanguage.Text("tunnel.localPort"), _tunnelLocalPort, 32)
        { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) }, 1, 0);
        row.Controls.Add(new SolvoVexLabeledField(UiLanguage.Text("tunnel.remotePort"), _tunnelRemotePort, 32)
        { Dock = DockStyle.Fill, Margin = Padding.Empty }, 2, 0);
        return row;
    }

    /// <summary>
    /// Auto becomes DirectManaged for tunnels; any explicitly chosen mode is kept.
    /// </summary>
    private ManagedWanTransportMode TunnelTransportMode =>
        _managedTransportMode != ManagedWanTransportMode.Auto ? _managedTransportMode : ManagedWanTransportMode.DirectManaged;

    private async Task RunOperatorTunnelAsync(
        BrokerApiClient broker, LeaseCredentials lease, string sessionId, string grant,
        TcpListener listener, int remotePort, long generation, CancellationToken ct,
        ManagedTransportAuthenticationContext? authentication = null)
    {
        // A direct endpoint override forces DirectApi. A null transport becomes an IOException
        // carrying the localized failure text.
        var transport = await ManagedWanSessionFactory.ConnectOperatorAsync(
            broker, lease, sessionId, grant, RemoteCapability.TcpTunnel, ct,
            _operatorDirectEndpointOverride is null ? TunnelTransportMode : ManagedWanTransportMode.DirectApi,
            _allowUntrustedLanCertificate, authentication).ConfigureAwait(false)
            ?? throw new IOException(UiLanguage.Text("tunnel.transportFailed"));
        try
        {
            var session = new TcpTunnelSession(transport.DataTransport);
            // Reads the port actually bound by the listener, so a listener started on port 0 still
            // reports the assigned port.
            var localPort = ((IPEndPoint)listener.LocalEndpoint!).Port;
            // The connected callback comes from the tunnel session. It is marshalled to the UI
            // thread and ignored once the operator workflow generation or token is stale.
            await session.RunAsync(listener, remotePort, () => BeginInvoke(new Action(() =>
            {
                if (IsCurrentOperatorWorkflow(generation, ct))
                    _operatorStatus.Text = UiLanguage.Text("tunnel.connected", localPort, remotePort);
            })), ct).ConfigureAwait(false);
        }
        finally
        {
            if (transport is not null) await transport.DisposeAsync();
        }
    }

    /// <summary>
    /// The tunnel saved as automatic for the target (extended window) runs beside a first viewer
    /// session, over its own AuxiliaryConnection with the viewer's unattended credential, until
    /// the viewer ends; AutomaticTunnelStatus shows it. Without a credential or such a preference
    /// nothing runs, and a failure ends only the tunnel.
    /// </summary>
    private async Task RunAutomaticTunnelAsync(SavedViewerCredential? credential, string target, CancellationToken ct)
    {
        // _autoTunnelStatus reads the captured local through the closure, so each later assignment
        // to status is what the display sees.
        if (credential is null) return;
        var status = "";
        _autoTunnelStatus = () => status;
        try
        {
            if (Distribution.TunnelFor(target) is not { Automatic: true } tunnel) return;
            await using var connection = await AuxiliaryConnection.ConnectAsync(
                _brokerUrl, _allowUntrustedLanCertificate, credential, RemoteCapability.TcpTunnel, ct).ConfigureAwait(false);
            // Listens only on the loopback interface, at the locally saved port.
            var listener = new TcpListener(IPAddress.Loopback, tunnel.LocalPort);
            listener.Start();
            try
            {
                await new TcpTunnelSession(connection.Transport.DataTransport).RunAsync(listener, tunnel.RemotePort,
                    () => status = UiLanguage.Text("tunnel.connected", tunnel.LocalPort, tunnel.RemotePort), ct).ConfigureAwait(false);
            }
            finally { listener.Stop(); }
            // A normal end clears the status.
            status = "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { status = ""; }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("tunnel", "automatic_failed", exception);
            status = UiLanguage.Text("tunnel.transportFailed");
        }
    }

    /// <summary>
    /// Connects the host side of a TCP tunnel and runs it until it ends, a replacement is
    /// requested, or the lifetime is cancelled. It publishes its cancellation source and transport
    /// in shared fields, which CancelHostTunnel and other code read.
    /// </summary>
    private async Task RunHostTunnelAsync(
        BrokerApiClient broker, LeaseCredentials lease, string sessionId, bool unattended, long generation, CancellationToken ct,
        ManagedTransportAuthenticationContext? authentication = null)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Interlocked.Exchange(ref _hostTunnelCancellation, lifetime);
        // Covers a revoke that ran before the source above was published.
        if (Volatile.Read(ref _revokedHostTunnelSession) == sessionId) lifetime.Cancel();
        ManagedWanSession? transport = null;
        Task? running = null;
        Task? replacement = null;
        try
        {
            transport = await ManagedWanSessionFactory.ConnectHostAsync(
                broker, lease, sessionId, RemoteCapability.TcpTunnel, lifetime.Token, TunnelTransportMode,
                _allowUntrustedLanCertificate, authentication).ConfigureAwait(false)
                ?? throw new IOException(UiLanguage.Text("tunnel.transportFailed"));
            // Published so other code can reach the live transport; the finally block clears it
            // only while it is still this run's transport.
            Interlocked.Exchange(ref _activeHostManagedWanSession, transport);
            var session = new TcpTunnelSession(
                transport.DataTransport,
                true,
                async (requested, token) =>
                {
                    // Unattended sessions approve every requested port. Attended ones ask through
                    // ConfirmTunnelPort on the UI thread and show the connected port on approval.
                    var approved = unattended;
                    await InvokeOnUiAsync(() =>
                    {
                        if (!IsCurrentHostWorkflow(generation, token)) return Task.CompletedTask;
                        if (!unattended)
                            approved = ConfirmTunnelPort(requested, token);
                        if (approved) _hostStatus.Text = UiLanguage.Text("tunnel.hostConnected", requested);
                        return Task.CompletedTask;
                    });
                    // A cancellation while the prompt was open denies the request even if it was
                    // approved.
                    return approved && !token.IsCancellationRequested;
                });
            // On the host side there is no listener or callback; the session serves requests that
            // arrive over the transport.
            running = session.RunAsync(null, 0, null, lifetime.Token);
            replacement = WaitForReplacementRequestAsync(lifetime.Token);
            // The first task to finish ends the run, and awaiting its result rethrows any failure.
            await (await Task.WhenAny(running, replacement).ConfigureAwait(false)).ConfigureAwait(false);
        }
        finally
        {
            // Clears the shared source only if it is still this run's, so a newer run's published
            // source stays in place.
            Interlocked.CompareExchange(ref _hostTunnelCancellation, null, lifetime);
            lifetime.Cancel();
            if (running is not null) try { await running.ConfigureAwait(false); } catch { }
            if (replacement is not null) try { await replacement.ConfigureAwait(false); } catch { }
            // Disposes the transport only if this run still owns the active slot, so a transport
            // published by a newer run is never disposed here.
            if (transport is not null && ReferenceEquals(
                Interlocked.CompareExchange(ref _activeHostManagedWanSession, null, transport), transport))
                try { await transport.DisposeAsync().ConfigureAwait(false); } catch { }
            // Runs after the tunnel and transport are down, on every exit path, including
            // failures.
            await StopLateSessionAsync(broker, lease, sessionId).ConfigureAwait(false);
        }
    }
}
