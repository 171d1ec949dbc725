using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace LantaVex;

/// <summary>
/// Sink gamepad virtuale Xbox 360 tramite ViGEmBus: Windows e i giochi lo vedono esattamente come
/// un Wireless Receiver reale.
/// </summary>
public sealed class XboxOutput : IGamepadOutput
{
    private readonly ViGEmClient _client;
    private readonly IXbox360Controller _pad;

    // Stato del rumble: scritto dal thread USB interno di ViGEm, letto dal thread di rete.
    private volatile int _rumble;

    /// <summary>
    /// Maps each bit of the phone's button mask to a pad button. Bits not listed, such as 0x0800,
    /// are ignored.
    /// </summary>
    private static readonly (ushort Bit, Xbox360Button Button)[] Buttons =
    {
        (0x0001, Xbox360Button.Up),
        (0x0002, Xbox360Button.Down),
        (0x0004, Xbox360Button.Left),
        (0x0008, Xbox360Button.Right),
        (0x0010, Xbox360Button.Start),
        (0x0020, Xbox360Button.Back),
        (0x0040, Xbox360Button.LeftThumb),
        (0x0080, Xbox360Button.RightThumb),
        (0x0100, Xbox360Button.LeftShoulder),
        (0x0200, Xbox360Button.RightShoulder),
        (0x0400, Xbox360Button.Guide),
        (0x1000, Xbox360Button.A),
        (0x2000, Xbox360Button.B),
        (0x4000, Xbox360Button.X),
        (0x8000, Xbox360Button.Y),
    };

    public byte Mode => 1;

    /// <summary>Motore grande e piccolo dell'ultimo rumble richiesto dal telefono: 0 = fermo.</summary>
    public (byte Large, byte Small) Rumble
    {
        get
        {
            var r = _rumble;
            return ((byte)(r >> 8), (byte)r);
        }
    }

    public string Name => "Xbox controller (ViGEmBus)";

    private XboxOutput(ViGEmClient client, IXbox360Controller pad)
    {
        _client = client;
        _pad = pad;
        // Both motors are packed into one int, so the network thread gets a matching pair from one
        // volatile read. For example, large 200 and small 50 give 51250.
        _pad.FeedbackReceived += (_, e) => _rumble = (e.LargeMotor << 8) | e.SmallMotor;
    }

    /// <summary>Prova a creare il pad; restituisce false se ViGEmBus non e' presente.</summary>
    public static bool TryCreate(out XboxOutput? output, out string error)
    {
        output = null;
        error = "";
        ViGEmClient? client = null;
        try
        {
            client = new ViGEmClient();
            var pad = client.CreateXbox360Controller();
            // Reports are sent by hand so Apply can set every field and send one complete report.
            // Otherwise each setter would send a partial one.
            pad.AutoSubmitReport = false;
            pad.Connect();
            output = new XboxOutput(client, pad);
            return true;
        }
        catch (Exception ex)
        {
            // The client is released here because no XboxOutput took ownership of it.
            client?.Dispose();
            error = ex is VigemBusNotFoundException ? "ViGEmBus driver is not installed" : ex.Message;
            return false;
        }
    }

    public void Apply(GamepadState s)
    {
        // Every button is written on each call, so each state fully replaces the previous one.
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

    public void Reset() => Apply(default);

    public void Dispose()
    {
        try
        {
            // Sent as released before disconnecting so a game does not keep seeing held input.
            // Errors are ignored so the client is always disposed.
            Reset();
            _pad.Disconnect();
        }
        catch
        {
        }
        _client.Dispose();
    }
}
