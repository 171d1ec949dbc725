using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

// SENDINPUT_LOG, the registry and port 50505 are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaVex.Tests;

/// <summary>Packets as the phone app builds them, and waiting that keeps Windows Forms running.</summary>
internal static class TestKit
{
    public static byte[] Packet(byte type, params byte[] body) =>
        [.. Encoding.ASCII.GetBytes("UBGP"), Protocol.Version, type, .. body];

    public static byte[] State(uint seq, ushort buttons = 0, byte lt = 0, byte rt = 0, short lx = 0, short ly = 0, short rx = 0, short ry = 0)
    {
        var body = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(body, seq);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(4), buttons);
        body[6] = lt;
        body[7] = rt;
        BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(8), lx);
        BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(10), ly);
        BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(12), rx);
        BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(14), ry);
        return Packet(Protocol.TypeState, body);
    }

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string TempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>Polls until <paramref name="done" /> holds, running posted Windows Forms work meanwhile.</summary>
    public static void Until(Func<bool> done, string what, int timeoutMs = 5000)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !done(); Thread.Sleep(20))
        {
            Application.DoEvents();
            if (clock.ElapsedMilliseconds > timeoutMs)
                Assert.Fail("Timed out waiting for " + what);
        }
    }
}

/// <summary>The phone's side of the link: a UDP socket on loopback.</summary>
internal sealed class Phone : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    public void Send(byte[] packet) =>
        _udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, Protocol.Port));

    /// <summary>The next packet that arrives within the timeout, or null.</summary>
    public byte[]? Receive(int timeoutMs = 500)
    {
        _udp.Client.ReceiveTimeout = timeoutMs;
        try
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            return _udp.Receive(ref from);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public void Dispose() => _udp.Dispose();
}

/// <summary>Points the SendInput stand-in at a file of its own and reads the lines it writes.</summary>
internal sealed class SendInputLog : IDisposable
{
    private readonly string _path = Path.GetTempFileName();
    private int _read;

    public SendInputLog() => Environment.SetEnvironmentVariable("SENDINPUT_LOG", _path);

    /// <summary>The lines written since the last call.</summary>
    public string[] Take()
    {
        var lines = File.ReadAllLines(_path);
        var fresh = lines.Skip(_read).ToArray();
        _read = lines.Length;
        return fresh;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SENDINPUT_LOG", null);
        File.Delete(_path);
    }
}
