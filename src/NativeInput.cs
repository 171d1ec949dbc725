/*
 * Wraps user32 SendInput so the program can inject one keyboard or mouse event per call. Key
 * builds a keyboard INPUT addressed by hardware scan code rather than virtual-key code. Mouse
 * builds a relative mouse INPUT with optional movement and wheel data. Both share the private
 * Input layout, whose byte size is measured once and passed to every call.
 */
using System.Runtime.InteropServices;

namespace LantaVex;

/// <summary>P/Invoke SendInput for keyboard and mouse events.</summary>
/// <remarks>The structs must match Windows' INPUT layout exactly (type + union padded to the
/// size of MOUSEINPUT), otherwise SendInput silently rejects every event.</remarks>
internal static class NativeInput
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;

    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;
    private const uint KeyScanCode = 0x0008;

    public const uint MouseMove = 0x0001;
    public const uint MouseLeftDown = 0x0002;
    public const uint MouseLeftUp = 0x0004;
    public const uint MouseRightDown = 0x0008;
    public const uint MouseRightUp = 0x0010;
    public const uint MouseMiddleDown = 0x0020;
    public const uint MouseMiddleUp = 0x0040;
    public const uint MouseWheel = 0x0800;

    /// <summary>
    /// Measured by the marshaller, so the size follows the process's pointer width through the nint
    /// ExtraInfo field; SendInput takes it as the size of one element.
    /// </summary>
    private static readonly int InputSize = Marshal.SizeOf<Input>();

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>Hardware key press/release by scan code (extended = right Ctrl/Alt/arrows/etc.).</summary>
    public static void Key(ushort scanCode, bool extended, bool down)
    {
        // Example: releasing an extended key gives 0x0008 | 0x0001 | 0x0002 = 0x000B, and a plain
        // press gives 0x0008. Vk stays 0 because the scan-code flag makes Windows read Scan.
        uint flags = KeyScanCode | (extended ? KeyExtended : 0) | (down ? 0 : KeyUp);
        var input = new Input { Type = InputKeyboard, U = new InputUnion { Keyboard = new KeybdInput { Scan = scanCode, Flags = flags } } };
        SendInput(1, [input], InputSize);
    }

    /// <summary>Relative mouse move / button / wheel event.</summary>
    /// <remarks>wheel = 120 per notch up.</remarks>
    public static void Mouse(uint flags, int dx = 0, int dy = 0, int wheel = 0)
    {
        // A downward notch of -120 is cast to uint bit for bit, which is how MouseData carries a
        // signed wheel delta.
        var input = new Input { Type = InputMouse, U = new InputUnion { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = (uint)wheel, Flags = flags } } };
        SendInput(1, [input], InputSize);
    }
}
