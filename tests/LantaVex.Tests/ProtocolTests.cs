/*
 * Checks Protocol's parsing and packet building against packets made as TestKit makes them.
 */
namespace LantaVex.Tests;

public class ProtocolTests
{
    [Fact]
    public void ForeignOrShortPacketsAreRejected()
    {
        byte[] state = TestKit.State(1);
        Assert.True(Protocol.TryParseState(state, out _));

        // Copies with a wrong first magic byte and with a version one too high.
        byte[] magic = [.. state];
        magic[0] = (byte)'X';
        byte[] version = [.. state];
        version[4] = Protocol.Version + 1;
        Assert.False(Protocol.TryGetType(magic, out _));
        Assert.False(Protocol.TryGetType(version, out _));
        // A header one byte short, then a state one byte short.
        Assert.False(Protocol.TryGetType(state.AsSpan(0, Protocol.HeaderSize - 1), out _));
        Assert.False(Protocol.TryParseState(state.AsSpan(0, state.Length - 1), out _));
    }

    [Fact]
    public void PongEchoesTheNonceWithTheMode()
    {
        byte[] nonce = [1, 2, 3, 4, 5, 6, 7, 8];

        // The pong keeps the 8-byte nonce and puts the mode where the ping had its last byte.
        Assert.Equal(TestKit.Packet(Protocol.TypePong, [.. nonce, Protocol.ModeXbox]),
            Protocol.Pong(TestKit.Packet(Protocol.TypePing, [.. nonce, 0]), Protocol.ModeXbox));
    }

    [Fact]
    public void DiscoverReplyCutsTheNameAt60Characters()
    {
        byte[] reply = Protocol.DiscoverReply(Protocol.ModeXbox, new string('n', 61));

        // Header, one mode byte and 60 name bytes: the 61st 'n' is cut.
        Assert.Equal(Protocol.HeaderSize + 1 + 60, reply.Length);
    }
}
