// Stand-in for the ViGEm client library (see ViGEmClient.cs).
namespace Nefarius.ViGEm.Client.Targets.Xbox360;

/// <summary>The pad's buttons, in the order pad.log lists them.</summary>
public enum Xbox360Button
{
    Up, Down, Left, Right, Start, Back, LeftThumb, RightThumb,
    LeftShoulder, RightShoulder, Guide, A, B, X, Y,
}

public enum Xbox360Slider { LeftTrigger, RightTrigger }

public enum Xbox360Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }

/// <summary>The game's vibration: 0..255 per motor, 0 = stopped.</summary>
public sealed class Xbox360FeedbackReceivedEventArgs(byte largeMotor, byte smallMotor) : EventArgs
{
    public byte LargeMotor { get; } = largeMotor;
    public byte SmallMotor { get; } = smallMotor;
}
