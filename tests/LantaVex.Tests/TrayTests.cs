/*
 * Builds a GamepadServer, a KeyboardMouseOutput with the default keymap and a TrayApp, joined as
 * Program joins them. It reads the private _icon by reflection and then acts as a user would,
 * sending from a Phone, opening the context menu and clicking items. The checks cover the icon and
 * its three-line text, menu texts, the clipboard, the Run entry toggle, the editor opened on the
 * keymap, the logged ViGEmBus link, Quit and the single log window.
 */
using System.Reflection;

namespace LantaVex.Tests;

/// <summary>The tray icon, its menu and the log window, joined to the server and output as Program joins them.</summary>
public class TrayTests : IDisposable
{
    /// <summary>
    /// Declared before _output, so SENDINPUT_LOG is already set when the output is built.
    /// </summary>
    private readonly SendInputLog _input = new();
    private readonly KeyboardMouseOutput _output = new(KeyMap.Default());
    private readonly GamepadServer _server;
    private readonly TrayApp _app;
    private readonly NotifyIcon _icon;

    public TrayTests()
    {
        _server = new GamepadServer(_output, verbose: false);
        _server.Start();
        // The keymap path need not exist; the test only checks that it reaches the editor.
        _app = new TrayApp(_server, _output, "/tmp/keys dir/keymap.json", modeChosen: false, showWelcome: false, firstRun: false);
        // _icon is private, so it is read by reflection.
        _icon = (NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_app)!;
    }

    public void Dispose()
    {
        _app.Dispose();
        _server.Dispose();
        _output.Dispose();
        _input.Dispose();
    }

    /// <summary>Opens the menu, as a right-click does, and returns its items' texts.</summary>
    private string[] OpenMenu()
    {
        _icon.ContextMenuStrip.Show(0, 0);
        // Showing the menu is what a right-click does; the texts are read while it is open.
        string[] texts = [.. _icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text)];
        _icon.ContextMenuStrip.Close();
        return texts;
    }

    private ToolStripMenuItem Item(string text)
    {
        OpenMenu();
        // Single: the prefix must match exactly one item.
        return _icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith(text));
    }

    [Fact]
    public void PhoneLinkTurnsTheIconGreenUntilByeOrSilence()
    {
        // The same instance, so the icon is compared by reference.
        Assert.Same(TrayIcons.Waiting, _icon.Icon);
        Assert.Equal("LantaVex\nKeyboard and mouse\nWaiting for the phone", _icon.Text);
        using var phone = new Phone();

        phone.Send(TestKit.State(1, Protocol.A));
        TestKit.Until(() => _icon.Icon == TrayIcons.Connected, "the green icon");
        // The tooltip's third line carries the phone's address.
        Assert.Equal("LantaVex\nKeyboard and mouse\nPhone connected (127.0.0.1)", _icon.Text);
        Assert.Contains("Phone: connected (127.0.0.1)", OpenMenu());
        Assert.Contains(AppLog.Snapshot(), line => line.EndsWith("Phone connected: 127.0.0.1"));

        phone.Send(TestKit.Packet(Protocol.TypeBye));
        TestKit.Until(() => _icon.Icon == TrayIcons.Waiting, "the grey icon");
        Assert.Equal("LantaVex\nKeyboard and mouse\nWaiting for the phone", _icon.Text);
        Assert.Contains(AppLog.Snapshot(), line => line.EndsWith("Phone disconnected."));
        // Bye also released A: one down, then one up.
        Assert.Equal(["key scan=0x39 extended=0 down", "key scan=0x39 extended=0 up"], _input.Take());

        phone.Send(TestKit.State(2, Protocol.A));
        TestKit.Until(() => _icon.Icon == TrayIcons.Connected, "the green icon");
        // Silence, within 2 s, drops the link and releases A just as Bye does.
        TestKit.Until(() => _icon.Icon == TrayIcons.Waiting, "the silence timeout", 2000);
        Assert.Contains(AppLog.Snapshot(), line => line.EndsWith("Phone stopped sending. All buttons released."));
        Assert.Equal(["key scan=0x39 extended=0 down", "key scan=0x39 extended=0 up"], _input.Take());
    }

    [Fact]
    public void MenuShowsStatusAndRunsItsItems()
    {
        string address = GamepadServer.LocalAddresses().First().Address;
        Assert.Equal(["LantaVex", "Mode: Keyboard and mouse", "Phone: not connected"], OpenMenu().Take(3));

        Item("PC address: " + address).PerformClick();
        // Clicking the address item copies it.
        Assert.Equal(address, Clipboard.GetText());

        // The real setting is saved and then restored in finally, so the test leaves it as it
        // found it.
        bool enabled = Autostart.IsEnabled;
        try
        {
            Assert.Equal(enabled, Item("Start with Windows").Checked);
            Item("Start with Windows").PerformClick();
            Assert.Equal(!enabled, Autostart.IsEnabled);
            Assert.Equal(!enabled, Item("Start with Windows").Checked);
        }
        finally
        {
            Autostart.Set(enabled);
        }

        // Notepad is started by name; a script of that name first on PATH records what it gets.
        string bin = TestKit.TempFolder();
        // The script writes its arguments to notepad.exe.args beside itself.
        File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/notepad.exe")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // The script folder goes first on PATH; finally restores PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Item("Edit keyboard keys...").PerformClick();
            TestKit.Until(() => File.Exists(Path.Combine(bin, "notepad.exe.args")), "notepad");
            Assert.Equal("/tmp/keys dir/keymap.json\n", File.ReadAllText(Path.Combine(bin, "notepad.exe.args")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Mono opens no web page by shell execute, so the attempt shows as a logged failure.
        Item("Get Xbox controller mode (install ViGEmBus)...").PerformClick();
        // The failed open is the last log line and names the download page.
        Assert.Contains("https://github.com/nefarius/ViGEmBus/releases", AppLog.Snapshot().Last());

        bool exited = false;
        // Quit must hide the icon and raise ThreadExit.
        _app.ThreadExit += (_, _) => exited = true;
        Item("Quit").PerformClick();
        Assert.False(_icon.Visible);
        Assert.True(exited);
    }

    [Fact]
    public void LogWindowFollowsTheLogAndIsShownOnce()
    {
        AppLog.Write("before the window");
        Item("Show log").PerformClick();
        var window = Application.OpenForms.OfType<LogForm>().Single();
        // Controls[0] holds the log text; Until runs posted UI work while polling.
        TestKit.Until(() => window.Controls[0].Text.Contains("before the window"), "the earlier lines");

        AppLog.Write("after the window");
        TestKit.Until(() => window.Controls[0].Text.Contains("after the window"), "a new line");

        // A minimized window is restored rather than a second one opened.
        window.WindowState = FormWindowState.Minimized;
        Item("Show log").PerformClick();
        Assert.Same(window, Application.OpenForms.OfType<LogForm>().Single());
        Assert.Equal(FormWindowState.Normal, window.WindowState);

        window.Close();
        // Once the window is closed, Show log opens a new one.
        Item("Show log").PerformClick();
        var next = Application.OpenForms.OfType<LogForm>().Single();
        Assert.NotSame(window, next);
        next.Close();
    }
}
