using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// Applies remote input to one monitor with SendInput. Pointer values span 0..65535 across that
/// monitor. Before each event the thread joins the input desktop, which may be the secure desktop
/// only while allowSecureDesktop says so. Held keys and buttons are tracked so ReleaseAll lifts them.
/// </summary>
internal sealed class WindowsInputInjector(Screen screen, Func<bool>? allowSecureDesktop = null) : IRemoteInputSink
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint KeyUp = 0x0002, KeyExtended = 0x0001, KeyUnicode = 0x0004;
    private const uint MouseMove = 0x0001, MouseWheel = 0x0800, MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000;
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;
    private readonly WindowsDesktopThreadContext _desktop = new(allowSecureDesktop);
    private readonly HashSet<(ushort Key, bool Extended)> _keys = [];
    private readonly HashSet<ControlMouseButton> _buttons = [];

    public void Apply(ControlEvent input)
    {
        _desktop.AttachToInputDesktop();
        switch (input.Kind)
        {
            case ControlEventKind.Text:
                var units = UnicodeInput.Utf16(input.Value1);
                Send(units.SelectMany(unit => new[] { Key(0, unit, KeyUnicode), Key(0, unit, KeyUnicode | KeyUp) }).ToArray());
                return;
            case ControlEventKind.Key:
                var key = checked((ushort)input.Value1);
                var down = input.Flags.HasFlag(ControlEventFlags.Down);
                var extended = input.Flags.HasFlag(ControlEventFlags.Extended);
                Send(Key(key, 0, (down ? 0 : KeyUp) | (extended ? KeyExtended : 0)));
                if (down) _keys.Add((key, extended));
                else _keys.Remove((key, extended));
                return;
            case ControlEventKind.MouseMove or ControlEventKind.MouseButton or ControlEventKind.MouseWheel:
                // Clicks and scrolls land where they were made, so the pointer moves first.
                var point = MapPointer(input.Value1, input.Value2);
                Send(Mouse(point.X, point.Y, 0, MouseMove | MouseAbsolute | MouseVirtualDesk));
                if (input.Kind == ControlEventKind.MouseButton)
                {
                    var button = (ControlMouseButton)input.Value3;
                    var pressed = input.Flags.HasFlag(ControlEventFlags.Down);
                    Send(Button(button, pressed));
                    if (pressed) _buttons.Add(button);
                    else _buttons.Remove(button);
                }
                else if (input.Kind == ControlEventKind.MouseWheel)
                    Send(Mouse(0, 0, unchecked((uint)input.Value3), MouseWheel));
                return;
            default:
                throw new InvalidDataException("Unsupported remote input.");
        }
    }

    public void ReleaseAll()
    {
        try
        {
            _desktop.AttachToInputDesktop();
            foreach (var (key, extended) in _keys) Send(Key(key, 0, KeyUp | (extended ? KeyExtended : 0)));
            foreach (var button in _buttons) Send(Button(button, false));
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            ClientDiagnostics.Warning("control_input", "release_failed", ("type", error.GetType().Name));
        }
        finally
        {
            _keys.Clear();
            _buttons.Clear();
        }
    }

    /// <summary>
    /// From 0..65535 over the monitor's physical bounds to 0..65535 over the virtual desktop.
    /// </summary>
    private Point MapPointer(int x, int y)
    {
        if (x is < 0 or > 65535 || y is < 0 or > 65535) throw new InvalidDataException("Invalid pointer position.");
        Rectangle target;
        using (new PhysicalPixelScope())
            target = PhysicalDisplayGeometry.Resolve(screen.DeviceName).Bounds;
        var desktop = new Rectangle(GetSystemMetrics(SmXVirtualScreen), GetSystemMetrics(SmYVirtualScreen),
            GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen));
        var physicalX = target.X + (long)x * Math.Max(0, target.Width - 1) / 65535;
        var physicalY = target.Y + (long)y * Math.Max(0, target.Height - 1) / 65535;
        return new((int)((physicalX - desktop.X) * 65535 / Math.Max(1, desktop.Width - 1)),
            (int)((physicalY - desktop.Y) * 65535 / Math.Max(1, desktop.Height - 1)));
    }

    private static NativeInput Button(ControlMouseButton button, bool down)
    {
        var flags = button switch
        {
            ControlMouseButton.Left => down ? 0x0002u : 0x0004u,
            ControlMouseButton.Right => down ? 0x0008u : 0x0010u,
            ControlMouseButton.Middle => down ? 0x0020u : 0x0040u,
            ControlMouseButton.X1 or ControlMouseButton.X2 => down ? 0x0080u : 0x0100u,
            _ => throw new InvalidDataException("Invalid mouse button."),
        };
        return Mouse(0, 0, button == ControlMouseButton.X2 ? 2u : button == ControlMouseButton.X1 ? 1u : 0u, flags);
    }

    private static NativeInput Key(ushort key, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, Union = new InputUnion { Key = new KeyInput { Key = key, Scan = scan, Flags = flags } } };

    private static NativeInput Mouse(int x, int y, uint data, uint flags) =>
        new() { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } } };

    /// <summary>
    /// Windows refusing the events (for example a window of higher integrity has the focus) throws
    /// Win32Exception.
    /// </summary>
    private static void Send(params NativeInput[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Dispose()
    {
        ReleaseAll();
        _desktop.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }

    private struct NativeInput { public uint Type; public InputUnion Union; }

    private struct MouseInput { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public nuint Extra; }

    private struct KeyInput { public ushort Key; public ushort Scan; public uint Flags; public uint Time; public nuint Extra; }
}
