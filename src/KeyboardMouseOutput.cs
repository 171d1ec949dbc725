using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LantaVex;

/// <summary>
/// Maps phone buttons onto the PC keyboard and mouse instead of a virtual gamepad.
///
/// The mapping comes from keymap.json: every key and mouse button is written by name,
/// so games that read keys directly (DirectInput) or aim with the mouse work as with a
/// real keyboard and mouse.
///
/// The left stick is pressed keys. When "RightStick" is "Mouse" the right stick moves
/// the mouse pointer; otherwise it is bound to keys like the left stick.
/// </summary>
public sealed class KeyboardMouseOutput : IGamepadOutput
{
    // Each button arrives as one of these bits; trigger amounts come separately.
    private static readonly (string Name, ushort Bit)[] ButtonNames =
    [
        ("A", Protocol.A), ("B", Protocol.B), ("X", Protocol.X), ("Y", Protocol.Y),
        ("LB", Protocol.LeftShoulder), ("RB", Protocol.RightShoulder),
        ("LS", Protocol.LeftThumb), ("RS", Protocol.RightThumb),
        ("Back", Protocol.Back), ("Start", Protocol.Start), ("Guide", Protocol.Guide),
        ("DpadUp", Protocol.DpadUp), ("DpadDown", Protocol.DpadDown),
        ("DpadLeft", Protocol.DpadLeft), ("DpadRight", Protocol.DpadRight),
    ];

    // Key names → scan codes (hardware codes, which keeps DirectInput games happy).
    private static readonly Dictionary<string, (ushort Scan, bool Extended)> Keys = BuildKeys();

    private readonly KeyMap _map;
    private readonly bool _mouseStick;
    /// <summary>
    /// Action names from keymap.json match regardless of case.
    /// </summary>
    private readonly Dictionary<string, Binding> _bindings = new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<Binding> _held = [];
    private readonly object _lock = new();

    private readonly Thread _mouseThread;
    private volatile bool _stop;
    private volatile short _rx, _ry;

    public KeyboardMouseOutput(KeyMap map)
    {
        _map = map;
        // Any other value binds the right stick to keys like the left stick.
        _mouseStick = map.RightStick.Equals("Mouse", StringComparison.OrdinalIgnoreCase);

        foreach (var (button, keyName) in map.Buttons)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                continue;

            Binding? b = Parse(keyName.Trim());
            if (b is null)
                AppLog.Write($"keymap.json: unknown key \"{keyName}\" for {button}, ignored.");
            else
                _bindings[button] = b;
        }

