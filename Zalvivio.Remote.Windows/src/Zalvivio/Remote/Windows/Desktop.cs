using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.Windows;

/// <summary>
/// The Windows desktop through Win32: whether the user's desktop is the input desktop, the
/// monitors, remote input through SendInput, the stop hotkey and frame encoding.
/// </summary>
internal static class Desktop
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public nint Extra; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint handle, int index, char[] info, int length, out int needed);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint window, int id);

    private const uint Move = 0x0001, Absolute = 0x8000, VirtualDesk = 0x4000, Wheel = 0x0800, KeyUp = 0x0002;
    // Down and up flags for the left, right and middle buttons, by the Code the viewer sends.
    private static readonly (uint Down, uint Up)[] Buttons = [(0x0002, 0x0004), (0x0008, 0x0010), (0x0020, 0x0040)];
    private static readonly object gate = new();
    private static readonly HashSet<ushort> keys = [];
    private static readonly HashSet<int> buttons = [];

    /// <summary>True only while the input desktop is the user's "Default" desktop, never the lock, logon or UAC one.</summary>
    internal static bool InteractiveDesktopAvailable()
    {
        // DESKTOP_READOBJECTS is enough to read the name; the secure desktops refuse it.
        var desktop = OpenInputDesktop(0, false, 0x0001);
        if (desktop == 0) return false;
        try
        {
            var name = new char[256];
            return GetUserObjectInformation(desktop, 2, name, name.Length * 2, out _) &&
                new string(name).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desktop); }
    }

    internal static MonitorInfo[] Monitors() =>
        Screen.AllScreens.Select((screen, index) => new MonitorInfo(index, $"Monitor {index + 1}", screen.Bounds.Left, screen.Bounds.Top,
            screen.Bounds.Width, screen.Bounds.Height, screen.Primary)).ToArray();

    internal static void Apply(SessionData data, int monitor)
    {
        switch (data.Kind)
        {
            case "move":
                Send([Pointer(data, monitor, 0)]);
                break;
            case "button":
                if (data.Code is < 0 or > 2) throw new InvalidDataException("Botão inválido.");
                lock (gate)
                {
                    Send([Pointer(data, monitor, data.Down ? Buttons[data.Code].Down : Buttons[data.Code].Up)]);
                    if (data.Down) buttons.Add(data.Code); else buttons.Remove(data.Code);
                }
                break;
            case "wheel":
                Send([new Input { Type = 0, Data = new() { Mouse = new() { Data = unchecked((uint)data.Code), Flags = Wheel } } }]);
                break;
            case "key":
                if (data.Code is < 1 or > 0xfe) throw new InvalidDataException("Tecla inválida.");
                lock (gate)
                {
                    Send([Key((ushort)data.Code, data.Down)]);
                    if (data.Down) keys.Add((ushort)data.Code); else keys.Remove((ushort)data.Code);
                }
                break;
            case "release":
                Release();
                break;
        }
    }

    /// <summary>Lifts every key and button held by remote input.</summary>
    internal static void Release()
    {
        Input[] inputs;
        lock (gate)
        {
            inputs = [.. keys.Select(key => Key(key, false)), .. buttons.Select(button => new Input { Type = 0, Data = new() { Mouse = new() { Flags = Buttons[button].Up } } })];
            keys.Clear();
            buttons.Clear();
        }
        // Nothing more can be done when Windows refuses the release, so its result is not checked.
        if (inputs.Length > 0) SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    /// <summary>Base64 of a PNG of at most maxBytes, scaling the image down until it fits.</summary>
    internal static string EncodeFrame(Bitmap bitmap, int maxBytes)
    {
        for (var scale = 1.0; ; scale *= 0.75)
        {
            using var stream = new MemoryStream();
            using (var scaled = scale == 1.0 ? null : new Bitmap(bitmap, Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))))
                (scaled ?? bitmap).Save(stream, ImageFormat.Png);
            if (stream.Length <= maxBytes) return Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
        }
    }

    /// <summary>An absolute pointer event at X/Y 0–65535 across the monitor, mapped onto the virtual desktop.</summary>
    private static Input Pointer(SessionData data, int monitor, uint flags)
    {
        var screens = Monitors();
        if (monitor < 0 || monitor >= screens.Length) throw new InvalidDataException("Monitor indisponível.");
        var (x, y) = MonitorGeometry.ToVirtual(data.X, data.Y, screens[monitor], GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));
        return new Input { Type = 0, Data = new() { Mouse = new() { X = x, Y = y, Flags = flags | Move | Absolute | VirtualDesk } } };
    }

    private static Input Key(ushort key, bool down) => new() { Type = 1, Data = new() { Keyboard = new() { Key = key, Flags = down ? 0 : KeyUp } } };

    private static void Send(Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new InvalidOperationException($"O Windows recusou a entrada remota (erro {Marshal.GetLastWin32Error()}).");
    }
}
