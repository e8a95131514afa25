/*
 * Shows remote video in a focusable picture box that scales each frame into its client area, can
 * draw the remote pointer on top, and can move frames onto a GPU child view instead. OnPaint
 * clears the box, draws the image, records the paint clip and raises FramePainted. WndProc then
 * raises FramePresentationCompleted with that clip once WM_PAINT finishes. The GPU child is made
 * on the first upload, kept on the image rectangle, and dropped whenever the remote cursor shows,
 * the box hides, or an upload fails.
 */
using SolvoVex.Client.Core;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using ZenvaNix.Realtime.Video.Windows;
using ZenvaNix.Realtime.Video;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using Windows.Win32;
using WinForms = System.Windows.Forms;
using System.Windows.Interop;

namespace SolvoVex.Desktop;

public sealed partial class Form1
{
    private sealed class FocusablePictureBox : WinForms.PictureBox
    {
        public FocusablePictureBox()
        {
            // Selectable lets the box take focus for keyboard input; OptimizedDoubleBuffer paints
            // through an off-screen buffer.
            SetStyle(WinForms.ControlStyles.Selectable | WinForms.ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Raised inside OnPaint after the frame is drawn and before the remote cursor is added.
        /// </summary>
        public event Action? FramePainted;

        /// <summary>
        /// Raised after the whole WM_PAINT dispatch, so handlers see a finished paint with its
        /// clip.
        /// </summary>
        public event Action<Rectangle>? FramePresentationCompleted;

        protected override void WndProc(ref WinForms.Message message)
        {
            var painting = message.Msg == (int)PInvoke.WM_PAINT;
            // Clearing first means a WM_PAINT that never reaches OnPaint leaves the clip empty and
            // raises nothing.
            if (painting)
                _completedPaintClip = Rectangle.Empty;
            base.WndProc(ref message);
            if (painting && !_completedPaintClip.IsEmpty)
                FramePresentationCompleted?.Invoke(_completedPaintClip);
        }

        /// <summary>
        /// Every key except Tab counts as an input key, so arrows and the like reach the key
        /// events; Tab does only when the base class accepts it.
        /// </summary>
        protected override bool IsInputKey(WinForms.Keys keyData) =>
            (keyData & WinForms.Keys.KeyCode) != WinForms.Keys.Tab || base.IsInputKey(keyData);

        protected override void OnPaint(WinForms.PaintEventArgs pe)
        {
            pe.Graphics.Clear(BackColor);
            if (Image is not null)
            {
                ViewerImageRenderer.Draw(pe.Graphics, Image, ViewerCoordinateMapper.ImageRectangle(ClientSize, Image.Size, SizeMode));
            }

            // Recorded before the cursor is composited, so it describes the frame's paint alone.
            _completedPaintClip = pe.ClipRectangle;
            FramePainted?.Invoke();

            if (!RemoteCursor.Visible || Image is null)
                return;
            var source = Image.Size;
            var screen = ViewerCoordinateMapper.ImageRectangle(ClientSize, source, SizeMode);
            // DrawRemote also gets the local mouse position in client coordinates, which is why
            // mouse moves and leaves below repaint.
            if (!ViewerCursorPolicy.DrawRemote(RemoteCursor.Visible, CanControlPointer?.Invoke() == true,
                screen, PointToClient(WinForms.Control.MousePosition)))
                return;
            // A pointer outside the source frame, or an empty target rectangle, draws nothing.
            if (screen.IsEmpty || RemoteCursor.X < 0 || RemoteCursor.Y < 0 || RemoteCursor.X >= source.Width || RemoteCursor.Y >= source.Height)
                return;

            // The agent reports its logical pointer coordinate. Compositing it locally keeps it slaved to frame geometry, including mapped phone or tablet viewports.
            var drawX = screen.Left + (int)Math.Round(RemoteCursor.X * (screen.Width - 1d) / Math.Max(1, source.Width - 1));
            // The first source pixel maps to Top and the last to the rectangle's last row; for
            // example, a height of 1080 shown in 540 rows at Top 10 maps Y 1079 to 10 + round(1079
            // × 539 / 1079) = 549. Max(1, …) keeps a one-pixel frame from dividing by zero.
            var drawY = screen.Top + (int)Math.Round(RemoteCursor.Y * (screen.Height - 1d) / Math.Max(1, source.Height - 1));
            // The default cursor is drawn at its own size with its top-left on the mapped point.
            WinForms.Cursors.Default.Draw(pe.Graphics, new Rectangle(drawX, drawY, WinForms.Cursors.Default.Size.Width, WinForms.Cursors.Default.Size.Height));
        }

        /// <summary>
        /// Created on the first accepted upload and added as a child control over the image
        /// rectangle.
        /// </summary>
        private RfvGpuView? _gpu;
        /// <summary>
        /// Set after a failed upload; it blocks further GPU attempts until ResetVideoSurface clears
        /// it.
        /// </summary>
        private bool _gpuFailed;
        /// <summary>
        /// Written by OnPaint and read by WndProc once the same WM_PAINT completes.
        /// </summary>
        private Rectangle _completedPaintClip;
        protected override void OnMouseMove(WinForms.MouseEventArgs e) { base.OnMouseMove(e); if (RemoteCursor.Visible) Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (RemoteCursor.Visible) Invalidate(); }

        internal void UploadVideoSurface(BgraSurfaceDescriptor descriptor, ReadOnlySpan<byte> pixels, SurfaceDamage damage)
        {
            if (!Visible || !IsHandleCreated || Parent is null) return;
            // The GPU child covers the image rectangle where OnPaint composites the pointer, so
            // while the pointer shows, frames go through the bitmap path.
            if (RemoteCursor.Visible)
            {
                ResetVideoSurface();
                return;
            }
            // The GPU path is opt-in: the environment variable must equal "1" exactly, and it
            // stays off after a failure.
            if (_gpuFailed || !string.Equals(Environment.GetEnvironmentVariable(
                    "SOLVOVEX_GPU_PRESENTATION"), "1", StringComparison.Ordinal))
                return;
            if (_gpu is null)
            {
                _gpu = new RfvGpuView();
                Controls.Add(_gpu);
            }
            PositionGpu();
            // A failed upload disposes of the child and sets the flag, so later frames skip the
            // GPU path.
            if (!_gpu.Upload(descriptor, pixels, damage))
            {
                _gpuFailed = true;
                _gpu.Dispose();
                _gpu = null;
            }
        }
        internal void ResetVideoSurface()
        {
            // Clearing the failure flag lets a later upload try the GPU path again.
            _gpu?.Dispose(); _gpu = null; _gpuFailed = false;
        }
        private void PositionGpu()
        {
            // Keeps the child on the same rectangle OnPaint draws into, so it tracks resizes and
            // size-mode changes.
            if (_gpu is not null && Image is not null)
                _gpu.Bounds = ViewerCoordinateMapper.ImageRectangle(ClientSize, Image.Size, SizeMode);
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); PositionGpu(); }
        protected override void OnSizeModeChanged(EventArgs e) { base.OnSizeModeChanged(e); PositionGpu(); }
        protected override void OnVisibleChanged(EventArgs e)
        { base.OnVisibleChanged(e); if (!Visible) ResetVideoSurface(); }
        protected override void Dispose(bool disposing)
        { if (disposing) ResetVideoSurface(); base.Dispose(disposing); }

        /// <summary>
        /// Starts hidden at (-1, -1), which OnPaint treats as outside the frame.
        /// </summary>
        private RemoteCursorState _remoteCursor = new(-1, -1, false);

        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public RemoteCursorState RemoteCursor
        {
            get => _remoteCursor;

            set
            {
                _remoteCursor = value;
                // Showing the pointer removes the GPU child and repaints, so the next frame is
                // composited with the pointer.
                if (value.Visible && _gpu is not null) { ResetVideoSurface(); Invalidate(); }
            }
        }

        /// <summary>
        /// When null, pointer control counts as unavailable, because only a true result passes.
        /// </summary>
        internal Func<bool>? CanControlPointer;
    }
}
