using System.Buffers.Binary;
using System.Text;

namespace LantaVex;

/// <summary>
/// The phone app streams the state of an emulated Xbox 360 controller over UDP.
/// Packet = 6-byte header (magic "UBGP", version, type) + little-endian body.
/// </summary>
public static class Protocol
{
    public const int Port = 50505;
    public const byte Version = 1;
    public const int HeaderSize = 6;

    public const byte TypeState = 1;        // phone -> PC
    public const byte TypePing = 2;         // phone -> PC  {long nonce, byte}
    public const byte TypePong = 3;         // PC -> phone  {long nonce, byte mode}
    public const byte TypeDiscover = 4;     // phone -> broadcast, "find the PC"
    public const byte TypeDiscoverReply = 5;// PC -> phone {byte mode, utf8 pc name}
    public const byte TypeBye = 6;          // either way, app closed/backgrounded
    public const byte TypeRumble = 7;       // PC -> phone (games can vibrate player)

    public const byte ModeKeyboard = 0;     // keyboard/mouse fallback
    public const byte ModeXbox = 1;         // ViGEm virtual Xbox 360

    // Button bits.
    public const ushort DpadUp = 1 << 0;
    public const ushort DpadDown = 1 << 1;
    public const ushort DpadLeft = 1 << 2;
    public const ushort DpadRight = 1 << 3;
    public const ushort Start = 1 << 4;
    public const ushort Back = 1 << 5;
    public const ushort LeftThumb = 1 << 6;
    public const ushort RightThumb = 1 << 7;
    public const ushort LeftShoulder = 1 << 8;
    public const ushort RightShoulder = 1 << 9;
    public const ushort Guide = 1 << 10;
    /// <summary>
    /// Bit 11 is unused. All the values equal XInput's button flags.
    /// </summary>
    public const ushort A = 1 << 12;
    public const ushort B = 1 << 13;
    public const ushort X = 1 << 14;
    public const ushort Y = 1 << 15;

    /// <summary>True if the packet looks like one of ours; <paramref name="type" /> is its type byte.</summary>
    public static bool TryGetType(ReadOnlySpan<byte> data, out byte type)
    {
        type = 0;
        // Anything shorter than the header, or with the wrong magic or version, is rejected, and
        // type stays 0.
        if (data.Length < HeaderSize) return false;
        if (data[0] != (byte)'U' || data[1] != (byte)'B' || data[2] != (byte)'G' || data[3] != (byte)'P')
            return false;
        // Packets from an app with another version are ignored entirely, not half-parsed.
        if (data[4] != Version) return false;
        type = data[5];
        return true;
    }

    public static bool TryParseState(ReadOnlySpan<byte> data, out GamepadState state)
    {
        state = default;
        // The body is 16 bytes: seq 4, buttons 2, two trigger bytes, and four 2-byte sticks.
        // Longer packets are accepted and any extra bytes are ignored.
        if (data.Length < HeaderSize + 16) return false;
        var b = data[HeaderSize..];
        state = new GamepadState(
            Seq: BinaryPrimitives.ReadUInt32LittleEndian(b),
            Buttons: BinaryPrimitives.ReadUInt16LittleEndian(b[4..]),
            LeftTrigger: b[6],
            RightTrigger: b[7],
            LX: BinaryPrimitives.ReadInt16LittleEndian(b[8..]),
            LY: BinaryPrimitives.ReadInt16LittleEndian(b[10..]),
            RX: BinaryPrimitives.ReadInt16LittleEndian(b[12..]),
            RY: BinaryPrimitives.ReadInt16LittleEndian(b[14..]));
        return true;
    }

    public static byte[]? Pong(ReadOnlySpan<byte> ping, byte mode)
    {
        // The ping body needs the 8-byte nonce plus 1 byte. Null means no reply is sent.
        if (ping.Length < HeaderSize + 8 + 1) return null;
        var packet = Header(TypePong, 8 + 1);
        // The nonce is echoed byte for byte, so no endianness conversion is involved. The mode
        // replaces the ping's trailing byte.
        ping.Slice(HeaderSize, 8).CopyTo(packet.AsSpan(HeaderSize));
        packet[HeaderSize + 8] = mode;
        return packet;
    }

    /// <summary>Force-feedback from the game to the paired phone (0..255 per motor, 0 = stop).</summary>
    public static byte[] Rumble(byte large, byte small)
    {
        var packet = Header(TypeRumble, 2);
        packet[HeaderSize] = large;
        packet[HeaderSize + 1] = small;
        return packet;
    }

    public static byte[] DiscoverReply(byte mode, string pcName)
    {
        // Cutting at 60 UTF-16 chars caps the name at 180 UTF-8 bytes, so the packet is at most
        // 187 bytes.
        var name = Encoding.UTF8.GetBytes(pcName.Length > 60 ? pcName[..60] : pcName);
        var packet = Header(TypeDiscoverReply, 1 + name.Length);
        packet[HeaderSize] = mode;
        // There is no length prefix; the name runs to the end of the packet.
        name.CopyTo(packet.AsSpan(HeaderSize + 1));
        return packet;
    }

    private static byte[] Header(byte type, int bodySize)
    {
        // Example: Rumble gives 6 + 2 = 8 bytes.
        var packet = new byte[HeaderSize + bodySize];
        packet[0] = (byte)'U';
        packet[1] = (byte)'B';
        packet[2] = (byte)'G';
        packet[3] = (byte)'P';
        packet[4] = Version;
        packet[5] = type;
        return packet;
    }
}

/// <summary>Decoded body of a TypeState packet.</summary>
public readonly record struct GamepadState(
    uint Seq,
    ushort Buttons,
    byte LeftTrigger, byte RightTrigger,
    short LX, short LY, short RX, short RY)
{
    /// <summary>
    /// This is true if any bit of the mask is set, not all of them.
    /// </summary>
    public bool Has(ushort mask) => (Buttons & mask) != 0;

    public override string ToString() =>
        $"buttons={Buttons:X4} LT={LeftTrigger,3} RT={RightTrigger,3} " +
        $"L=({LX,6},{LY,6}) R=({RX,6},{RY,6})";
}