        // Moves the pointer from the right stick about every 4 ms.
        _mouseThread = new Thread(MouseLoop) { IsBackground = true, Name = "mouse", Priority = ThreadPriority.AboveNormal };
        _mouseThread.Start();
    }

    public byte Mode => Protocol.ModeKeyboard;
    public string Name => "Keyboard and mouse";
    /// <summary>
    /// Always zero, so the server never sends rumble packets in this mode.
    /// </summary>
    public (byte Large, byte Small) Rumble => (0, 0);

    public void Apply(GamepadState s)
    {
        // Decide which actions are pressed this packet, then reconcile with reality.
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, bit) in ButtonNames)
            if (s.Has(bit))
                active.Add(name);

        // A trigger counts as pressed only strictly above 128.
        if (s.LeftTrigger > 128) active.Add("LT");
        if (s.RightTrigger > 128) active.Add("RT");

        AddStick(active, "LeftStick", s.LX, s.LY);

        if (_mouseStick)
        {
            // Volatile fields: written on the receive thread, read by the mouse thread.
            _rx = s.RX;
            _ry = s.RY;   // MouseLoop moves the pointer
        }
        else
        {
            AddStick(active, "RightStick", s.RX, s.RY);
        }

        // Binding is a record, so equal bindings collapse into one entry. A key bound to two
        // buttons stays down while either is held.
        var wanted = new HashSet<Binding>();
        foreach (string action in active)
            if (_bindings.TryGetValue(action, out Binding? b))
                wanted.Add(b);

        // Shares the lock with Reset so a reset from another thread can't interleave with these
        // key events.
        lock (_lock)
        {
            // Releases go out before presses. ToList copies first because _held is changed inside
            // the loop.
            foreach (Binding gone in _held.Where(b => !wanted.Contains(b)).ToList())
            {
                Send(gone, false);
                _held.Remove(gone);
            }
            foreach (Binding fresh in wanted.Where(b => !_held.Contains(b)))
            {
                Send(fresh, true);
                _held.Add(fresh);
            }
        }
    }

    public void Reset()
    {
        // Zeroing the stick stops the pointer on the next tick.
        _rx = 0;
        _ry = 0;

        lock (_lock)
        {
            foreach (Binding b in _held)
                Send(b, false);
            _held.Clear();
        }
    }

    public void Dispose()
    {
        // The mouse thread isn't joined; it sees _stop after at most one more tick.
        Reset();
        _stop = true;
    }

    private void AddStick(HashSet<string> active, string prefix, short x, short y)
    {
        // StickThreshold is a fraction of full tilt, e.g. 0.5 gives about 16384.
        double threshold = _map.StickThreshold * short.MaxValue;
        // Positive Y is stick up.
        if (y > threshold) active.Add(prefix + "Up");
        if (y < -threshold) active.Add(prefix + "Down");
        if (x < -threshold) active.Add(prefix + "Left");
        if (x > threshold) active.Add(prefix + "Right");
    }

    private static void Send(Binding b, bool down)
    {
        switch (b.Kind)
        {
            case Kind.Key:
                NativeInput.Key(b.Scan, b.Extended, down);
                break;

            case Kind.MouseButton:
                NativeInput.Mouse(down ? b.DownFlag : b.UpFlag, 0, 0, 0);
                break;

            case Kind.Wheel:
                // A wheel binding scrolls one notch (120) on press only; holding it doesn't repeat
                // and release sends nothing.
                if (down) NativeInput.Mouse(NativeInput.MouseWheel, 0, 0, b.Wheel);
                break;
        }
    }

    private enum Kind { Key, MouseButton, Wheel }

    private sealed record Binding(string Name, Kind Kind, ushort Scan = 0, bool Extended = false,
        uint DownFlag = 0, uint UpFlag = 0, int Wheel = 0);

    /// <summary>
    /// The mouse tick loop already sleeps for 4ms, but Windows rounds every Sleep up to
    /// its timer resolution (15.6 ms by default), which stuttered the cursor. Raising the
    /// resolution to 1ms with timeBeginPeriod makes the Sleep do what it asks.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// Moves the pointer at a speed per tick, with a power-curve ramp so small stick movements
    /// are fine for aiming. Fractions are carried over so slow speeds still move.
    /// </summary>
    private void MouseLoop()
    {
        // Paired with timeEndPeriod in the finally so the raised timer resolution is always given
        // back.
        timeBeginPeriod(1);

        try
        {
            Stopwatch clock = Stopwatch.StartNew();
            double now = clock.Elapsed.TotalSeconds;
            double ax = 0, ay = 0;   // leftover fractions, in pixels

            while (!_stop)
            {
                Thread.Sleep(4);
                double t = clock.Elapsed.TotalSeconds;
                // Capping dt at 50 ms keeps a long stall from turning into one big jump.
                double dt = Math.Min(t - now, 0.05);   // ignore jumps after a stall
                now = t;

                double x = _rx / (double)short.MaxValue;
                double y = _ry / (double)short.MaxValue;
                // Clamped because a diagonal can exceed 1, e.g. (1, 1) gives about 1.41.
                double mag = Math.Min(1, Math.Sqrt(x * x + y * y));
                double dz = _map.Deadzone;

                if (mag <= dz)
                {
                    // Clearing leftovers in the deadzone stops a stored fraction from nudging the
                    // pointer later.
                    ax = ay = 0;
                    continue;
                }

                // Full speed at full tilt, slower near the deadzone edge.
                double r = Math.Pow((mag - dz) / (1 - dz), 1.6) * _map.MouseSpeed;
                ax += x / mag * r * dt;
                ay += -y / mag * r * dt;   // stick up is screen up

                // The cast truncates toward zero, so negatives carry too: -1.7 moves -1 and keeps
                // -0.7.
                int dx = (int)ax, dy = (int)ay;
                ax -= dx;
                ay -= dy;

                if (dx != 0 || dy != 0)
                    NativeInput.Mouse(NativeInput.MouseMove, dx, dy, 0);
            }
        }
        finally
        {
            timeEndPeriod(1);
        }
    }

    private static Dictionary<string, (ushort Scan, bool Extended)> BuildKeys()
    {
        var k = new Dictionary<string, (ushort Scan, bool Extended)>(StringComparer.OrdinalIgnoreCase);

        // Letters (rows of the main block) and digits.
        for (int i = 0; i < "QWERTYUIOP".Length; i++) k[$"{"QWERTYUIOP"[i]}"] = ((ushort)(0x10 + i), false);
        for (int i = 0; i < "ASDFGHJKL".Length; i++) k[$"{"ASDFGHJKL"[i]}"] = ((ushort)(0x1E + i), false);
        for (int i = 0; i < "ZXCVBNM".Length; i++) k[$"{"ZXCVBNM"[i]}"] = ((ushort)(0x2C + i), false);
        // Digits 1..9 map to 0x02..0x0A, and 0 follows 9 at 0x0B.
        for (int i = 1; i <= 9; i++) k[$"{i}"] = ((ushort)(0x01 + i), false);
        k["0"] = (0x0B, false);
        // F1..F10 are 0x3B..0x44; F11 and F12 fall outside that run.
        for (int i = 1; i <= 10; i++) k[$"F{i}"] = ((ushort)(0x3A + i), false);   // F1..F10
        k["F11"] = (0x57, false);
        k["F12"] = (0x58, false);

        static void Add(ushort scan, bool ext, string[] names, ref Dictionary<string, (ushort Scan, bool Extended)> k)
        { foreach (string n in names) k[n] = (scan, ext); }

        Add(0x01, false, ["Escape", "Esc"], ref k);
        Add(0x0F, false, ["Tab"], ref k);
        Add(0x1C, false, ["Enter", "Return"], ref k);
        Add(0x0E, false, ["Backspace"], ref k);
        Add(0x39, false, ["Space"], ref k);
        Add(0x2A, false, ["LeftShift", "Shift"], ref k);
        Add(0x36, false, ["RightShift"], ref k);
        Add(0x1D, false, ["LeftCtrl", "Ctrl", "Control"], ref k);
        // Right Ctrl and Right Alt share the left keys' scan codes and differ only by the extended
        // flag.
        Add(0x1D, true, ["RightCtrl"], ref k);
        Add(0x38, false, ["LeftAlt", "Alt"], ref k);
        Add(0x38, true, ["RightAlt"], ref k);
        Add(0x3A, false, ["CapsLock"], ref k);

        // Arrows and the block between them.
        Add(0x48, true, ["Up"], ref k);
        Add(0x50, true, ["Down"], ref k);
        Add(0x4B, true, ["Left"], ref k);
        Add(0x4D, true, ["Right"], ref k);
        Add(0x52, true, ["Insert"], ref k);
        Add(0x53, true, ["Delete"], ref k);
        Add(0x47, true, ["Home"], ref k);
        Add(0x4F, true, ["End"], ref k);
        Add(0x49, true, ["PageUp"], ref k);
        Add(0x51, true, ["PageDown"], ref k);

        Add(0x0C, false, ["Minus"], ref k);
        Add(0x0D, false, ["Equals"], ref k);
        Add(0x29, false, ["Grave", "Tilde"], ref k);
        Add(0x1A, false, ["LeftBracket"], ref k);
        Add(0x1B, false, ["RightBracket"], ref k);
        Add(0x27, false, ["Semicolon"], ref k);
        Add(0x28, false, ["Quote"], ref k);
        Add(0x33, false, ["Comma"], ref k);
        Add(0x34, false, ["Period"], ref k);
        Add(0x35, false, ["Slash"], ref k);
        Add(0x2B, false, ["Backslash"], ref k);

        return k;
    }

    private static Binding? Parse(string name)
    {
        // Mouse and wheel names are checked first, case-insensitively, so no key name can shadow
        // them.
        switch (name.ToLowerInvariant())
        {
            case "mouseleft": return new Binding(name, Kind.MouseButton, DownFlag: NativeInput.MouseLeftDown, UpFlag: NativeInput.MouseLeftUp);
            case "mouseright": return new Binding(name, Kind.MouseButton, DownFlag: NativeInput.MouseRightDown, UpFlag: NativeInput.MouseRightUp);
            case "mousemiddle": return new Binding(name, Kind.MouseButton, DownFlag: NativeInput.MouseMiddleDown, UpFlag: NativeInput.MouseMiddleUp);
            case "wheelup": return new Binding(name, Kind.Wheel, Wheel: 120);
            case "wheeldown": return new Binding(name, Kind.Wheel, Wheel: -120);
        }

        // Unknown names return null; the constructor logs them and leaves the action unbound.
        if (!Keys.TryGetValue(name, out var key))
            return null;

        return new Binding(name, Kind.Key, key.Scan, key.Extended);
    }
}
