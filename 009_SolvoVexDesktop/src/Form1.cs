/*
 * The main window of a remote-support desktop client. The constructor builds the host and viewer
 * controls and loads the unattended-access profile unless QuickSupport mode is on. It then builds
 * either the WPF adapter or the WinForms layout, wires clicks to async host and viewer operations,
 * installs the keyboard filter and the viewer refresh timer, and picks at most one startup action
 * for Shown. While hosting, two loops poll ObserveConsoleOwnership every 500 ms. One holds a start
 * back until that check turns false. The other watches a host workflow generation, runs the logoff
 * handoff when the check turns true, and then asks for host recovery. The remaining methods build
 * the two-card layout and its header.
 */
#pragma warning disable CA2000
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

using System.Drawing.Imaging;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using ZenvaNix.Realtime.Video;
using JetUpdater;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.ProviderLoading;
using SolvoVex.Localization;
using SolvoVex.Branding;
namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    private readonly UserHostConsolePolicy _consolePolicy = new();
    /// <summary>
    /// Returns only once ObserveConsoleOwnership reports false. Until then it re-applies the
    /// waiting UI on every 500 ms pass: Start disabled, Stop shown and enabled, and the status
    /// text. Cancellation surfaces as OperationCanceledException from the loop check, the delay, or
    /// the final check.
    /// </summary>
    private async Task WaitForOwnConsoleAsync(CancellationToken ct)
    {
        while (ObserveConsoleOwnership())
        {
            ct.ThrowIfCancellationRequested();
            _hostStart.Enabled = false;
            // The wait reads differently from sharing: Stop is shown and the status says what it
            // waits for.
            _hostStop.Enabled = _hostStop.Visible = true;
            _hostStatus.Text = QuickSupportRuntime.Text("Freigabe wartet auf die Rückkehr zur Windows-Konsole.", "Sharing is waiting for this Windows session to return to the console.");
            // ConfigureAwait(true) resumes on the UI context, which the control updates on the
            // next pass need.
            await Task.Delay(500, ct).ConfigureAwait(true);
        }
        // Covers a token cancelled during the last ownership check, so a cancelled wait never
        // returns as if it had succeeded.
        ct.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// Background watcher for one host workflow generation, and it never throws to its caller. It
    /// runs only while that generation is current and an unattended profile is configured. The
    /// first time ObserveConsoleOwnership reports true, it logs, runs the handoff, requests
    /// recovery and stops. Cancellation is swallowed only when ct itself was cancelled, and any
    /// other exception is logged.
    /// </summary>
    private async Task ObserveConsoleOwnershipAsync(long generation, CancellationToken ct)
    {
        try
        {
            while (IsCurrentHostWorkflow(generation, ct) && _unattendedProfile.IsConfigured)
            {
                await Task.Delay(500, ct);
                // Rechecked after the delay because a newer workflow may have replaced this one
                // while it slept.
                if (!IsCurrentHostWorkflow(generation, ct)) break;
                if (!ObserveConsoleOwnership()) continue;
                ClientDiagnostics.Event("host", "console_lease_yield");
                // Reading the field once means the null check and the call below use the same
                // delegate, even if the field changes meanwhile.
                Func<CancellationToken, Task>? handoff; handoff = _hostLogoffHandoff;
                if (handoff is not null)
                {
                    // Cancels on the workflow token or after two seconds, whichever comes first,
                    // so a stuck handoff cannot hold up recovery for long.
                    using var handoffDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    handoffDeadline.CancelAfter(TimeSpan.FromSeconds(2));
                    // A failed or timed-out handoff is only logged, and recovery still proceeds.
                    try { await handoff(handoffDeadline.Token); }
                    catch (Exception ex) { ClientDiagnostics.Exception("host", "console_handoff_failed", ex); }
                }
                // The generation check stops a stale watcher from recovering a workflow that has
                // already been replaced.
                if (IsCurrentHostWorkflow(generation, ct)) RequestHostRecovery(generation);
                break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { ClientDiagnostics.Exception("host", "console_observation_failed", ex); }
    }

    private readonly TextBox _hostCode;
    private readonly Label _hostLanAddress;
    private readonly SolvoVexIconButton _copyHostCode;
    private readonly Label _hostStatus;
    private readonly Label _hostPerformanceStatus;
    private readonly ComboBox _screenPicker;
    private readonly ComboBox _qualityPicker;
    private readonly SolvoVexButton _hostStart;
    private readonly SolvoVexButton _hostStop;
    private readonly SolvoVexButton _controlStop;
    private readonly SolvoVexButton _dataStop;
    private readonly TextBox _operatorCode;
    private readonly SolvoVexButton _operatorRequest;
    private readonly SolvoVexButton _operatorStop;
    private readonly SolvoVexListView _savedConnections;
    private readonly SolvoVexIconButton _addSavedConnection;
    private readonly SolvoVexIconButton _editSavedConnection;
    private readonly SolvoVexIconButton _removeSavedConnection;
    private readonly SolvoVexButton _fullscreen;
    private readonly SolvoVexIconButton _mediaSettings;
    private readonly Label _operatorStatus;
    private readonly Label _performanceStatus;
    private readonly FocusablePictureBox _viewer;
    private readonly NotifyIcon _trayIcon;
    private readonly ToolTip _mainToolTip;

    /// <summary>
    /// In the auto-start path, a non-null value after StartHostAsync is taken to mean hosting
    /// started before the window hides to the tray.
    /// </summary>
    private CancellationTokenSource? _hostCancellation;
    /// <summary>
    /// Starts completed, so awaiting it before any cleanup has been queued returns at once.
    /// </summary>
    private Task _pendingHostCleanup = Task.CompletedTask;
    private readonly bool _autoStartHost;
    private readonly bool _startInTray;
    /// <summary>
    /// A replaceable factory whose default tries to listen on DirectProtocol.DefaultPort; a null
    /// result means no listener was started.
    /// </summary>
    private Func<DirectHostListener?> _createDirectHostListener = () => DirectHostListener.TryStart(DirectProtocol.DefaultPort);
    /// <summary>
    /// Viewer transport display begins as building and negotiating, with mode unknown and a
    /// goldenrod colour, until a transport is reported.
    /// </summary>
    private string _viewerTransportText = SolvoVex.Localization.UiLanguage.Text("desktop.transportBuilding");
    private string _viewerTransportDetails = SolvoVex.Localization.UiLanguage.Text("desktop.transportNegotiating");
    private string _viewerTransportMode = "unknown";
    private Color _viewerTransportColor = Color.Goldenrod;
    /// <summary>
    /// Ordinal comparison makes request matching exact and case-sensitive.
    /// </summary>
    private readonly HashSet<string> _seenRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// A replaceable exit confirmation whose Yes/No dialog defaults to the second button (No), so
    /// pressing Enter does not confirm.
    /// </summary>
    private Func<IWin32Window, DialogResult> _confirmViewerExit = owner => Wpf.DesktopMessageBox.Show(owner, UiLanguage.Text("desktop.exitQuestion"), "Link2View", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
    private readonly string _brokerUrl;
    private readonly bool _allowUntrustedLanCertificate;
    private readonly RemoteFramebuffer _remoteFramebuffer = new();
    private VideoMetricsRecorder? _rfvPresentationMetrics = new VideoMetricsRecorder(2048);
    private readonly SessionMediaCaptureController _viewerMediaCapture = new();
    private readonly WebRtcEvaluationMode _webRtcMode;
    private readonly ManagedWanTransportMode _managedTransportMode;
    /// <summary>
    /// QuickSupport uses the default broker with the other settings off or null instead of loading
    /// stored settings.
    /// </summary>
    private ClientSettings _clientSettings = QuickSupportRuntime.Enabled
        ? new ClientSettings(ClientSettings.DefaultBrokerUrl, false, null, null, null)
        : ClientSettings.Load();
    /// <summary>
    /// Assigned to ShowMediaLocationDialog in the constructor and kept as a delegate so it can be
    /// replaced.
    /// </summary>
    private Func<IWin32Window, string, string, MediaLocationChoice> _chooseMediaLocation;
    private readonly SessionPerformanceMetrics _performance = new();
    private readonly ViewerClickDiagnostics _clickDiagnostics = new();
    /// <summary>
    /// A 16 ms interval gives about 62 ticks per second; each tick flushes the pending viewer
    /// refresh and then handles clipboard ownership.
    /// </summary>
    private readonly System.Windows.Forms.Timer _viewerRefreshTimer = new() { Interval = 16 };
    private readonly NativeVideoRuntimeGate _nativeVideoGate = NativeVideoRuntimeGate.Evaluate();
    /// <summary>
    /// Elevation is read once at construction and not rechecked.
    /// </summary>
    private readonly bool _isElevated = HostElevation.IsElevated;
    private readonly RemoteKeyboardMessageFilter _remoteKeyboardFilter;
    private readonly UnattendedAccessProfileStore _unattendedProfileStore = new();
    private readonly PersistentDeviceIdentityStore _persistentDeviceIdentityStore = new();
    private readonly ViewerCredentialStore _viewerCredentialStore = new();
    private readonly ViewerConnectionProfileStore _viewerConnectionProfileStore = new();
    /// <summary>
    /// Stays Disabled in QuickSupport mode, because the constructor then skips
    /// LoadUnattendedAccessProfile.
    /// </summary>
    private UnattendedAccessProfile _unattendedProfile = UnattendedAccessProfile.Disabled;
    /// <summary>
    /// When set, the Load handler shows the blocked-configuration status ahead of any other host
    /// status.
    /// </summary>
    private string? _unattendedProfileError;
    /// <summary>
    /// Cleared whenever the main window is deactivated and by the disarm handlers attached in the
    /// constructor.
    /// </summary>
    private bool _viewerKeyboardArmed;
    private readonly SolvoVexIconButton _deviceDirectory = new("\uE968") { Name = "ViewerDeviceDirectoryButton" };
    /// <summary>
    /// An initial and maximum count of one allows a single device-directory sync at a time.
    /// </summary>
    private readonly SemaphoreSlim _directorySyncGate = new(1, 1);
    /// <summary>
    /// Concurrent dictionaries keyed by string hold the cancellation sources and tasks of auxiliary
    /// hosts, so they can be touched from several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _auxiliaryHosts = new();
    private readonly ConcurrentDictionary<string, Task> _auxiliaryTasks = new();
    private Func<string> _autoTunnelStatus = () => "";
    /// <summary>
    /// Null means no handoff; the console watcher calls it under a two-second deadline before
    /// requesting recovery.
    /// </summary>
    private Func<CancellationToken, Task>? _hostLogoffHandoff;
    private readonly CancellationTokenSource _processChannelLifetime = new();
    /// <summary>
    /// Starts completed so code awaiting recovery before any has run does not block.
    /// </summary>
    private Task _hostRecoveryTask = Task.CompletedTask;
    private CancellationTokenSource? _hostRecoveryCancellation;
    private bool _hostSessionEnding;
    private QuickSupportIdentity? _quickSupportIdentity;
    private CancellationTokenSource? _hostTunnelCancellation;
    private string? _revokedHostTunnelSession;
    private PersistentDeviceIdentityMetadata? _persistentDeviceIdentity;
    private HostServiceDelegationCertificate? _prelogonCertificate;
    /// <summary>
    /// The data-session panels, made on first use: the host's, the viewer's, and the viewer's file
    /// manager.
    /// </summary>
    private SessionToolsPanel? _hostTools;
    private SessionToolsPanel? _operatorTools;
    private FileManagerPanel? _fileManager;
    private long _operatorWorkflowGeneration;
    // Viewer presentation: the last presented RFV surface (epoch and sequence), the local numbering
    // of the uploaded surfaces, the JRS5 bitmap drawn into, the refresh the timer owes, and the last
    // image kept across a reconnect.
    private ulong _rfvPresentationEpoch;
    private ulong _rfvPresentationSequence;
    private long _rfvLocalGeneration;
    private long _rfvLocalSequence;
    private long _rfvPendingReceivedAt;
    private System.Drawing.Bitmap? _jrs5PresentationBitmap;
    private System.Drawing.Bitmap? _retainedViewerImage;
    private Rectangle _viewerDirtyBounds;
    private bool _viewerRefreshPending;
    private bool _viewerFullRefresh;
    private bool _viewerNewImageSeen;
    private bool _viewerViewDirect;
    private bool _viewerDisconnectConfirmed;
    private bool _mainMinimizedForViewer;
    private bool _hostRecordingRequested;
    private Label? _viewerEvaluationStatus;
    private int _lastNormalizedX;
    private int _lastNormalizedY;
    private long _lastMouseMoveTicks;
    // The viewer's tool windows (WinForms and WPF) and the runs that fill them, one at a time.
    private Form? _fileManagerWindow;
    private HostInformationWindow? _hostInformationWindow;
    private SolvoVexNetworkSearchWindow? _networkSearchWindow;
    private Wpf.FileManagerWindow? _wpfFiles;
    private Wpf.ReportWindow? _wpfInformation;
    private Wpf.NetworkSearchWindow? _wpfNetwork;
    private bool _closingWpfFiles;
    private int _hostInformationRequestRunning;
    private int _networkSearchRunning;
    private CompatibleRemoteClient? _compatibleClient;
    private CompatibleViewerWindow? _compatibleWindow;
    private Action<string, long> _hostTransferSpaceCheck = FileSystemSessionService.EnsureFreeSpace;
    private readonly SolvoVexButton _tunnelStart = new(SolvoVexButtonStyle.Secondary) { Name = "TunnelStartButton" };
    /// <summary>
    /// The numeric range 1–65535 matches the valid TCP port range.
    /// </summary>
    private readonly NumericUpDown _tunnelLocalPort = new() { Name = "TunnelLocalPort", Minimum = 1, Maximum = 65535, Value = 11433, Dock = DockStyle.Fill };
    private readonly NumericUpDown _tunnelRemotePort = new() { Name = "TunnelRemotePort", Minimum = 1, Maximum = 65535, Value = 1433, Dock = DockStyle.Fill };
    private readonly UpdateAdmission _updateAdmission = new();
    /// <summary>
    /// WPF shell text copies of the WinForms tunnel port defaults.
    /// </summary>
    private string _wpfLocalPort = "11433", _wpfRemotePort = "1433";
    /// <summary>
    /// Empty means no WPF window bounds have been saved yet.
    /// </summary>
    private System.Windows.Rect _wpfBounds = System.Windows.Rect.Empty;
    private System.Windows.WindowState _wpfWindowState;
    private Wpf.MainWindow? _wpfWindow;
    private bool _usesWpfShell;
    private bool _wpfStarted;
    private Task? _wpfStop;
    private ViewerConnectionProfile? _wpfSelectedConnection;
    private Control[]? _wpfAdapterControls;
    /// <summary>
    /// Set once teardown begins; timers, refreshes and recovery read it from any thread.
    /// </summary>
    private volatile bool _applicationClosing;
    private bool _exitRequestedFromTray;
    private ToolStripMenuItem? _trayIdItem;
    private ToolStripMenuItem? _trayLanItem;
    private ToolStripMenuItem? _trayJobs;
    private System.Windows.Forms.Timer? _trayRecoveryTimer;
    /// <summary>
    /// Counts down from TrayRecoveryTicks during a tray recovery.
    /// </summary>
    private int _trayRecoveryRemaining;
    /// <summary>The timer ticks each tray recovery counts down from (two seconds apart).</summary>
    private const int TrayRecoveryTicks = 20;

    /// <summary>
    /// Public entry that forwards every flag, with WebRTC evaluation disabled, the ZenvaNix
    /// realtime-media-preferred managed transport, and the WinForms shell.
    /// </summary>
    public Form1(bool reliabilityMode = false, bool motionMode = false, bool autoStartHost = false, bool startInTray = false, string? brokerUrlOverride = null, bool allowUnsafePrivateLanTest = false)
        : this(reliabilityMode, motionMode, autoStartHost, startInTray, brokerUrlOverride, allowUnsafePrivateLanTest, WebRtcEvaluationMode.Disabled, ManagedWanTransportMode.ZenvaNixRealtimeMediaPreferred) { }

    /// <summary>
    /// Controls are created first because the layout builders, the tray setup and the event wiring
    /// below all reference them.
    /// </summary>
    internal Form1(bool reliabilityMode, bool motionMode, bool autoStartHost, bool startInTray, string? brokerUrlOverride, bool allowUnsafePrivateLanTest, WebRtcEvaluationMode webRtcMode, ManagedWanTransportMode managedTransportMode, bool wpfShell = false)
    {
        _hostCode = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, ShortcutsEnabled = true, TabStop = true, Text = UiLanguage.Text("desktop.notStarted") };
        _hostLanAddress = new Label { AutoSize = true, ForeColor = SolvoVexTheme.TextSecondary, Text = "" };
        // Copy stays disabled until there is a host code to copy.
        _copyHostCode = new SolvoVexIconButton("\uE8C8"); _copyHostCode.Enabled = false;
        _hostStatus = new Label { AutoSize = true, Text = UiLanguage.Text("desktop.hostInactive") };
        _hostPerformanceStatus = new Label { AutoSize = true, Text = "" };
        _screenPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
        _qualityPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        _hostStart = new SolvoVexButton(SolvoVexButtonStyle.Primary) { Text = "Host starten" };
        _hostStop = new SolvoVexButton(SolvoVexButtonStyle.Danger) { Text = "Freigabe beenden", Enabled = false };
        _controlStop = new SolvoVexButton(SolvoVexButtonStyle.Danger) { Text = "Steuerung sofort stoppen", Enabled = false };
        _dataStop = new SolvoVexButton(SolvoVexButtonStyle.Secondary) { Text = "Datenaustausch stoppen", Enabled = false };
        _operatorCode = new TextBox { Width = 260, CharacterCasing = CharacterCasing.Upper };
        _operatorRequest = new SolvoVexButton(SolvoVexButtonStyle.Primary) { Text = "Verbinden" };
        _operatorStop = new SolvoVexButton(SolvoVexButtonStyle.Danger) { Text = "Trennen", Enabled = false };
        _savedConnections = new SolvoVexListView { Name = "ViewerSavedConnectionsList", View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Width = 450, Height = 190 };
        _addSavedConnection = new SolvoVexIconButton("\uE710") { Name = "ViewerSavedConnectionAddButton" }; _editSavedConnection = new SolvoVexIconButton("\uE70F") { Name = "ViewerSavedConnectionEditButton", Enabled = false }; _removeSavedConnection = new SolvoVexIconButton("\uE74D") { Name = "ViewerSavedConnectionRemoveButton", Enabled = false };
        _fullscreen = new SolvoVexButton(SolvoVexButtonStyle.Secondary) { Text = "Viewer-Vollbild (F11)", Enabled = false, AccessibleDescription = "Öffnet ausschließlich die lokale Viewer-Anzeige im Vollbild." };
        _mediaSettings = new SolvoVexIconButton("\uE713") { Name = "MainSettingsButton" };
        _operatorStatus = new Label { AutoSize = true, Text = SolvoVex.Localization.UiLanguage.Text("desktop.operatorReady") };
        _performanceStatus = new Label { AutoSize = true, Text = "" };
        // The lambda is evaluated on each query, so pointer control is offered only while an input
        // transmitter exists.
        _viewer = new FocusablePictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.Black, TabStop = true, CanControlPointer = () => _inputTransmitter is not null };
        _trayIcon = new NotifyIcon { Text = "Link2View" };
        _mainToolTip = new ToolTip { ShowAlways = true };
        _chooseMediaLocation = ShowMediaLocationDialog;
        // Paired with ResumeLayout at the end of the constructor, so layout runs once after all
        // controls and sizes are set.
        SuspendLayout();
        _autoStartHost = autoStartHost;
        _startInTray = startInTray;
        _remoteKeyboardFilter = new RemoteKeyboardMessageFilter(HandleRemoteKeyboardMessage);
        Text = "Link2View – Sicher helfen. Einfach verbinden.";
        Icon = ProductIcon.Shared;
        SolvoVexTheme.ApplyWindow(this);
        DoubleBuffered = true;
        Width = 1240;
        Height = 824;
        MinimumSize = new Size(640, 480); StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
        // A null, empty or whitespace override falls back to the default broker URL.
        _brokerUrl = string.IsNullOrWhiteSpace(brokerUrlOverride) ? ClientSettings.DefaultBrokerUrl : brokerUrlOverride;
        _allowUntrustedLanCertificate = allowUnsafePrivateLanTest;
        _webRtcMode = webRtcMode;
        _managedTransportMode = managedTransportMode;
        if (!QuickSupportRuntime.Enabled)
        {
            LoadUnattendedAccessProfile();
        }
        // Only the WinForms path calls BuildLayout, which registers the Load handler that fills
        // screens, saved connections and the initial host status.
        if (wpfShell)
        {
            InitializeWpfAdapter();
        }
        else
        {
            BuildLayout();
        }
        // Tray and language setup run after either shell is built, so they can reach controls
        // created by both paths.
        InitializeTray();
        ApplyLanguage();
        _hostStart.Click += async (_, _) => await StartHostAsync();
        _hostStop.Click += async (_, _) => await StopHostAsync();
        _controlStop.Click += async (_, _) => await RevokeControlAsync();
        _dataStop.Click += async (_, _) => await RevokeDataAsync();
        _operatorRequest.Click += async (_, _) => await StartOperatorAsync(false);
        _operatorStop.Click += async (_, _) => await RequestOperatorStopAsync();
        _mediaSettings.Click += async (_, _) => await OpenMediaSettingsAsync();
        KeyDown += MainWindowKeyDown; KeyUp += MainWindowKeyUp;
        _copyHostCode.Click += (_, _) => CopyHostCode();
        _hostCode.MouseClick += (_, _) => _hostCode.SelectAll();
        _operatorCode.TextChanged += OperatorCodeTextChanged;
        _savedConnections.SelectedIndexChanged += (_, _) => SelectViewerConnectionProfile();
        _savedConnections.DoubleClick += async (_, _) => await ConnectSelectedViewerConnectionProfileAsync();
        _savedConnections.KeyDown += SavedConnectionsKeyDown;
        _addSavedConnection.Click += (_, _) => AddViewerConnectionProfile();
        _deviceDirectory.Click += async (_, _) => await OpenDeviceDirectoryAsync();
        _editSavedConnection.Click += (_, _) => EditViewerConnectionProfile();
        _removeSavedConnection.Click += (_, _) => RemoveViewerConnectionProfile();
        // An application message filter sees this thread's messages before they are dispatched, so
        // remote keyboard handling gets first look.
        Application.AddMessageFilter(_remoteKeyboardFilter);
        AttachViewerKeyboardDisarmHandlers(this);
        Deactivate += (_, _) => _viewerKeyboardArmed = false;
        // Order per tick: repaint pending viewer changes, update clipboard ownership, then apply
        // any pending clipboard content.
        _viewerRefreshTimer.Tick += (_, _) => { FlushViewerRefresh(); UpdateViewerClipboardOwnership(); ApplyPendingViewerClipboardIfActive(); };
        FormClosing += MainFormClosing;
        ClientDiagnostics.Event("ui", "form_created", ("diagnostics_folder", "local_app_data"));
        // Focus moves to the viewer code only for an interactive start. BeginInvoke defers this
        // until after Shown completes, and Select(0, 0) leaves the read-only host code box without
        // a selection.
        if (!_autoStartHost && !_startInTray)
        {
            Shown += (_, _) => BeginInvoke(() =>
            {
                _operatorCode.Focus();
                _hostCode.Select(0, 0);
            });
        }

        // The else-if chain makes the startup modes exclusive, in the order reliability, motion,
        // auto-start host, tray-only.
        if (reliabilityMode)
        {
            Shown += async (_, _) => await RunReliabilityModeAsync();
        }
        else if (motionMode)
        {
            Shown += async (_, _) => await RunMotionModeAsync();
        }
        else if (_autoStartHost)
        {
            Shown += async (_, _) =>
            {
                await StartHostAsync();
                // Hides to the tray only if the start actually produced a host cancellation
                // source; otherwise the window stays visible.
                if (_hostCancellation is not null && _startInTray) HideHostToTray();
            };
        }
        else if (_startInTray)
        {
            Shown += (_, _) => HideHostToTray();
        }
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Builds the WinForms shell: the host card and viewer card sit in a 50% / 12 px / 50% table.
    /// For example, a table 1224 px wide loses 24 px to padding and 12 px to the gap, leaving 594
    /// px per card. The header and table go on a canvas inside the main viewport. Data that needs a
    /// live form is filled in on Load.
    /// </summary>
    private void BuildLayout()
    {
        SuspendLayout();

        ConfigureActions();
        _operatorCode.BorderStyle = BorderStyle.None;
        _operatorCode.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        _screenPicker.Font = new Font("Segoe UI", 10);
        _qualityPicker.Font = new Font("Segoe UI", 10);
        _qualityPicker.Items.AddRange(new object[]
        {
            new QualityChoice("Automatisch (empfohlen)", ScreenQualityMode.Automatic), new QualityChoice("Scharf – Text und Programmcode", ScreenQualityMode.Sharp),
            new QualityChoice("Ausgewogen", ScreenQualityMode.Balanced), new QualityChoice("Schnell – viel Bewegung", ScreenQualityMode.Fast)
        });
        // Index 0 selects Automatic, the first entry added above.
        _qualityPicker.SelectedIndex = 0;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = SolvoVexTheme.AppBackground, ColumnCount = 3, RowCount = 1,
            Padding = new Padding(12), Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.Controls.Add(BuildHostCard(), 0, 0);
        root.Controls.Add(BuildOperatorCard(), 2, 0);

        var layoutCanvas = new Panel
        {
            Name = "MainLayoutCanvas", MinimumSize = new Size(984, 680),
            Size = new Size(1224, 786), Margin = Padding.Empty
        };
        layoutCanvas.Controls.Add(root);
        layoutCanvas.Controls.Add(BuildHeader());
        Controls.Add(new SolvoVexMainViewport(layoutCanvas)
        {
            Dock = DockStyle.Fill
        });
        // Keeps the saved-connection columns fitted to the list whenever the window is resized.
        SizeChanged += (_, _) => ResizeSavedConnectionColumns();

        ResumeLayout(performLayout: true);
        Load += (_, _) =>
        {
            RefreshScreens();
            if (!QuickSupportRuntime.Enabled) RefreshViewerConnectionProfiles();
            ResizeSavedConnectionColumns();
            _mainToolTip.SetToolTip(_screenPicker, UiLanguage.Text("desktop.screen"));
            // Status precedence: a profile error first, then a configured profile, then elevation;
            // otherwise the constructor's inactive text stays.
            if (_unattendedProfileError is not null) _hostStatus.Text = UiLanguage.Text("desktop.unattendedConfigBlocked");
            else if (_unattendedProfile.IsConfigured) _hostStatus.Text = UiLanguage.Text("desktop.hostInactiveConfigured");
            else if (_isElevated) _hostStatus.Text = UiLanguage.Text("desktop.hostInactiveAdmin");
            if (!_autoStartHost && !_startInTray) _operatorCode.Focus();
        };
    }

    /// <summary>
    /// Sets accessible names and hides the stop, control-stop, data-stop, viewer-stop and
    /// fullscreen buttons until a session shows them.
    /// </summary>
    private void ConfigureActions()
    {
        _mediaSettings.AccessibleName = "Einstellungen öffnen";
        _copyHostCode.AccessibleName = "ID kopieren";
        _mainToolTip.SetToolTip(_copyHostCode, "ID kopieren");
        _hostStop.Visible = _controlStop.Visible = _dataStop.Visible = false;
        _operatorStop.Visible = _fullscreen.Visible = false;
    }

    /// <summary>
    /// Header table with three columns: the brand fills the remaining width, the trust pill sizes
    /// to its text, and the settings button gets a fixed 50 px.
    /// </summary>
    private Panel BuildHeader()
    {
        var header = new SolvoVexHeaderPanel
        {
            Height = 80, Padding = new Padding(20, 12, 20, 10)
        };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var brand = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty };
        brand.Controls.Add(new SolvoVexBrandMark());
        var brandText = new TableLayoutPanel { AutoSize = true, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 1, 0, 0) };
        brandText.Controls.Add(new Label { Text = "Link2View", AutoSize = true, ForeColor = SolvoVexTheme.TextPrimary, Font = new Font("Segoe UI", 18, FontStyle.Bold), Margin = Padding.Empty }, 0, 0);
        brandText.Controls.Add(new Label { Text = "Sicher helfen. Einfach verbinden.", AutoSize = true, ForeColor = SolvoVexTheme.TextSecondary, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 1, 0, 0) }, 0, 1);
        brand.Controls.Add(brandText);
        var trust = new SolvoVexPill { Text = UiLanguage.Text("desktop.secureByDesign") };
        _mainToolTip.SetToolTip(_mediaSettings, "Einstellungen öffnen");

        table.Controls.Add(brand, 0, 0);
        table.Controls.Add(trust, 1, 0);
        table.Controls.Add(_mediaSettings, 2, 0);
        header.Controls.Add(table);
        return header;
    }
}
