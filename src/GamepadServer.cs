using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LantaVex;

/// <summary>
/// Receives controller-state datagrams and feeds them to an IGamepadOutput backend.
/// Only a newer sequence number is applied, and state frames from endpoints other than
/// the connected phone are ignored; ping and discover are answered to anyone.
/// </summary>
public sealed class GamepadServer : IDisposable
{
    private const int PhoneTimeoutMs = 1000;

    private readonly IGamepadOutput _output;
    private readonly bool _verbose;
    private UdpClient? _udp;
    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>The connected phone's address, or null. Fired on change (any thread).</summary>
    public event Action<IPAddress?>? PhoneChanged;

    /// <summary>The connected phone's address, or null.</summary>
    public IPAddress? Phone { get; private set; }

    public GamepadServer(IGamepadOutput output, bool verbose)
    {
        _output = output;
        _verbose = verbose;
    }

    public void Start()
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, Protocol.Port));
        // The short timeout keeps the loop turning without traffic, so shutdown, rumble resends
        // and the silence check still run.
        _udp.Client.ReceiveTimeout = 100;
        // Turn off SIO_UDP_CONNRESET so ICMP "port unreachable" replies don't break receiving. It is a
        // Winsock-only control.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            _udp.Client.IOControl(unchecked((int)0x9800000C), new byte[1], null);

        _thread = new Thread(Loop) { IsBackground = true, Name = "udp", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Dispose()
    {
        _stop = true;
        // Bounded wait: Receive times out every 100 ms, so the loop normally sees _stop well
        // within this second.
        _thread?.Join(PhoneTimeoutMs);
        // Runs after the loop had its chance to exit, so a late Apply is less likely to press
        // buttons again after the reset.
        _output.Reset();   // recenter sticks, release buttons, stop the vibration
        // Disposing the socket makes a Receive still in progress throw ObjectDisposedException,
        // which ends the loop.
        _udp?.Dispose();
    }

    /// <summary>IPv4 addresses worth showing, plus the interface name (tray tooltip/menu).</summary>
    public static List<(string Address, string Interface)> LocalAddresses()
    {
        return [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderBy(n => IsVirtual(n) ? 1 : 0)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => (Address: a.Address.ToString(), Interface: n.Name)))];
    }

    private static bool IsVirtual(NetworkInterface n)
    {
        // Hyper-V / WSL / VMware / VPN adapters rarely carry the phone's traffic.
        string text = (n.Name + " " + n.Description).ToLowerInvariant();
        return text.Contains("virtual") || text.Contains("vethernet") || text.Contains("hyper-v") ||
               text.Contains("vmware") || text.Contains("wsl");
    }

    private void SetPhone(IPEndPoint? endpoint)
    {
        Phone = endpoint?.Address;
        PhoneChanged?.Invoke(Phone);
    }

    private void Loop()
    {
        UdpClient udp = _udp!;
        IPEndPoint? phone = null;
        uint lastSeq = 0;
        bool haveSeq = false;
        long lastSeenMs = 0, lastLogMs = 0, lastRumbleMs = 0;
        (byte Large, byte Small) lastRumble = (0, 0);
        int rumbleRepeats = 0;
        Stopwatch now = Stopwatch.StartNew();

        while (!_stop)
        {
            byte[]? data = null;
            IPEndPoint remote = new(IPAddress.Any, 0);
            try
            {
                data = udp.Receive(ref remote);
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.TimedOut)
            {
                // ConnectionReset means an earlier write failed; timeout just lets us re-check shutdown.
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            // Taken even when Receive timed out, so the silence timeout below still fires with no
            // packets arriving.
            long t = now.ElapsedMilliseconds;

            try
            {
                if (data is not null && Protocol.TryGetType(data, out byte type))
                {
                    switch (type)
                    {
                        case Protocol.TypePing:
                            // A null pong means no reply is sent.
                            byte[]? pong = Protocol.Pong(data, _output.Mode);
                            if (pong is not null)
                                udp.Send(pong, pong.Length, remote);
                            break;

                        case Protocol.TypeDiscover:
                            byte[] reply = Protocol.DiscoverReply(_output.Mode, Environment.MachineName);
                            udp.Send(reply, reply.Length, remote);
                            break;

                        case Protocol.TypeState:
                            if (!Protocol.TryParseState(data, out GamepadState s))
                                break;

                            // IPEndPoint equality compares address and port, so the same phone
                            // sending from a new port counts as a new sender.
                            if (!remote.Equals(phone))
                            {
                                // Connect to the first sender; ignore others until it goes silent for a while.
                                if (phone is not null && t - lastSeenMs < PhoneTimeoutMs)
                                    break;

                                phone = remote;
                                // Forgets the old sequence so the new phone's first frame is
                                // accepted whatever its number.
                                haveSeq = false;
                                // Against a (0, 0) baseline, any rumble already playing counts as
                                // changed and reaches the new phone at once.
                                lastRumble = (0, 0);
                                AppLog.Write($"Phone connected: {remote.Address}");
                                SetPhone(remote);
                            }

                            // Refreshed before the sequence check, so duplicate or stale frames
                            // still keep the connection alive.
                            lastSeenMs = t;
                            // The signed difference handles wrap-around: lastSeq 0xFFFFFFFF then
                            // Seq 0 gives +1, so the frame is newer. Zero or negative is a repeat
                            // or older.
                            if (haveSeq && (int)(s.Seq - lastSeq) <= 0)
                                break;

                            lastSeq = s.Seq;
                            haveSeq = true;
                            _output.Apply(s);

                            if (_verbose && t - lastLogMs >= 100)
                            {
                                lastLogMs = t;
                                AppLog.Write(s.ToString());
                            }
                            break;

                        case Protocol.TypeBye:
                            // A Bye from any other endpoint is ignored.
                            if (remote.Equals(phone))
                            {
                                _output.Reset();
                                phone = null;
                                AppLog.Write("Phone disconnected.");
                                SetPhone(null);
                            }
                            break;
                    }
                }

                if (phone is not null)
                {
                    // Play the game's force feedback on the phone, resending it periodically while
                    // it lasts and a few times after it stops.
                    var rumble = _output.Rumble;
                    bool gameRumbling = rumble.Large != 0 || rumble.Small != 0;
                    bool periodic = t - lastRumbleMs >= 100;
                    bool changed = rumble.Large != lastRumble.Large || rumble.Small != lastRumble.Small;
                    if (changed || (periodic && (gameRumbling || rumbleRepeats > 0)))
                    {
                        if (changed)
                        {
                            if (_verbose)
                                AppLog.Write($"Rumble: large={rumble.Large} small={rumble.Small}");
                            // When rumble stops, the zero is sent now and twice more at 100 ms
                            // spacing, so one lost packet can't leave the phone vibrating.
                            rumbleRepeats = gameRumbling ? 0 : 2;
                        }
                        else if (!gameRumbling)
                        {
                            rumbleRepeats--;
                        }

                        byte[] pkt = Protocol.Rumble(rumble.Large, rumble.Small);
                        udp.Send(pkt, pkt.Length, phone);
                        lastRumble = rumble;
                        lastRumbleMs = t;
                    }
                }

                // Nothing heard for a while: drop back to a neutral pad.
                if (phone is not null && t - lastSeenMs > PhoneTimeoutMs)
                {
                    _output.Reset();
                    phone = null;
                    AppLog.Write("Phone stopped sending. All buttons released.");
                    SetPhone(null);
                }
            }
            catch (SocketException e)
            {
                if (_verbose)
                    AppLog.Write($"Network error: {e.Message}");
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }
}
