// Stand-in for the ViGEm client library (see ViGEmClient.cs).
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets;

/// <summary>A virtual Xbox 360 pad on the bus.</summary>
public interface IXbox360Controller
{
    /// <summary>When true, every setter sends a report at once.</summary>
    bool AutoSubmitReport { get; set; }

    /// <summary>Raised with the game's vibration for the pad.</summary>
    event EventHandler<Xbox360FeedbackReceivedEventArgs>? FeedbackReceived;

    void Connect();
    void Disconnect();
    void SetButtonState(Xbox360Button button, bool pressed);
    void SetSliderValue(Xbox360Slider slider, byte value);
    void SetAxisValue(Xbox360Axis axis, short value);
    void SubmitReport();
}
