namespace LantaVex;

/// <summary>
/// Destination of the gamepad states received from the phone. Two implementations:
/// KeyboardMouseOutput turns the state into key presses and mouse movement (always available);
/// XboxOutput drives a virtual Xbox 360 controller through ViGEmBus.
/// </summary>
public interface IGamepadOutput : IDisposable
{
    /// <summary>Protocol.ModeXbox = virtual Xbox 360 controller, otherwise keyboard and mouse.</summary>
    byte Mode { get; }

    /// <summary>Name shown in the log.</summary>
    string Name { get; }

    /// <summary>
    /// Receives a complete state each time. XboxOutput sends every button and axis from it in a
    /// single report.
    /// </summary>
    void Apply(GamepadState state);

    /// <summary>Returns the output to its resting state.</summary>
    void Reset();

    /// <summary>Large and small motor of the last rumble the game asked for: 0 = stopped.</summary>
    (byte Large, byte Small) Rumble { get; }
}
