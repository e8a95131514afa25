using SolvoVex.Contracts;
using System.Runtime.InteropServices;
using System.Drawing;

namespace SolvoVex.Desktop;

/// <summary>
/// Turns remote events into local input. Every send re-checks permitted(), and keys and buttons
/// held down are tracked so Release can lift them.
/// </summary>
internal sealed class DotNetDesktopBridgeInput(Func<bool> permitted, string deviceName) : IDisposable
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const uint MouseMove = 0x0001;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint WheelFlag = 0x0800;

    private readonly HashSet<(ushort Key, bool Extended)> _keys = [];
    private readonly HashSet<ControlMouseButton> _buttons = [];
    private long _sequence;
    private long _applied;

    internal string DeviceName { get; set; } = deviceName;

    internal void ObserveSequence(long sequence)
    {
        // Sequences must strictly increase; a repeated or older value fails the check.
        DotNetDesktopBridgeWindows.Require(sequence > _sequence);
        _sequence = sequence;
    }

    internal void Apply(ControlEvent e)
    {
        // An event is applied at most once, only for the most recently observed sequence, and only
        // while permitted.
        DotNetDesktopBridgeWindows.Require(permitted() && e.Sequence == _sequence && e.Sequence > _applied);
        _applied = e.Sequence;
        if (e.Kind == ControlEventKind.Text)
        {
            // Each UTF-16 unit becomes a unicode key-down (flag 4) and key-up (flags 4|2), so a
            // surrogate pair yields four inputs.
            var inputs = UnicodeInput.Utf16(e.Value1).SelectMany(unit =>
                new[]
                {
                    new NativeInput { Type = 1, Union = new InputUnion { Key = new KeyInput { Scan = unit, Flags = 4 } } },
                    new NativeInput { Type = 1, Union = new InputUnion { Key = new KeyInput
                    {
                        Scan = unit, Flags = 4 | 2
                    } } }
                }).ToArray();
            DotNetDesktopBridgeWindows.Require(permitted());
            // If fewer events are inserted than given, only the key-up entries are resent so no
            // unicode key stays down, and then the call fails.
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) != inputs.Length)
            {
                var keys = inputs.Where(item => item.Union.Key.Flags == 6).ToArray();
                _ = SendInput((uint)keys.Length, keys, Marshal.SizeOf<NativeInput>());
                DotNetDesktopBridgeWindows.Require(false);
            }
            return;
        }
        if (e.Kind == ControlEventKind.Key)
        {
            // A value above 65535 throws OverflowException instead of being truncated to another
            // key.
            var key = checked((ushort)e.Value1);
            var down = e.Flags.HasFlag(ControlEventFlags.Down);
            Send(new NativeInput
            {
                Type = 1,
                Union = new InputUnion
                {
                    Key = new KeyInput
                    {
                        Key = key,
                        Flags = (uint)((down ? 0 : 2) | (e.Flags.HasFlag(ControlEventFlags.Extended) ? 1 : 0))
                    }
                }
            });
            // The extended flag is part of the tracked identity because Release must send the
            // key-up with the same flag.
            var held = (key, e.Flags.HasFlag(ControlEventFlags.Extended));
            if (down) _ = _keys.Add(held);
            else _ = _keys.Remove(held);
            return;
        }
        // Every remaining kind moves the cursor first, so clicks and scrolls land at the mapped
        // point.
        var geometry = PhysicalDisplayGeometry.Resolve(DeviceName);
        var target = geometry.Bounds;
        var desktop = new Rectangle(GetSystemMetrics(SmXVirtualScreen),
            GetSystemMetrics(SmYVirtualScreen),
            GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen));
        var point = MapPointer(target, desktop, e.Value1, e.Value2);
        Send(new NativeInput
        {
            Union = new InputUnion
            {
                Mouse = new MouseInput
                {
                    X = point.X,
                    Y = point.Y,
                    Flags = MouseMove | MouseAbsolute | MouseVirtualDesk
                }
            }
        });
        if (e.Kind == ControlEventKind.MouseButton)
        {
            var button = (ControlMouseButton)e.Value3;
            var down = e.Flags.HasFlag(ControlEventFlags.Down);
            Button(button, down);
            if (down) _ = _buttons.Add(button);
            else _ = _buttons.Remove(button);
        }
        else if (e.Kind == ControlEventKind.MouseWheel)
            Send(new NativeInput
            {
                Union = new InputUnion
                {
                    Mouse = new MouseInput { Data = unchecked((uint)e.Value3), Flags = WheelFlag }
                }
            });
    }

    private void Button(ControlMouseButton button, bool down)
    {
        // Any button other than left, right or middle uses the X-button flags. Data 1 or 2 selects
        // Button4 or Button5.
        var flag = button switch
        {
            ControlMouseButton.Left => down ? 0x0002u : 0x0004u,
            ControlMouseButton.Right => down ? 0x0008u : 0x0010u,
            ControlMouseButton.Middle => down ? 0x0020u : 0x0040u,
            _ => down ? 0x0080u : 0x0100u
        };
        var data = button == ControlMouseButton.X2 ? 2u : button == ControlMouseButton.X1 ? 1u : 0u;
        Send(new NativeInput { Union = new InputUnion { Mouse = new MouseInput { Data = data, Flags = flag } } });
    }

    private void Send(NativeInput input)
    {
        DotNetDesktopBridgeWindows.Require(permitted());
        DotNetDesktopBridgeWindows.Check(SendInput(1, [input], Marshal.SizeOf<NativeInput>()) == 1);
    }

    /// <summary>
    /// x and y span 0..65535 across the target display, and the result is normalised 0..65535 over
    /// the virtual desktop. Example: target (1920,0,1920x1080) on desktop (0,0,3840x1080) with x=0
    /// gives physical 1920, then 1920*65535/3839 = 32776.
    /// </summary>
    internal static Point MapPointer(Rectangle target, Rectangle desktop, int x, int y)
    {
        // Empty rectangles, a target outside the virtual desktop, or coordinates outside 0..65535
        // are rejected before any input is sent.
        if (target.Width <= 0 || target.Height <= 0 || desktop.Width <= 0 || desktop.Height <= 0
            || !desktop.Contains(target) || x is < 0 or > 65535 || y is < 0 or > 65535)
            throw new InvalidDataException("Invalid input display geometry.");
        var physicalX = target.X + (long)x * Math.Max(0, target.Width - 1) / 65535;
        var physicalY = target.Y + (long)y * Math.Max(0, target.Height - 1) / 65535;
        return new(
            (int)((physicalX - desktop.X) * 65535 / Math.Max(1, desktop.Width - 1)),
            (int)((physicalY - desktop.Y) * 65535 / Math.Max(1, desktop.Height - 1)));
    }

    internal void Release()
    {
        // Without permission nothing is sent, and the held state is only forgotten locally.
        if (!permitted()) { ForgetHeld(); return; }
        // A failing Send throws and leaves later entries held for another Release.
        foreach (var key in _keys.ToArray())
        {
            Send(new NativeInput { Type = 1, Union = new InputUnion { Key = new KeyInput
            {
                Key = key.Key,
                Flags = (uint)(2 | (key.Extended ? 1 : 0))
            } } });
            _ = _keys.Remove(key);
        }
        foreach (var button in _buttons.ToArray())
        {
            Button(button, false);
            _ = _buttons.Remove(button);
        }
    }

    internal void ForgetHeld()
    {
        _keys.Clear();
        _buttons.Clear();
    }

    public void Dispose()
    {
        // Disposal never throws, even when releasing held input fails.
        try { Release(); }
        catch { }
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] input, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Mouse and keyboard overlap at offset 0, so SendInput receives one fixed-size record
    /// whichever member is used.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }
    private struct NativeInput { public uint Type; public InputUnion Union; }
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }
    private struct KeyInput
    {
        public ushort Key;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }
}
