// Stand-in for the ViGEm client library and the ViGEmBus driver, which Windows has and this machine
// lacks. The bus counts as installed when VIGEMBUS_STANDIN names an existing folder; the virtual pad
// writes its connects and reports to pad.log there, and plays the game's force feedback from the
// file "rumble" there ("LARGE SMALL").
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client;

/// <summary>A connection to the (stand-in) bus.</summary>
public sealed class ViGEmClient : IDisposable
{
    private readonly string _folder;

    public ViGEmClient()
    {
        _folder = Environment.GetEnvironmentVariable("VIGEMBUS_STANDIN") ?? "";
        if (_folder == "" || !Directory.Exists(_folder))
            throw new VigemBusNotFoundException();
    }

    public IXbox360Controller CreateXbox360Controller() => new Xbox360Controller(_folder);

    public void Dispose()
    {
    }
}

/// <summary>A virtual pad that logs to pad.log and reads the game's rumble from the file "rumble".</summary>
internal sealed class Xbox360Controller(string folder) : IXbox360Controller
{
    private readonly HashSet<Xbox360Button> _pressed = [];
    private readonly Dictionary<Xbox360Slider, byte> _sliders = [];
    private readonly Dictionary<Xbox360Axis, short> _axes = [];
    private (byte Large, byte Small) _lastRumble;

    public bool AutoSubmitReport { get; set; } = true;

    public event EventHandler<Xbox360FeedbackReceivedEventArgs>? FeedbackReceived;

    public void Connect() => Log("connect");

    public void Disconnect() => Log("disconnect");

    public void SetButtonState(Xbox360Button button, bool pressed)
    {
        if (pressed) _pressed.Add(button);
        else _pressed.Remove(button);
        if (AutoSubmitReport) SubmitReport();
    }

    public void SetSliderValue(Xbox360Slider slider, byte value)
    {
        _sliders[slider] = value;
        if (AutoSubmitReport) SubmitReport();
    }

    public void SetAxisValue(Xbox360Axis axis, short value)
    {
        _axes[axis] = value;
        if (AutoSubmitReport) SubmitReport();
    }

    public void SubmitReport()
    {
        string buttons = string.Join(",", Enum.GetValues(typeof(Xbox360Button)).Cast<Xbox360Button>().Where(_pressed.Contains));
        string sliders = string.Join(" ", Enum.GetValues(typeof(Xbox360Slider)).Cast<Xbox360Slider>()
            .Select(s => $"{s}={(_sliders.TryGetValue(s, out byte v) ? v : 0)}"));
        string axes = string.Join(" ", Enum.GetValues(typeof(Xbox360Axis)).Cast<Xbox360Axis>()
            .Select(a => $"{a}={(_axes.TryGetValue(a, out short v) ? v : 0)}"));
        Log($"report buttons={buttons} {sliders} {axes}");

        // The game's side of force feedback: a changed "LARGE SMALL" pair is raised once.
        string file = Path.Combine(folder, "rumble");
        string[] parts = File.Exists(file) ? File.ReadAllText(file).Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries) : [];
        if (parts.Length == 2 && byte.TryParse(parts[0], out byte large) && byte.TryParse(parts[1], out byte small)
            && (large, small) != _lastRumble)
        {
            _lastRumble = (large, small);
            FeedbackReceived?.Invoke(this, new Xbox360FeedbackReceivedEventArgs(large, small));
        }
    }

    private void Log(string line) => File.AppendAllText(Path.Combine(folder, "pad.log"), line + Environment.NewLine);
}
