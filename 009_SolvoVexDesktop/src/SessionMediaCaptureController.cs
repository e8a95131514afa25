using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace SolvoVex.Desktop;

/// <summary>
/// Screenshots and recordings of a session's screen. Frames are offered as they are shown; a
/// requested screenshot saves the next one as PNG, and a recording writes an MJPEG AVI that repeats
/// the latest frame ten times a second, so playback keeps the session's timing.
/// </summary>
internal sealed class SessionMediaCaptureController : IAsyncDisposable
{
    private readonly object _gate = new();
    private string? _screenshotPath;
    private AviRecording? _recording;

    public bool IsRecording { get { lock (_gate) return _recording is not null; } }

    /// <summary>The next offered frame is saved to <paramref name="path"/>.</summary>
    public void RequestScreenshot(string path) { lock (_gate) _screenshotPath = path; }

    public void StartRecording(string path)
    {
        lock (_gate)
        {
            if (_recording is not null) throw new InvalidOperationException("A recording is already running.");
            _recording = new AviRecording(path);
        }
    }

    /// <summary>The caller keeps the frame; what is kept of it here is a copy.</summary>
    public void OfferFrame(Bitmap frame)
    {
        string? screenshot;
        AviRecording? recording;
        lock (_gate)
        {
            screenshot = _screenshotPath;
            _screenshotPath = null;
            recording = _recording;
        }
        if (screenshot is not null)
        {
            using var stream = new MemoryStream();
            frame.Save(stream, ImageFormat.Png);
            UnattendedAccessProfileStore.WriteAtomically(screenshot, stream.ToArray());
        }
        recording?.Offer(frame);
    }

    public async Task StopRecordingAsync()
    {
        AviRecording? recording;
        lock (_gate)
        {
            recording = _recording;
            _recording = null;
        }
        if (recording is not null) await recording.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() => await StopRecordingAsync().ConfigureAwait(false);

    /// <summary>An AVI file with one MJPEG video stream at a fixed 10 frames per second.</summary>
    private sealed class AviRecording : IAsyncDisposable
    {
        private const int FramesPerSecond = 10;
        private readonly FileStream _file;
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _writer;
        private readonly List<(long Offset, int Length)> _index = [];
        private readonly object _sizeGate = new();
        private byte[]? _latest;
        private Size _size;
        private long _moviStart;

        public AviRecording(string path)
        {
            _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            _writer = Task.Run(WriteAsync);
        }

        /// <summary>Frames after the first are scaled to the first frame's size.</summary>
        public void Offer(Bitmap frame)
        {
            using var stream = new MemoryStream();
            lock (_sizeGate)
            {
                if (_size.IsEmpty) _size = frame.Size;
                if (frame.Size == _size) frame.Save(stream, ImageFormat.Jpeg);
                else
                {
                    using var scaled = new Bitmap(frame, _size);
                    scaled.Save(stream, ImageFormat.Jpeg);
                }
            }
            Volatile.Write(ref _latest, stream.ToArray());
        }

        private async Task WriteAsync()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / FramesPerSecond));
            try
            {
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                {
                    var frame = Volatile.Read(ref _latest);
                    if (frame is null) continue;
                    if (_index.Count == 0) WriteHeader();
                    _index.Add((_file.Position - _moviStart, frame.Length));
                    Chunk("00dc", frame);
                }
            }
            catch (OperationCanceledException) { }
        }

        private void WriteHeader()
        {
            Size size;
            lock (_sizeGate) size = _size;
            Ascii("RIFF"); Int(0); Ascii("AVI ");
            Ascii("LIST"); Int(4 + 8 + 56 + 8 + 4 + 8 + 56 + 8 + 40); Ascii("hdrl");
            Ascii("avih"); Int(56);
            Int(1_000_000 / FramesPerSecond); Int(0); Int(0); Int(0x10); Int(0); Int(0); Int(1); Int(0);
            Int(size.Width); Int(size.Height); Int(0); Int(0); Int(0); Int(0);
            Ascii("LIST"); Int(4 + 8 + 56 + 8 + 40); Ascii("strl");
            Ascii("strh"); Int(56); Ascii("vids"); Ascii("MJPG"); Int(0); Int(0); Int(0);
            Int(1); Int(FramesPerSecond); Int(0); Int(0); Int(0); Int(-1); Int(0);
            Short(0); Short(0); Short((short)size.Width); Short((short)size.Height);
            Ascii("strf"); Int(40); Int(40); Int(size.Width); Int(size.Height); Short(1); Short(24); Ascii("MJPG");
            Int(size.Width * size.Height * 3); Int(0); Int(0); Int(0); Int(0);
            Ascii("LIST"); Int(0); _moviStart = _file.Position; Ascii("movi");
        }

        private void Chunk(string id, byte[] data)
        {
            Ascii(id); Int(data.Length); _file.Write(data);
            if ((data.Length & 1) != 0) _file.WriteByte(0);
        }

        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            await _writer.ConfigureAwait(false);
            try
            {
                if (_index.Count == 0) return;
                var moviEnd = _file.Position;
                Ascii("idx1"); Int(_index.Count * 16);
                foreach (var (offset, length) in _index) { Ascii("00dc"); Int(0x10); Int((int)offset); Int(length); }
                var end = _file.Position;
                // The sizes and frame counts are known only now.
                Patch(4, (int)(end - 8));
                Patch(12 + 8 + 4 + 8 + 16, _index.Count);
                Patch(12 + 8 + 4 + 8 + 56 + 12 + 8 + 32, _index.Count);
                Patch(_moviStart - 4, (int)(moviEnd - _moviStart));
            }
            finally
            {
                await _file.DisposeAsync().ConfigureAwait(false);
                _stop.Dispose();
            }
        }

        private void Patch(long position, int value)
        {
            _file.Position = position;
            Int(value);
            _file.Seek(0, SeekOrigin.End);
        }

        private void Ascii(string value) => _file.Write(Encoding.ASCII.GetBytes(value));

        private void Int(int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            _file.Write(bytes);
        }

        private void Short(short value)
        {
            Span<byte> bytes = stackalloc byte[2];
            BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
            _file.Write(bytes);
        }
    }
}
