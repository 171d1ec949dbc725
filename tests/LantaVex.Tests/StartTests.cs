/*
 * Runs LantaVex.exe under mono through AppProcess and checks it from outside. The checks go over
 * UDP with a Phone and through its printed output and exit code. They also read the pad.log
 * written in the VIGEMBUS_STANDIN folder, mono's registry files under HOME and the window names
 * xwininfo reports. Each test starts its own process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace LantaVex.Tests;

/// <summary>The jobs as users start them: LantaVex.exe under mono, as a child process.</summary>
public class StartTests
{
    /// <summary>
    /// A null value removes the variable from the child's environment, so the ViGEm client finds no
    /// bus.
    /// </summary>
    private static readonly Dictionary<string, string?> NoDriver = new() { ["VIGEMBUS_STANDIN"] = null };

    [Fact]
    public void PhoneFindsThePcByDiscoverAndPing()
    {
        using var app = new AppProcess("--console --keyboard");
        byte[] reply = app.WaitForDiscoverReply();

        Assert.True(Protocol.TryGetType(reply, out byte type));
        Assert.Equal(Protocol.TypeDiscoverReply, type);
        // The reply body is the mode byte followed by the machine name in UTF-8 up to the end.
        Assert.Equal(Protocol.ModeKeyboard, reply[Protocol.HeaderSize]);
        Assert.Equal(Environment.MachineName, Encoding.UTF8.GetString(reply, Protocol.HeaderSize + 1, reply.Length - Protocol.HeaderSize - 1));

        using var phone = new Phone();
        byte[] nonce = [1, 2, 3, 4, 5, 6, 7, 8];
        // The ninth body byte can be anything; the pong replaces it with the mode.
        phone.Send(TestKit.Packet(Protocol.TypePing, [.. nonce, 0xEE]));
        Assert.Equal(TestKit.Packet(Protocol.TypePong, [.. nonce, Protocol.ModeKeyboard]), phone.Receive());
        // A ping with only the 8-byte nonce gets no answer.
        phone.Send(TestKit.Packet(Protocol.TypePing, nonce));
        Assert.Null(phone.Receive(300));
    }

    [Fact]
    public void ConsoleLogsEverythingAndEndsWithByeOnCtrlC()
    {
        // Run on a terminal so the typed Ctrl+C is delivered to it.
        using var app = new AppProcess("--console --keyboard", terminal: true);
        app.WaitForDiscoverReply();
        TestKit.Until(() => app.Output.Contains("Press Ctrl+C to quit."), "the console to be ready");
        app.CtrlC();

        Assert.True(0 == app.WaitForExit(), app.Output);
        Assert.Contains("Mode: Keyboard and mouse", app.Output);
        Assert.Contains("PC name: " + Environment.MachineName, app.Output);
        Assert.Contains("Waiting for the phone...", app.Output);
        Assert.Contains("Bye.", app.Output);
    }

    [Fact]
    public void ConsoleExitsWhenThePortIsTaken()
    {
        using var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Mono shares UDP ports by default; a program that holds the port alone does not.
        holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        holder.Bind(new IPEndPoint(IPAddress.Any, Protocol.Port));
        using var app = new AppProcess("--console --keyboard");

        // Binding the taken port fails, so the console exits with code 1 and says why.
        Assert.Equal(1, app.WaitForExit());
        Assert.Contains("Can't listen on port 50505: ", app.Output);
    }

    [Fact]
    public void WithoutTheDriverItFallsBackToKeyboardMode()
    {
        // No mode option is given; without the driver the app reports Xbox mode as off and uses
        // keyboard mode.
        using var app = new AppProcess("--console", NoDriver);

        Assert.Equal(Protocol.ModeKeyboard, app.WaitForDiscoverReply()[Protocol.HeaderSize]);
        Assert.Contains("Xbox mode is off: ViGEmBus driver is not installed.", app.Output);
        Assert.Contains("https://github.com/nefarius/ViGEmBus/releases", app.Output);
        Assert.Contains("Mode: Keyboard and mouse", app.Output);
    }

    [Fact]
    public void XboxModeSendsFullReportsAndTheGamesRumble()
    {
        // An existing folder in VIGEMBUS_STANDIN makes the bus count as installed; pad.log and the
        // rumble file live there.
        string bus = TestKit.TempFolder();
        using var app = new AppProcess("--console --verbose", new() { ["VIGEMBUS_STANDIN"] = bus });
        Assert.Equal(Protocol.ModeXbox, app.WaitForDiscoverReply()[Protocol.HeaderSize]);
        Assert.Contains("Mode: Xbox controller (ViGEmBus)", app.Output);

        using var phone = new Phone();
        // The report line lists pressed buttons in enum order, so Up comes before A, and passes
        // trigger and stick values through unchanged.
        phone.Send(TestKit.State(1, Protocol.A | Protocol.DpadUp, lt: 10, rt: 255, lx: 100, ly: -100, rx: 3, ry: 4));
        TestKit.Until(() => File.ReadAllText(Path.Combine(bus, "pad.log")).Contains("report buttons=Up,A"), "a report");
        Assert.Contains("report buttons=Up,A LeftTrigger=10 RightTrigger=255 LeftThumbX=100 LeftThumbY=-100 RightThumbX=3 RightThumbY=4",
            File.ReadAllLines(Path.Combine(bus, "pad.log")));

        // The rumble file is read when a report is submitted. One more state therefore makes the
        // pad raise (200, 50), which the app sends to the phone and prints.
        File.WriteAllText(Path.Combine(bus, "rumble"), "200 50");
        phone.Send(TestKit.State(2));
        Assert.Equal(TestKit.Packet(Protocol.TypeRumble, 200, 50), phone.Receive());
        TestKit.Until(() => app.Output.Contains("Rumble: large=200 small=50"), "the rumble line");
    }

    [Fact]
    public void VerboseLogsStatesAtMostEvery100Ms()
    {
        using var app = new AppProcess("--console --keyboard --verbose");
        app.WaitForDiscoverReply();
        using var phone = new Phone();
        var clock = Stopwatch.StartNew();
        for (uint seq = 1; seq <= 30; seq++, Thread.Sleep(10))
            phone.Send(TestKit.State(seq, Protocol.B));
        Thread.Sleep(200);

        int lines = Regex.Matches(app.Output, "buttons=2000").Count;
        // The bound uses the time from the first send to after the 200 ms wait; for example, 500
        // ms allows at most 6 lines.
        Assert.InRange(lines, 1, clock.ElapsedMilliseconds / 100 + 1);
    }

    [Fact]
    public void TrayStartWelcomesAndKeepsTheRunEntry()
    {
        // An empty HOME gives mono an empty registry, so this counts as the first run ever.
        string home = TestKit.TempFolder();
        // The file where mono keeps the current user's Run values.
        string run = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        var env = new Dictionary<string, string?>(NoDriver) { ["HOME"] = home };
        // The balloon names the first local address, or - when there is none.
        string welcome = "Running next to the clock. PC address: " + (GamepadServer.LocalAddresses().FirstOrDefault().Address ?? "-");

        // The first run ever writes the Run entry and says so in the balloon.
        using (var first = new AppProcess("", env))
        {
            first.WaitForDiscoverReply();
            TestKit.Until(() => Windows().Contains(welcome), "the balloon");
            Assert.Contains("It will start with Windows", Windows());
            Assert.Contains("--autostart", File.ReadAllText(run));
        }

        // A later start re-points an enabled entry at the current exe; --autostart shows no balloon.
        File.WriteAllText(run, Regex.Replace(File.ReadAllText(run), "&quot;.*?&quot;", "&quot;/old/LantaVex.exe&quot;"));
        // Started with --autostart; the entry must be set back to the current exe.
        using var later = new AppProcess("--autostart", env);
        later.WaitForDiscoverReply();
        TestKit.Until(() => !File.ReadAllText(run).Contains("/old/"), "the Run entry to be re-pointed");
        // Gives a balloon time to appear before checking that none did.
        Thread.Sleep(1000);
        Assert.DoesNotContain("Running next to the clock", Windows());
    }

    /// <summary>The names of the windows on the screen.</summary>
    private static string Windows()
    {
        // Lists every window under the root with its name.
        using var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true })!;
        return xwininfo.StandardOutput.ReadToEnd();
    }
}
