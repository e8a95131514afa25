/*
 * Handles quick-support consent, forwards UI events to the form's async workflows, watches the
 * broker for new host requests, and measures viewer session performance. A consent request is
 * first checked against the host code. It is then shown as a WPF dialog on the dispatcher, and the
 * dialog closes when the request expires, the caller cancels, or a 750 ms broker poll no longer
 * lists the request. Replacement waiting uses the same 750 ms polling and skips request IDs
 * already in _seenRequests. SessionPerformanceMetrics counts bytes and frames per one-second
 * window, keeps stage latencies in 512-sample ring buffers, and turns them into a status line or
 * snapshots.
 */
using System.Net.Http;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ZenvaNix.Realtime.Video.Windows;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    private Task<bool> ConfirmQuickSupportAsync(RemoteRequestInfo request, CancellationToken ct)
    {
        // A null identity counts as a failed check because of the != true comparison, so the
        // request is refused without showing any prompt.
        if (ct.IsCancellationRequested || _quickSupportIdentity?.Authenticate(request, _hostCode.Text) != true) return Task.FromResult(false);
        // Asynchronous continuations stop the awaiting caller from resuming inline inside the
        // TrySetResult call in the dialog's Closed handler on the UI thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The remaining time is measured once the dispatcher runs this callback, so a request
            // that expired while the callback was queued is refused here.
            var remaining = request.ExpiresUtc - DateTimeOffset.UtcNow;
            if (ct.IsCancellationRequested || _applicationClosing || remaining <= TimeSpan.Zero)
            {
                completion.TrySetResult(false);
                return;
            }
            // This linked source is the single close signal: it fires on caller cancellation, at
            // expiry, or when the watcher cancels it.
            var expiration = CancellationTokenSource.CreateLinkedTokenSource(ct);
            expiration.CancelAfter(remaining);
            var dialog = new Wpf.QuickSupportConsentWindow(request.RequestedCapabilities) { Owner = _wpfWindow };
            // The registration callback can run off the UI thread, so the close is marshalled
            // through the dialog's dispatcher.
            var expirationRegistration = expiration.Token.Register(() => dialog.Dispatcher.BeginInvoke(new Action(dialog.Close)));
            dialog.Closed += (_, _) =>
            {
                expirationRegistration.Dispose();
                // The result is read before Cancel is called on the next line; reversing them
                // would make every answer false. A dialog closed by expiry or by withdrawal
                // returns false even if Accepted was set.
                completion.TrySetResult(dialog.Accepted && !expiration.IsCancellationRequested);
                // Cancelling here also ends the broker watcher loop for this request.
                expiration.Cancel();
                expiration.Dispose();
            };
            // Abandon the consent prompt as soon as the broker stops listing this request.
            if (_hostBroker is not null && _hostLease is not null)
            {
                // The watcher receives both the source and its token so that it can cancel the
                // source it observes.
                _ = WatchQuickSupportRequestAsync(_hostBroker, _hostLease, request.RequestId, expiration, expiration.Token);
            }
            // The dialog is modeless, so this callback returns at once and the task completes only
            // through the Closed handler.
            dialog.Show(); dialog.Activate();
        });
        return completion.Task;
    }
    // Reads broker queue state only.
    private static async Task WatchQuickSupportRequestAsync(BrokerApiClient broker, LeaseCredentials lease, string request, CancellationTokenSource lifetime, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first poll happens only after one 750 ms delay.
                await Task.Delay(750, ct).ConfigureAwait(false);
                var requests = await broker.GetHostRequestsAsync(lease, ct).ConfigureAwait(false);
                // A request that has disappeared from the broker list cancels the lifetime source,
                // which closes the dialog as a refusal.
                if (!requests.Any(p => p.RequestId == request)) { lifetime.Cancel(); return; }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { try { lifetime.Cancel(); } catch (ObjectDisposedException) { } }
    }
    /// <summary>
    /// Registering the same string returns the same message ID in every process of the session.
    /// </summary>
    private static readonly int ClipboardClaimMessage = RegisterWindowMessage("SolvoVex.ClipboardOwner.v1");
    private const int ReliabilityIterations = 20;
    private static readonly TimeSpan ReliabilityFirstFrameTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ReliabilityInterIterationDelay = TimeSpan.FromMilliseconds(3200);
    private static readonly TimeSpan MotionDuration = TimeSpan.FromMinutes(10);
    // Explorer broadcasts this registered message whenever its notification area is recreated.
    private static readonly int TrayTaskbarCreated = RegisterWindowMessage("TaskbarCreated");

    /// <summary>
    /// These async void handlers let exceptions from the awaited workflow be raised on the UI
    /// synchronization context.
    /// </summary>
    private async void SendClipboardClicked() => await PublishLocalClipboardAsync();

    private async void StartHostClicked(object? sender, EventArgs e) => await StartHostAsync();

    private async void StopHostClicked(object? sender, EventArgs e) => await StopHostAsync();

    private async void RevokeControlClicked(object? sender, EventArgs e) => await RevokeControlAsync();

    private async void RevokeDataClicked(object? sender, EventArgs e) => await RevokeDataAsync();

    private async void ConnectClicked(object? sender, EventArgs e) => await StartOperatorAsync(false);

    private async void CloseSessionClicked(object? sender, EventArgs e) => await RequestOperatorStopAsync();

    private async void ChangeOperatorProfileClicked(object? sender, EventArgs e) => await OpenMediaSettingsAsync();

    private void CopyHostCodeClicked(object? sender, EventArgs e) => CopyHostCode();

    private void HostCodeClicked(object? sender, MouseEventArgs e) => _hostCode.SelectAll();

    private void SelectProfileClicked(object? sender, EventArgs e) => SelectViewerConnectionProfile();

    private async void ConnectProfileClicked(object? sender, EventArgs e) => await ConnectSelectedViewerConnectionProfileAsync();

    private void AddProfileClicked(object? sender, EventArgs e) => AddViewerConnectionProfile();

    private async void DeviceDirectoryClicked(object? sender, EventArgs e) => await OpenDeviceDirectoryAsync();

    /// <summary>
    /// The key-protected directory of the broker; choosing an online device connects to it. The key
    /// is not copied while an operator session shares the clipboard.
    /// </summary>
    private async Task OpenDeviceDirectoryAsync()
    {
        // canCopy is a delegate, so the window checks whether an operator data session exists at
        // the moment of copying, not when the window opens.
        using var window = new DeviceDirectoryWindow(_brokerUrl, _allowUntrustedLanCertificate, canCopy: () => _operatorDataController is null);
        // Returns without connecting if the dialog is cancelled, no device was chosen, or an
        // operator session is already running.
        if (window.ShowDialog(_fullscreenWindow ?? this) != DialogResult.OK || window.SelectedLocator is not { } locator || _operatorCancellation is not null)
            return;
        _operatorCode.Text = HostLocator.Format(locator);
        await StartOperatorAsync(false);
    }

    /// <summary>
    /// The company account's devices (WPF CompanyWindow); choosing an online device connects to it
    /// as in the device directory.
    /// </summary>
    private async Task OpenCompanyAsync()
    {
        var window = new Wpf.CompanyWindow(_brokerUrl);
        if (window.ShowDialog() != true || window.SelectedLocator is not { } locator || _operatorCancellation is not null)
            return;
        _operatorCode.Text = HostLocator.Format(locator);
        await StartOperatorAsync(false);
    }

    private void EditProfileClicked(object? sender, EventArgs e) => EditViewerConnectionProfile();

    private void RemoveProfileClicked(object? sender, EventArgs e) => RemoveViewerConnectionProfile();

    /// <summary>
    /// Any change to the control option disarms the viewer keyboard until it is armed again.
    /// </summary>
    private void ControlCheckedChanged(object? sender, EventArgs e) => _viewerKeyboardArmed = false;

    private void OperatorDataChanged(object? sender, EventArgs e)
    {
        FlushViewerRefresh();
        UpdateViewerClipboardOwnership();
        ApplyPendingViewerClipboardIfActive();
    }

    /// <summary>
    /// BeginInvoke defers the focus move until the current click message has been handled;
    /// Select(0, 0) clears the host code selection.
    /// </summary>
    private void HostIdClicked(object? sender, EventArgs e) => BeginInvoke(() => { _operatorCode.Focus(); _hostCode.Select(0, 0); });

    private async void RunReliabilityClicked(object? sender, EventArgs e) => await RunReliabilityModeAsync();

    private async void RunMotionClicked(object? sender, EventArgs e) => await RunMotionModeAsync();

    private async void OpenQuickSupportClicked(object? sender, EventArgs e)
    {
        await StartHostAsync();
        // The window is hidden to the tray only when the host actually started, shown by a
        // non-null cancellation source.
        if (_hostCancellation is not null && _startInTray) HideHostToTray();
    }

    private void SendToTrayClicked(object? sender, EventArgs e) => HideHostToTray();

    /// <summary>
    /// A request counts as pending until its ID is added to _seenRequests.
    /// </summary>
    private bool Pending(RemoteRequestInfo x) => !_seenRequests.Contains(x.RequestId);

    /// <summary>
    /// Completes when the broker lists a request not seen yet: a new viewer replaces the running
    /// session or tunnel, an auxiliary one runs under the host's token beside it. Polls as the
    /// consent watcher does; a failed poll is tried again, the token ends it.
    /// </summary>
    private async Task WaitForReplacementRequestAsync(CancellationToken ct)
    {
        while (true)
        {
            // Cancelling ct throws out of this delay and ends the wait; there is no normal exit
            // besides returning on a request.
            await Task.Delay(750, ct).ConfigureAwait(false);
            // Until both a broker and a lease exist there is nothing to poll, so the loop keeps
            // waiting.
            if (_hostBroker is not { } broker || _hostLease is not { } lease) continue;
            try
            {
                // An auxiliary request (files or a tunnel alone, unattended) is served beside the
                // session; any other pending request replaces it.
                foreach (var request in (await broker.GetHostRequestsAsync(lease, ct).ConfigureAwait(false)).Where(Pending))
                    if (QuickSupportRuntime.Enabled || !await TryStartAuxiliaryHostAsync(request, broker, lease,
                            Volatile.Read(ref _hostWorkflowGeneration), _hostCancellation?.Token ?? ct).ConfigureAwait(false)) return;
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or ObjectDisposedException) { }
        }
    }

    private async Task WaitForReplacementRequestAsync(CancellationToken ct, string sessionId, ManagedWanSession? managedWan)
    {
        await WaitForReplacementRequestAsync(ct).ConfigureAwait(false);
        // Logged only after a replacement request was found; the path reads "managed" when a
        // managed WAN session was in use.
        ClientDiagnostics.Event("host", "replacement_request", ("session", sessionId), ("path", managedWan is null ? "relay" : "managed"));
    }

    // Loads the account's organizations, asking for a login when the stored session is no longer authorized.
    private async Task<OrganizationInfo[]> RestoreOrganizationSessionAsync()
    {
        using var account = new AccountApiClient(_brokerUrl, null);
        // The single five-minute budget covers the profile call, the login dialog and the retry.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try { return (await account.Profile(timeout.Token)).Organizations; }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // After the login the profile is requested once more; a second Unauthorized response
            // propagates to the caller.
            await Wpf.AccountLoginWindow.ShowLogin(account, timeout.Token);
            return (await account.Profile(timeout.Token)).Organizations;
        }
    }

    /// <summary>
    /// The two overloads differ only in the action: synchronous actions go through UiCommand.From,
    /// asynchronous ones through the constructor. Both localize the label.
    /// </summary>
    internal static Wpf.ViewerAction Action(string glyph, string text, Action action, Func<bool>? enabled = null) => new(glyph, UiLanguage.Text(text), Wpf.UiCommand.From(action, enabled));

    internal static Wpf.ViewerAction Action(string glyph, string text, Func<Task> action, Func<bool>? enabled = null) => new(glyph, UiLanguage.Text(text), new Wpf.UiCommand(action, enabled));

    /// <summary>
    /// Shown in pickers as, for example, "DISPLAY1 – 1920×1080" for a monitor with those bounds.
    /// </summary>
    private sealed record ScreenChoice(Screen Screen) { public override string ToString() => $"{Screen.DeviceName} – {Screen.Bounds.Width}×{Screen.Bounds.Height}"; }

    private sealed record QualityChoice(string Label, ScreenQualityMode Mode) { public override string ToString() => Label; }

    private sealed record PendingViewerCredential(string HostLocator, string HostKeyFingerprint, string Password, bool Remember, bool UsedSavedCredential);

    // Cheap by design: never parses raw frames here.
    private sealed class SessionPerformanceMetrics
    {
        private sealed class LatencyWindow
        {
            /// <summary>
            /// Only the latest 512 samples affect the percentile; older ones are overwritten.
            /// </summary>
            private const int Capacity = 512;
            private readonly double[] _milliseconds = new double[Capacity];
            private int _next;
            private int _count;

            public double P95Milliseconds
            {
                get
                {
                    if (_count == 0) return 0;
                    var ordered = new double[_count];
                    Array.Copy(_milliseconds, ordered, _count); Array.Sort(ordered);
                    // Nearest-rank percentile: with 20 samples, ceil(19) - 1 = 18, so the 19th
                    // smallest value is returned. With one sample the index clamps to 0. Buffer
                    // order does not matter because the copy is sorted.
                    return ordered[Math.Clamp((int)Math.Ceiling(ordered.Length * .95) - 1, 0, ordered.Length - 1)];
                }
            }

            public void Record(TimeSpan elapsed)
            {
                _milliseconds[_next] = elapsed.TotalMilliseconds;
                // The write index wraps to overwrite the oldest sample, while _count stops growing
                // at 512.
                _next = (_next + 1) % Capacity;
                if (_count < Capacity) _count++;
            }

            public void Reset() { _next = 0; _count = 0; Array.Clear(_milliseconds); }
        }

        /// <summary>
        /// _windowStarted uses TickCount64 milliseconds for the per-second window, and
        /// _measurementStarted uses Stopwatch ticks for whole-session rates.
        /// </summary>
        private long _windowStarted, _measurementStarted;
        // Smallest observed receiver-minus-sender clock delta; transport time is reported above this best case.
        private long _minimumClockSkew = long.MaxValue;
        private long _bytes; private int _frames; private long _totalBytes; private long _totalFrames;
        /// <summary>
        /// Zero means no input is waiting for a visual response.
        /// </summary>
        private long _pendingInputAt;
        private readonly LatencyWindow _uiQueueLatency = new(), _parseLatency = new(), _composeLatency = new();
        private long? _lastInputResponse;
        private long _lastTransportAboveBest;
        public void Reset()
        {
            // Reset restarts both clocks, so snapshot rates cover only the time since the last
            // reset.
            _windowStarted = Environment.TickCount64; _measurementStarted = Stopwatch.GetTimestamp(); _bytes = 0; _frames = 0; _totalBytes = 0; _totalFrames = 0;
            _minimumClockSkew = long.MaxValue; _pendingInputAt = 0; _lastInputResponse = null; _lastTransportAboveBest = 0;
            _uiQueueLatency.Reset(); _parseLatency.Reset(); _composeLatency.Reset();
        }

        /// <summary>
        /// A later input overwrites an earlier pending one, so the response is measured from the
        /// latest input.
        /// </summary>
        public void MarkInput() => _pendingInputAt = Environment.TickCount64;

        public void RecordStages(TimeSpan uiQueue, TimeSpan parse, TimeSpan compose)
        {
            _uiQueueLatency.Record(uiQueue); _parseLatency.Record(parse); _composeLatency.Record(compose);
        }

        public string? Record(int bytes, long capturedUnixMilliseconds, bool visualFrame)
        {
            _bytes += bytes;
            if (visualFrame)
            {
                _frames++; _totalFrames++; _totalBytes += bytes;
                // The response is the time from the pending input to the next visual frame;
                // non-visual records leave it pending.
                if (_pendingInputAt != 0) { _lastInputResponse = Environment.TickCount64 - _pendingInputAt; _pendingInputAt = 0; }
            }
            // Observed skew is clock offset plus transport time, so the running minimum
            // approximates the offset plus the best transport seen.
            var observedSkew = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - capturedUnixMilliseconds;
            _minimumClockSkew = Math.Min(_minimumClockSkew, observedSkew);
            var now = Environment.TickCount64; var elapsed = now - _windowStarted;
            // No status text is produced until at least 1000 ms of the window have passed.
            // Non-visual bytes count toward the window bitrate but not toward FPS or the totals.
            if (elapsed < 1000) return null;
            // For example, 30 frames and 750000 bytes over 1000 ms give 30.0 FPS and 750000 × 8 /
            // 1000 / 1000 = 6.0 Mbit/s.
            var fps = _frames * 1000.0 / elapsed; var mbps = _bytes * 8.0 / elapsed / 1000.0;
            // Only the current frame's skew is compared with the minimum. For example, a skew of
            // 120 against a minimum of 80 reports +40 ms.
            var transportAboveBest = Math.Max(0L, observedSkew - _minimumClockSkew);
            _lastTransportAboveBest = transportAboveBest;
            // Only the window counters restart; the session totals keep growing.
            _windowStarted = now; _bytes = 0; _frames = 0;
            var response = _lastInputResponse is { } value ? $" · Reaktion ~{value} ms" : string.Empty;
            return $"Bild: {fps:F1} FPS · {mbps:F1} Mbit/s · Transport +{transportAboveBest} ms · UI-Q p95 {_uiQueueLatency.P95Milliseconds:F1} ms · Decode/Compose p95 {_composeLatency.P95Milliseconds:F1} ms{response}";
        }

        public SessionPerformanceSnapshot Snapshot()
        {
            // The 1 ms floor prevents division by zero right after Reset. The bitrate counts only
            // visual-frame bytes, unlike the per-window figure.
            var seconds = Math.Max(.001, Stopwatch.GetElapsedTime(_measurementStarted).TotalSeconds);
            return new(_totalFrames / seconds, _totalBytes * 8.0 / seconds / 1_000_000, _lastTransportAboveBest, _uiQueueLatency.P95Milliseconds, _parseLatency.P95Milliseconds, _composeLatency.P95Milliseconds, _lastInputResponse);
        }

        public EvaluationMetricSnapshot EvaluationSnapshot()
        {
            var seconds = Math.Max(.001, Stopwatch.GetElapsedTime(_measurementStarted).TotalSeconds);
            // The evaluation snapshot reports the compose p95 as its only latency and passes null
            // as its last value.
            return new(_totalFrames / seconds, _totalBytes * 8.0 / seconds / 1_000_000, _composeLatency.P95Milliseconds, null);
        }
    }

    private readonly record struct SessionPerformanceSnapshot(double FramesPerSecond, double MegabitsPerSecond, long TransportAboveBestMilliseconds, double UiQueueP95Milliseconds, double ParseP95Milliseconds, double ComposeP95Milliseconds, long? LastInputResponseMilliseconds);
}
