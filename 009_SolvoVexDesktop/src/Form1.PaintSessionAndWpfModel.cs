/*
 * Two nested parts of Form1 live here. The paint session reads acknowledgement packets from a
 * channel and handles them one at a time under _serialization. It sends each one the presentation
 * state still accepts, then confirms it on the UI thread. Confirming marks the session presented,
 * passes on any held secure-attention availability packet and may resume input. WpfMainModel
 * exposes the owner's WinForms control text and enabled flags as bindable properties and commands.
 * A 150 ms background dispatcher timer and every finished command call Refresh, which raises
 * PropertyChanged only for values that differ from its last snapshot.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Windows.Threading;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using ICommand = System.Windows.Input.ICommand;
using ListViewItem = System.Windows.Forms.ListViewItem;


namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    private sealed partial class ServiceViewerPaintSession : IAsyncDisposable
    {
        /// <summary>
        /// Does nothing once the session is cancelled or when the state does not record the
        /// acknowledgement as sent. Otherwise a held availability packet is delivered before the
        /// presented sequence is reported.
        /// </summary>
        private void ConfirmPresentation(ViewVideoControlPacket ack) {
            if (Token.IsCancellationRequested || !_state.Sent(ack)) return;
            // The pending packet is cleared before Receive runs, so it is delivered at most once.
            HasPresented = true; _owner.ConfirmFreshViewerPaint(); if (_pendingAvailability is not null) { SecureAttentionPacket availability = _pendingAvailability; _pendingAvailability = null; SecureAttention?.Receive(availability); }
            // The checked conversion throws OverflowException instead of wrapping if LastSequence
            // does not fit a long.
            SecureAttention?.Presented(checked((long)ack.LastSequence));
            // Input resumes only when control is available and no secure-attention sequence is
            // pending.
            if (_controlAvailable && !_sasPending) _input?.ResumeAfterDisplaySwitch();
        }
        /// <summary>
        /// Cancelling first ends the sender loop, and awaiting it before disposing _serialization
        /// keeps the loop from releasing a disposed semaphore. The owner's reference is cleared
        /// only if it still points at this session, so a newer session stays registered.
        /// </summary>
        public async ValueTask DisposeAsync() { _lifetime.Cancel(); await _sender.ConfigureAwait(false); if (ReferenceEquals(_owner._serviceViewerPresentation, this)) _owner._serviceViewerPresentation = null; _lifetime.Dispose(); _serialization.Dispose(); }
        /// <summary>
        /// Wraps the synchronous RevokeControl in an already completed Task.
        /// </summary>
        private Task RevokeControlAsync() { RevokeControl(); return Task.CompletedTask; }
        /// <summary>
        /// Sends the newest paint acknowledgement the presentation state still accepts, then
        /// confirms it on the UI thread. A send failure ends the session with Failure set.
        /// </summary>
        private async Task SendAsync()
        {
            try
            {
                // The loop ends when the channel completes, or through OperationCanceledException
                // when Token is cancelled.
                await foreach (var ack in _acks.Reader.ReadAllAsync(Token).ConfigureAwait(false))
                {
                    await _serialization.WaitAsync(Token).ConfigureAwait(false);
                    try
                    {
                        // A skipped acknowledgement still passes through finally, so the semaphore
                        // is released for it as well.
                        if (!_state.CanSend(ack)) continue;
                        await _send(ack.Encode(), Token).ConfigureAwait(false);
                        // Waiting for the UI confirmation before taking the next acknowledgement
                        // keeps confirmations in send order.
                        await _owner.InvokeOnUiAsync(() => { ConfirmPresentation(ack); return Task.CompletedTask; }).ConfigureAwait(false);
                    }
                    finally { _serialization.Release(); }
                }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Failure is set before _lifetime is cancelled, so code reacting to cancellation
                // can already read the cause.
                Failure = exception;
                ClientDiagnostics.Exception("service_viewer", "acknowledgement_failed", exception);
                _lifetime.Cancel();
            }
        }
        /// <summary>The first frame of the service session arrived.</summary>
        public void ReportFirstFrame() => ClientDiagnostics.Event("service_viewer", "first_frame", ("presented", HasPresented));
    }
    /// <summary>
    /// Bindable view model that forwards reads and writes to Form1's controls instead of keeping
    /// its own copy of the state.
    /// </summary>
    internal sealed class WpfMainModel : INotifyPropertyChanged, IDisposable
    {
        private readonly Form1 _owner; private readonly List<UiCommand> _commands = [];
        /// <summary>
        /// _snapshot holds the last value published for each property name and is compared
        /// ordinally. It lets Refresh raise only real changes.
        /// </summary>
        private readonly Dictionary<string, object?> _snapshot = new(StringComparer.Ordinal); private readonly DispatcherTimer _timer;
        public event PropertyChangedEventHandler? PropertyChanged;
        public ObservableCollection<string> Screens { get; } = [];
        public ObservableCollection<string> Qualities { get; } = [];
        public ObservableCollection<ViewerConnectionProfile> SavedConnections { get; } = [];
        public WpfMainModel(Form1 owner)
        {
            // Each command's enabled predicate reads the matching WinForms control's Enabled flag,
            // so WPF buttons follow the form's state.
            _owner = owner; StartHost = Action(owner.StartHostAsync, () => owner._hostStart.Enabled); StopHost = Action(owner.StopHostAsync, () => owner._hostStop.Enabled);
            // In split viewer mode the revoke goes to the host process as a command rather than
            // being handled locally.
            StopControl = Action(() => owner._isSplitViewer ? owner.SendHostCommandAsync(HostProcessCommand.RevokeControl) : owner.RevokeControlAsync(), () => owner._controlStop.Enabled);
            StopData = Action(() => owner._isSplitViewer ? owner.SendHostCommandAsync(HostProcessCommand.RevokeData) : owner.RevokeDataAsync(), () => owner._dataStop.Enabled);
            Connect = Action(() => owner.StartOperatorAsync(false), () => owner._operatorRequest.Enabled);
            Disconnect = Action(owner.RequestOperatorStopAsync, () => owner._operatorStop.Enabled);
            // StartTunnel also needs both port strings to be valid, which is why the port setters
            // refresh every command.
            StartTunnel = Action(StartTunnelAsync, () => owner._tunnelStart.Enabled && PortsValid);
            Settings = Action(owner.OpenMediaSettingsAsync); Extended = Sync(owner.OpenExtended); Directory = Action(owner.OpenDeviceDirectoryAsync); Company = Action(owner.OpenCompanyAsync);
            CopyId = Sync(owner.CopyHostCode, () => owner._copyHostCode.Enabled);
            Add = Sync(owner.AddViewerConnectionProfile); Edit = Sync(owner.EditViewerConnectionProfile, () => SelectedConnection is not null); Remove = Sync(owner.RemoveViewerConnectionProfile, () => SelectedConnection is not null);
            // Refresh runs once before the timer starts, so the snapshot is filled and every
            // property is announced right away.
            Refresh(); _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) }; _timer.Tick += Tick; _timer.Start();
        }
        /// <summary>
        /// Every command is registered in _commands so RefreshCommands reaches it. Refresh runs
        /// after the action completes, but is skipped if the awaited action throws.
        /// </summary>
        private UiCommand Action(Func<Task> action, Func<bool>? enabled = null) { UiCommand command = new(async () => { await action(); Refresh(); }, enabled); _commands.Add(command); return command; }
        private UiCommand Sync(Action action, Func<bool>? enabled = null) => Action(() => { action(); return Task.CompletedTask; }, enabled);
        public ICommand StartHost { get; }
        public ICommand StopHost { get; }
        public ICommand StopControl { get; }
        public ICommand StopData { get; }
        public ICommand Connect { get; }
        public ICommand Disconnect { get; }
        public ICommand StartTunnel { get; }
        public ICommand Settings { get; }
        public ICommand Extended { get; }
        public string JobsStatus => _owner._distribution?.Status ?? UiLanguage.Text("extended.noJobs");
        public string AutomaticTunnelStatus => _owner._autoTunnelStatus();
        public ICommand Directory { get; }
        public ICommand Company { get; }
        public ICommand CopyId { get; }
        public ICommand Add { get; }
        public ICommand Edit { get; }
        public ICommand Remove { get; }
        public string HostCode => _owner._hostCode.Text;
        /// <summary>
        /// The password is shown only while a host lease exists, otherwise an empty string.
        /// </summary>
        public string QuickSupportPassword => _owner._hostLease is null ? "" : _owner._quickSupportIdentity?.Password ?? "";
        public string LanAddress => _owner._hostLanAddress.Text;
        public string HostStatus => _owner._hostStatus.Text;
        public string HostPerformance => _owner._hostPerformanceStatus.Text;
        public string OperatorStatus => _owner._operatorStatus.Text;
        public string Performance => _owner._performanceStatus.Text;
        public string SecurityTitle => UiLanguage.Text(_owner._isElevated ? "desktop.adminActive" : "desktop.secureByDesign");
        public bool CanStartHost => _owner._hostStart.Enabled;
        public bool CanConnect => _owner._operatorRequest.Enabled;
        public bool HostActive => _owner._hostStop.Enabled;
        public bool OperatorActive => _owner._operatorStop.Enabled;
        public bool CanStopControl => _owner._controlStop.Enabled;
        public bool CanStopData => _owner._dataStop.Enabled;
        public string Target { get => _owner._operatorCode.Text; set { _owner._operatorCode.Text = value; Changed(nameof(Target)); } }
        public string LocalPort { get => _owner._wpfLocalPort; set { _owner._wpfLocalPort = value; Changed(nameof(LocalPort)); RefreshCommands(); } }
        public string RemotePort { get => _owner._wpfRemotePort; set { _owner._wpfRemotePort = value; Changed(nameof(RemotePort)); RefreshCommands(); } }
        /// <summary>
        /// Each port must parse and fall within 1..65535. For example "8080" and "0" fail because
        /// the remote value is 0, and "65536" fails too.
        /// </summary>
        private bool PortsValid => int.TryParse(LocalPort, out int local) && local is > 0 and <= 65535 && int.TryParse(RemotePort, out int remote) && remote is > 0 and <= 65535;
        private Task StartTunnelAsync()
        {
            if (!PortsValid) return Task.CompletedTask;
            // These parses cannot fail because PortsValid was just checked.
            _owner._tunnelLocalPort.Value = int.Parse(LocalPort);
            _owner._tunnelRemotePort.Value = int.Parse(RemotePort);
            return _owner.StartOperatorAsync(true);
        }
        /// <summary>
        /// Out-of-range values such as -1 are ignored. The setter raises no change itself, and the
        /// next Refresh publishes the picker's index.
        /// </summary>
        public int ScreenIndex { get => _owner._screenPicker.SelectedIndex; set { if (value >= 0 && value < _owner._screenPicker.Items.Count) _owner._screenPicker.SelectedIndex = value; } }
        public int QualityIndex { get => _owner._qualityPicker.SelectedIndex; set { if (value >= 0 && value < _owner._qualityPicker.Items.Count) _owner._qualityPicker.SelectedIndex = value; } }
        public ViewerConnectionProfile? SelectedConnection
        {
            get => _owner.SelectedViewerConnectionProfile();
            set
            {
                _owner._wpfSelectedConnection = value;
                // Items are matched by ProfileId. A null value leaves no item selected.
                foreach (ListViewItem item in _owner._savedConnections.Items) item.Selected = item.Tag is ViewerConnectionProfile profile && profile.ProfileId == value?.ProfileId;
                // Only a non-null profile overwrites the target text, so clearing the selection
                // keeps the typed target.
                if (value is not null) _owner._operatorCode.Text = value.DisplayTarget;
                Changed(nameof(SelectedConnection)); Changed(nameof(Target)); RefreshCommands();
            }
        }
        private void Tick(object? sender, EventArgs e) => Refresh();
        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        private void RefreshCommands() { foreach (UiCommand command in _commands) command.Refresh(); }
        internal void Refresh()
        {
            _owner.UpdateTrayJobs();
            // Values are compared with object.Equals against the snapshot. Any name not yet stored
            // counts as changed, so the first Refresh raises them all.
            foreach (var item in new (string Name, object? Value)[]{(nameof(JobsStatus),JobsStatus),(nameof(AutomaticTunnelStatus),AutomaticTunnelStatus),(nameof(HostCode),HostCode),(nameof(LanAddress),LanAddress),(nameof(HostStatus),HostStatus),(nameof(QuickSupportPassword),QuickSupportPassword),(nameof(HostPerformance),HostPerformance),(nameof(OperatorStatus),OperatorStatus),(nameof(Performance),Performance),(nameof(CanStartHost),CanStartHost),(nameof(CanConnect),CanConnect),(nameof(HostActive),HostActive),(nameof(OperatorActive),OperatorActive),(nameof(CanStopControl),CanStopControl),(nameof(CanStopData),CanStopData),(nameof(Target),Target),(nameof(ScreenIndex),ScreenIndex),(nameof(QualityIndex),QualityIndex),(nameof(SecurityTitle),SecurityTitle)})
                if (!_snapshot.TryGetValue(item.Name,out object? old) || !Equals(old,item.Value)) { _snapshot[item.Name]=item.Value; Changed(item.Name); }
            // Picker items are turned into strings with ToString, and null becomes an empty
            // string.
            Replace(Screens, _owner._screenPicker.Items.Cast<object>().Select(x => x.ToString() ?? ""));
            Replace(Qualities, _owner._qualityPicker.Items.Cast<object>().Select(x => x.ToString() ?? ""));
            // Each saved-connections item's Tag is cast to a profile. Any other Tag type makes
            // this cast throw.
            ViewerConnectionProfile[] connections = _owner._savedConnections.Items.Cast<ListViewItem>().Select(x => (ViewerConnectionProfile)x.Tag!).ToArray();
            // The selection is read before the list is cleared and restored through the setter,
            // which syncs the ListView and raises the change.
            if (!SavedConnections.SequenceEqual(connections)) { ViewerConnectionProfile? selected = _owner.SelectedViewerConnectionProfile();
                SavedConnections.Clear(); foreach (ViewerConnectionProfile connection in connections) SavedConnections.Add(connection); SelectedConnection = selected; }
            RefreshCommands();
        }
        /// <summary>
        /// Rebuilds the collection only when its contents differ, so unchanged lists raise no
        /// collection notifications on each tick.
        /// </summary>
        private static void Replace(ObservableCollection<string> target, IEnumerable<string> values) { string[] next = values.ToArray(); if (target.SequenceEqual(next)) return; target.Clear(); foreach (string value in next) target.Add(value); }
        /// <summary>
        /// Stopping the timer and removing the handler ends the periodic refresh.
        /// </summary>
        public void Dispose() { _timer.Stop(); _timer.Tick -= Tick; }
    }
}
