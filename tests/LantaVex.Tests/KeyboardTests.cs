/*
 * Loads keymaps through KeyMap.LoadOrCreate from a temp file and plays GamepadStates into a
 * KeyboardMouseOutput. Each key and mouse event it sends is read back through SendInputLog.Take,
 * which returns only the lines written since the last call.
 */
namespace LantaVex.Tests;

/// <summary>Keyboard and mouse mode: keymap.json read as Program reads it, played through SendInput.</summary>
public class KeyboardTests : IDisposable
{
    private readonly SendInputLog _input = new();
    private readonly string _file = Path.GetTempFileName();

    public void Dispose()
    {
        _input.Dispose();
        File.Delete(_file);
    }

    private KeyboardMouseOutput Load(string json)
    {
        File.WriteAllText(_file, json);
        return new KeyboardMouseOutput(KeyMap.LoadOrCreate(_file));
    }

    [Fact]
    public void MissingKeymapGetsTheTemplateAndButtonsPressKeys()
    {
        // Deleting the file makes LoadOrCreate write its template there.
        File.Delete(_file);
        using var output = new KeyboardMouseOutput(KeyMap.LoadOrCreate(_file));
        Assert.Contains("\"LeftStickUp\": \"W\"", File.ReadAllText(_file));

        output.Apply(new GamepadState(1, Protocol.A, 0, 0, 0, 0, 0, 0));
        output.Apply(default);

        Assert.Equal(["key scan=0x39 extended=0 down", "key scan=0x39 extended=0 up"], _input.Take());
    }

    [Fact]
    public void UserFileKeepsDefaultsForWhatItLeavesOut()
    {
        using var output = Load("""
            // Comments, trailing commas and any case are fine.
            { "buttons": { "a": "X", "B": "", "x": "NoSuchKey", }, "rightstick": "stick", }
            """);

        // All four face buttons at once, so each entry's effect shows in one batch.
        output.Apply(new GamepadState(1, Protocol.A | Protocol.B | Protocol.X | Protocol.Y, 0, 0, 0, 0, 0, 0));

        // A is the user's X, B and X press nothing, Y keeps its default E.
        Assert.Equal(["key scan=0x12 extended=0 down", "key scan=0x2D extended=0 down"], _input.Take().OrderBy(l => l));
        Assert.Contains(AppLog.Snapshot(), line => line.EndsWith("keymap.json: unknown key \"NoSuchKey\" for x, ignored."));
    }

    [Fact]
    public void UnreadableKeymapGivesTheDefaultsAndIsKept()
    {
        // Truncated JSON: defaults are used, the file is left as it was, and the failure is
        // logged.
        using var output = Load("{ \"Buttons\": ");

        output.Apply(new GamepadState(1, Protocol.A, 0, 0, 0, 0, 0, 0));

        Assert.Equal(["key scan=0x39 extended=0 down"], _input.Take());
        Assert.Equal("{ \"Buttons\": ", File.ReadAllText(_file));
        Assert.Contains(AppLog.Snapshot(), line => line.Contains($"Could not read {Path.GetFileName(_file)}"));
    }

    [Fact]
    public void TriggersAndSticksPressPastTheirThresholds()
    {
        using var output = Load("{}");

        // Arguments run seq, buttons, lt, rt, lx, ly, rx, ry. Left trigger 129 sends the 0x0008
        // mouse event, while right trigger 128 and left stick Y 16383 send nothing.
        output.Apply(new GamepadState(1, 0, 129, 128, 0, 16383, 0, 0));
        Assert.Equal(["mouse flags=0x0008 dx=0 dy=0 wheel=0"], _input.Take());

        // Now right trigger 129 adds the 0x0002 event and both left stick axes at magnitude 16384
        // press keys; the still-held left trigger sends nothing again.
        output.Apply(new GamepadState(2, 0, 129, 129, -16384, 16384, 0, 0));
        Assert.Equal(["key scan=0x11 extended=0 down", "key scan=0x1E extended=0 down", "mouse flags=0x0002 dx=0 dy=0 wheel=0"],
            _input.Take().OrderBy(l => l));
    }

    [Fact]
    public void RightStickMovesThePointerOrPressesKeys()
    {
        using (var stick = Load("{ \"RightStick\": \"Stick\" }"))
        {
            // In Stick mode the right stick at full right presses one extended key.
            stick.Apply(new GamepadState(1, 0, 0, 0, 0, 0, short.MaxValue, 0));
            Thread.Sleep(100);
            Assert.Equal(["key scan=0x4D extended=1 down"], _input.Take());
        }
        // Drops what disposing the first output wrote, so the mouse check sees only its own lines.
        _input.Take();

        using var mouse = Load("{ \"RightStick\": \"Mouse\" }");
        mouse.Apply(new GamepadState(1, 0, 0, 0, 0, 0, short.MaxValue, short.MaxValue));
        Thread.Sleep(100);
        mouse.Reset();

        // Each line is split on spaces; below, m[2][3..] and m[3][3..] drop the dx= and dy=
        // prefixes.
        var moves = _input.Take().Select(l => l.Split(' ')).ToArray();
        Assert.NotEmpty(moves);
        // Right and up: stick up is screen up.
        Assert.All(moves, m => Assert.True(m[1] == "flags=0x0001" && int.Parse(m[2][3..]) > 0 && int.Parse(m[3][3..]) < 0, string.Join(" ", m)));
    }

    [Fact]
    public void ResetReleasesEveryHeldKey()
    {
        using var output = Load("{}");
        // Holds A, LeftShoulder and a full left trigger, then clears the lines they sent.
        output.Apply(new GamepadState(1, Protocol.A | Protocol.LeftShoulder, 255, 0, 0, 0, 0, 0));
        _input.Take();

        output.Reset();

        // Reset sends an up for each held key and the 0x0010 mouse event; sorting makes their
        // order irrelevant.
        Assert.Equal(["key scan=0x10 extended=0 up", "key scan=0x39 extended=0 up", "mouse flags=0x0010 dx=0 dy=0 wheel=0"], _input.Take().OrderBy(l => l));
    }
}
