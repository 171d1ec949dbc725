/*
 * Checks the server's link rules through a loopback Phone and a RecordingOutput that keeps each
 * applied state's sequence number and counts resets. The rules are ordering across the 32-bit
 * wrap, a second sender held off until the first goes silent, and rumble sent back while the phone
 * streams.
 */
namespace LantaVex.Tests;

/// <summary>The link rules, with an output that records what the server hands it.</summary>
public class GamepadServerTests : IDisposable
{
    private sealed class RecordingOutput : IGamepadOutput
    {
        private readonly List<uint> _applied = [];
        public int Resets;

        public byte Mode => Protocol.ModeXbox;
        public string Name => "recording";
        public (byte Large, byte Small) Rumble { get; set; }

        public void Apply(GamepadState state)
        {
            // The server applies states from its own thread while the test reads Applied, hence
            // the lock.
            lock (_applied) _applied.Add(state.Seq);
        }

        public void Reset() => Interlocked.Increment(ref Resets);

        public void Dispose()
        {
        }

        public uint[] Applied()
        {
            // Returns a copy, so the caller can check it while the server keeps adding.
            lock (_applied) return [.. _applied];
        }
    }

    private readonly RecordingOutput _output = new();
    private readonly GamepadServer _server;
    private readonly Phone _phone = new();

    public GamepadServerTests()
    {
        _server = new GamepadServer(_output, verbose: false);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _phone.Dispose();
    }

    [Fact]
    public void OnlyNewerSequenceNumbersApplyAcrossTheWrap()
    {
        // Trace: FFFFFFFE applies and FFFFFFFF is newer, so it applies too. Its duplicate is
        // dropped, 0 counts as newer across the wrap, FFFFFFFE is then older and dropped, and 1
        // applies.
        foreach (uint seq in new uint[] { 0xFFFFFFFE, 0xFFFFFFFF, 0xFFFFFFFF, 0, 0xFFFFFFFE, 1 })
            _phone.Send(TestKit.State(seq));

        TestKit.Until(() => _output.Applied().Contains(1u), "the last state");
        Assert.Equal([0xFFFFFFFE, 0xFFFFFFFF, 0, 1], _output.Applied());
    }

    [Fact]
    public void OtherSendersWaitUntilThePhoneIsSilentFor1Second()
    {
        using var other = new Phone();
        _phone.Send(TestKit.State(1));
        TestKit.Until(() => _server.Phone is not null, "the phone");

        // While the phone is linked, another sender's state and even its Bye change nothing: no
        // apply, no reset, same phone.
        other.Send(TestKit.State(100));
        other.Send(TestKit.Packet(Protocol.TypeBye));
        Thread.Sleep(200);
        Assert.Equal([1u], _output.Applied());
        Assert.Equal(0, _output.Resets);
        Assert.NotNull(_server.Phone);

        // Only after about 1 s without packets is the phone dropped, and then the other sender is
        // taken.
        TestKit.Until(() => _server.Phone is null, "the silence timeout", 2000);
        other.Send(TestKit.State(101));
        TestKit.Until(() => _output.Applied().Contains(101u), "the other sender");
    }

    [Fact]
    public void RumbleIsResentWhileItLastsAndTwiceAfterItStops()
    {
        uint seq = 0;
        // The phone keeps streaming states, as it does, and collects the rumble packets in between.
        List<byte[]> Listen(int ms)
        {
            var got = new List<byte[]>();
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms;)
            {
                _phone.Send(TestKit.State(++seq));
                if (_phone.Receive(50) is { } packet) got.Add(packet);
            }
            return got;
        }
        // The output's initial (0, 0) rumble sends nothing.
        Assert.Empty(Listen(200));

        _output.Rumble = (200, 50);
        var lasting = Listen(600);
        // A held rumble keeps being resent: 4 to 7 packets in 600 ms.
        Assert.InRange(lasting.Count, 4, 7);
        Assert.All(lasting, p => Assert.Equal(TestKit.Packet(Protocol.TypeRumble, 200, 50), p));

        _output.Rumble = (0, 0);
        var stopped = Listen(600);
        // Stopping gives exactly three (0, 0) packets, then silence.
        Assert.Equal(3, stopped.Count);
        Assert.All(stopped, p => Assert.Equal(TestKit.Packet(Protocol.TypeRumble, 0, 0), p));
    }
}
