/*
 * Shows a tool window and turns exceptions reported on the UI thread, while the window is opening
 * or visible, into a hide-and-recover request. OpenChecked subscribes to
 * UiExceptionRouter.Faulted, runs the caller's preparation, then shows and activates the form. Any
 * failure recorded during that span is rethrown to the caller, and on any exception the window is
 * hidden and unsubscribed. After opening, a fault posts one deferred step that logs the fault,
 * hides the window and raises RecoveryRequested. The subscription ends when the window is hidden
 * outside OpenChecked, or when it is disposed.
 */
using System.Runtime.ExceptionServices;

namespace SolvoVex.Desktop;

internal sealed class RecoverableToolWindow : Form
{
    Exception? _failure;
    bool _opening;
    bool _subscribed;
    bool _recoveryQueued;
    /// <summary>
    /// Captured at construction, so faults raised on any other thread are ignored by OnUiFailure.
    /// </summary>
    readonly int _uiThread = Environment.CurrentManagedThreadId;

    public RecoverableToolWindow() => Icon = SolvoVex.Branding.ProductIcon.Shared;
    internal event Action? RecoveryRequested;

    internal void OpenChecked(Action prepare)
    {
        _failure = null;
        _opening = true;
        Subscribe();
        try
        {
            prepare();
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Update();
            // Rethrows a fault recorded by OnUiFailure during prepare, Show or Update, keeping its
            // original stack trace.
            if (_failure is { } failed) ExceptionDispatchInfo.Capture(failed).Throw();
            if (!Visible || !IsHandleCreated || IsDisposed)
                throw new InvalidOperationException("Tool window did not become visible.");
            Activate();
            BringToFront();
            if (_failure is { } activationFailed) ExceptionDispatchInfo.Capture(activationFailed).Throw();
        }
        catch
        {
            Hide();
            Unsubscribe();
            throw;
        }
        finally
        {
            _opening = false;
        }
    }

    void OnUiFailure(Exception exception)
    {
        if (Environment.CurrentManagedThreadId != _uiThread || (!_opening && !Visible)) return;
        _failure ??= exception;
        // While opening, the fault is only stored for OpenChecked to rethrow; _recoveryQueued
        // merges a burst of faults into one posted recovery that reports the first stored fault.
        if (_opening || _recoveryQueued) return;
        _recoveryQueued = true;
        BeginInvoke(() =>
        {
            _recoveryQueued = false;
            if (IsDisposed || !Visible) return;
            ClientDiagnostics.Exception("file_manager", "window_runtime_failed", _failure!);
            Hide();
            RecoveryRequested?.Invoke();
        });
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        // Hiding that happens inside OpenChecked must not drop the subscription, because
        // OpenChecked still has to see faults.
        if (!Visible && !_opening) Unsubscribe();
        base.OnVisibleChanged(e);
    }

    void Subscribe()
    {
        if (_subscribed) return;
        UiExceptionRouter.Faulted += OnUiFailure;
        _subscribed = true;
    }

    void Unsubscribe()
    {
        if (!_subscribed) return;
        UiExceptionRouter.Faulted -= OnUiFailure;
        _subscribed = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Unsubscribe();
        base.Dispose(disposing);
    }
}
