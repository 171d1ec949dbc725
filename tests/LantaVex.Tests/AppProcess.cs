using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LantaVex.Tests;

/// <summary>LantaVex.exe started as its users start it: under mono, with the stand-ins of stubs/.</summary>
internal sealed class AppProcess : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    private readonly Process _process;

    public AppProcess(string args, Dictionary<string, string>? env = null)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "src/bin/Debug/net48/LantaVex.exe")}\" {args}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        string win32 = Path.Combine(Root, "stubs/win32");
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = win32;
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(win32, "libkernel32.so");
        info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs/bin") + ":" + info.EnvironmentVariables["PATH"];
        foreach (var pair in env ?? [])
            info.EnvironmentVariables[pair.Key] = pair.Value;
        _process = Process.Start(info)!;
    }

    /// <summary>Sends one packet to the program's port and returns the reply, or null.</summary>
    public static byte[]? Ask(byte[] packet, int timeoutMs = 500)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = timeoutMs;
        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, Protocol.Port));
        try
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            return udp.Receive(ref from);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>Discover packets until the program answers (it is listening), for up to 20 s.</summary>
    public byte[] WaitForDiscoverReply()
    {
        var discover = new byte[] { (byte)'U', (byte)'B', (byte)'G', (byte)'P', Protocol.Version, Protocol.TypeDiscover };
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 20 && !_process.HasExited;)
            if (Ask(discover) is { } reply)
                return reply;
        throw new TimeoutException("LantaVex did not answer: " + _process.StandardError.ReadToEnd());
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
