/*
 * Presents BGRA frames through a D3D11 presenter tied to this control's window handle. Upload
 * creates the presenter on first use and presents each frame with its damage; OnPaint shows the
 * current frame again. A failed create or present, or a destroyed handle, marks the view failed
 * for good, hides it and disposes the presenter.
 */
using System.Windows.Forms;
using ZenvaNix.Realtime.Video;
using ZenvaNix.Realtime.Video.Windows;

namespace SolvoVex.Desktop;

internal sealed class RfvGpuView : Control
{
    D3D11HwndPresenter? _presenter;
    bool _failed;
    internal bool Failed => _failed;
    /// <summary>
    /// Opaque painting means no background is erased before the presenter draws.
    /// </summary>
    internal RfvGpuView() { Enabled = false; TabStop = false; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.UserPaint, true); }
    internal bool Upload(BgraSurfaceDescriptor descriptor, ReadOnlySpan<byte> pixels, SurfaceDamage damage)
    { if (_failed || IsDisposed) return false; string? failure = null;
      // Reading Handle creates the window handle if it does not yet exist.
      if (_presenter is null && !D3D11HwndPresenter.TryCreate(Handle,
              out _presenter, out failure)) return Fail();
      // Fail always returns false, so Upload returns true only when the present succeeds.
      return _presenter!.TryPresent(descriptor, pixels, damage, out failure) || Fail(); }
    protected override void OnPaint(PaintEventArgs e)
    { string? failure = null; if (_presenter is not null && !_presenter.TryPresentCurrent(out failure)) Fail(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Invalidate(); }
    protected override void OnHandleDestroyed(EventArgs e)
    { _failed = true; Visible = false; _presenter?.Dispose(); _presenter = null; base.OnHandleDestroyed(e); }
    bool Fail() { _failed = true; Visible = false; _presenter?.Dispose(); _presenter = null; Parent?.Invalidate(); return false; }
    protected override void Dispose(bool disposing)
    { if (disposing) { _presenter?.Dispose(); _presenter = null; } base.Dispose(disposing); }
}
