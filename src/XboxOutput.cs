/*
 * Drives one virtual Xbox 360 controller through a ViGEm client. TryCreate connects the pad with
 * automatic reporting off, so Apply sets every button, trigger and stick from a GamepadState and
 * sends them as a single report. Rumble feedback arrives through an event and is packed into one
 * int, so a reader gets both motors from a single read. Dispose sends a neutral report and
 * disconnects before freeing the client.
 */
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace LantaVex;

/// <summary>
/// Virtual Xbox 360 gamepad sink through ViGEmBus: Windows and games see it exactly like
/// a real Wireless Receiver.
/// </summary>
public sealed class XboxOutput : IGamepadOutput
{
    private readonly ViGEmClient _client;
    private readonly IXbox360Controller _pad;

    // Rumble state: written by ViGEm's internal USB thread, read by the network thread.
    private volatile int _rumble;

    /// <summary>
    /// Apply walks every entry, so buttons missing from the state are explicitly released, not left
    /// pressed.
    /// </summary>
    private static readonly (ushort Bit, Xbox360Button Button)[] Buttons =
    {
        (Protocol.DpadUp, Xbox360Button.Up),
        (Protocol.DpadDown, Xbox360Button.Down),
        (Protocol.DpadLeft, Xbox360Button.Left),
        (Protocol.DpadRight, Xbox360Button.Right),
        (Protocol.Start, Xbox360Button.Start),
        (Protocol.Back, Xbox360Button.Back),
        (Protocol.LeftThumb, Xbox360Button.LeftThumb),
        (Protocol.RightThumb, Xbox360Button.RightThumb),
        (Protocol.LeftShoulder, Xbox360Button.LeftShoulder),
        (Protocol.RightShoulder, Xbox360Button.RightShoulder),
        (Protocol.Guide, Xbox360Button.Guide),
        (Protocol.A, Xbox360Button.A),
        (Protocol.B, Xbox360Button.B),
        (Protocol.X, Xbox360Button.X),
        (Protocol.Y, Xbox360Button.Y),
    };

    public byte Mode => Protocol.ModeXbox;

    /// <summary>Large and small motor of the last rumble the game asked for: 0 = stopped.</summary>
    public (byte Large, byte Small) Rumble
    {
        get
        {
            // The field is copied once, so both bytes come from the same snapshot. For example,
            // 0x8040 gives Large 0x80 and Small 0x40.
            var r = _rumble;
            return ((byte)(r >> 8), (byte)r);
        }
    }

    public string Name => "Xbox controller (ViGEmBus)";

    private XboxOutput(ViGEmClient client, IXbox360Controller pad)
    {
        _client = client;
        _pad = pad;
        // The large motor goes into bits 8–15 and the small motor into bits 0–7, matching how
        // Rumble unpacks them.
        _pad.FeedbackReceived += (_, e) => _rumble = (e.LargeMotor << 8) | e.SmallMotor;
    }

    /// <summary>Tries to create the pad; returns false if ViGEmBus is not there.</summary>
    public static bool TryCreate(out XboxOutput? output, out string error)
    {
        output = null;
        error = "";
        ViGEmClient? client = null;
        try
        {
            client = new ViGEmClient();
            var pad = client.CreateXbox360Controller();
            // With automatic submission off, the separate setters in Apply do not each send a
            // report; SubmitReport sends them together.
            pad.AutoSubmitReport = false;
            pad.Connect();
            output = new XboxOutput(client, pad);
            return true;
        }
        catch (Exception ex)
        {
            // If any step fails after the client exists, the client is disposed here and output
            // stays null.
            client?.Dispose();
            error = ex is VigemBusNotFoundException ? "ViGEmBus driver is not installed" : ex.Message;
            return false;
        }
    }

    public void Apply(GamepadState s)
    {
        foreach (var (bit, button) in Buttons)
        {
            _pad.SetButtonState(button, s.Has(bit));
        }
        _pad.SetSliderValue(Xbox360Slider.LeftTrigger, s.LeftTrigger);
        _pad.SetSliderValue(Xbox360Slider.RightTrigger, s.RightTrigger);
        _pad.SetAxisValue(Xbox360Axis.LeftThumbX, s.LX);
        _pad.SetAxisValue(Xbox360Axis.LeftThumbY, s.LY);
        _pad.SetAxisValue(Xbox360Axis.RightThumbX, s.RX);
        _pad.SetAxisValue(Xbox360Axis.RightThumbY, s.RY);
        _pad.SubmitReport();
    }

    /// <summary>
    /// A default state has no buttons, zero triggers and all stick axes at zero.
    /// </summary>
    public void Reset() => Apply(default);

    public void Dispose()
    {
        // Errors from the neutral report or the disconnect are swallowed so that the client is
        // still disposed.
        try
        {
            Reset();
            _pad.Disconnect();
        }
        catch
        {
        }
        _client.Dispose();
    }
}
