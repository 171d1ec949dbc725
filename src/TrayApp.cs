/*
 * Keeps a notification-area icon that shows the output mode and whether a phone is connected, and
 * offers a context menu that is rebuilt from scratch each time it opens. Menu items read the
 * current phone, local addresses and autostart state at opening time, so no stored menu state has
 * to be refreshed. The server's PhoneChanged event is posted to the UI thread through the captured
 * synchronization context before the icon and tooltip change. Quit hides the icon, closes the log
 * window and ends the message loop, and Dispose frees the icon, the menu and the shared bold font.
 */
using System.Diagnostics;
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace LantaVex;

/// <summary>
/// Tray icon with a small menu: no settings window, philosophy "open, connect, play".
/// </summary>
internal sealed class TrayApp : WinForms.ApplicationContext
{
    private const string ViGEmBusUrl = "https://github.com/nefarius/ViGEmBus/releases";

    private readonly GamepadServer _server;
    private readonly IGamepadOutput _output;
    private readonly string? _keymapPath;
    private readonly bool _modeChosen;
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ContextMenuStrip _menu;
    private readonly SynchronizationContext _ui;
    private LogForm? _logForm;
    // Made once: a new font at each opening of the menu would leak a GDI handle.
    private Font? _titleFont;

    public TrayApp(
        GamepadServer server,
        IGamepadOutput output,
        string? keymapPath,
        bool modeChosen,
        bool showWelcome,
        bool firstRun)
    {
        _server = server;
        _output = output;
        _keymapPath = keymapPath;
        _modeChosen = modeChosen;
        _menu = new WinForms.ContextMenuStrip();
        _menu.Opening += (_, _) => BuildMenu();
        // Current is null when no WinForms context exists on this thread yet, so a WinForms
        // context is created here instead. That way posted callbacks still run on the thread that
        // builds the tray.
        _ui = SynchronizationContext.Current ?? new WinForms.WindowsFormsSynchronizationContext();

        _icon = new WinForms.NotifyIcon
        {
            Icon = TrayIcons.Waiting,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowLog();
        // No PhoneChanged has fired yet, so the tooltip text and the icon are set here from the
        // server's current state.
        UpdateStatus();

        // PhoneChanged comes from the other thread.
        _server.PhoneChanged += _ => _ui.Post(_ => UpdateStatus(), null);

        if (showWelcome)
        {
            // With an empty address list, FirstOrDefault gives a default tuple whose Address is
            // null, so "-" is shown.
            var shown = GamepadServer.LocalAddresses().FirstOrDefault().Address ?? "-";
            var text = $"Running next to the clock. PC address: {shown}";
            if (firstRun)
            {
                text += "\nIt will start with Windows; right-click the icon to change that.";
            }

            // The balloon is given a 5000 ms display timeout.
            _icon.ShowBalloonTip(5000, "LantaVex", text, WinForms.ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Only ModeXbox means the Xbox pad; any other value is shown as keyboard and mouse.
    /// </summary>
    private string ModeText => _output.Mode == Protocol.ModeXbox
        ? "Xbox controller"
        : "Keyboard and mouse";

    /// <summary>
    /// The icon colour and the tooltip are both derived from one read of Phone, so the two always
    /// agree.
    /// </summary>
    private void UpdateStatus()
    {
        var phone = _server.Phone;
        _icon.Icon = phone != null ? TrayIcons.Connected : TrayIcons.Waiting;
        _icon.Text =
            $"LantaVex\n" +
            $"{ModeText}\n" +
            (phone != null ? $"Phone connected ({phone})" : "Waiting for the phone");
    }

    /// <summary>
    /// Runs on every Opening, so the status lines, addresses and checkmark reflect the moment the
    /// menu appears.
    /// </summary>
    private void BuildMenu()
    {
        // Clears and disposes the previous items so each opening neither adds a duplicate set
        // nor leaks the old one.
        var old = new WinForms.ToolStripItem[_menu.Items.Count];
        _menu.Items.CopyTo(old, 0);
        _menu.Items.Clear();
        foreach (var item in old) item.Dispose();

        var title = new WinForms.ToolStripMenuItem("LantaVex") { Enabled = false };
        // The first opening creates the bold font from the title item's default font, and later
        // openings reuse it.
        title.Font = _titleFont ??= new Font(title.Font, FontStyle.Bold);
        _menu.Items.Add(title);
        _menu.Items.Add(new WinForms.ToolStripMenuItem("Mode: " + ModeText) { Enabled = false });
        var phone = _server.Phone;
        _menu.Items.Add(new WinForms.ToolStripMenuItem(
            phone != null ? $"Phone: connected ({phone})" : "Phone: not connected") { Enabled = false });
        _menu.Items.Add(new WinForms.ToolStripSeparator());

        var addresses = GamepadServer.LocalAddresses();
        if (addresses.Count == 0)
        {
            _menu.Items.Add(new WinForms.ToolStripMenuItem("No network connection") { Enabled = false });
        }
        // Each address gets its own item, and its click handler captures that iteration's address
        // for the clipboard.
        foreach (var (address, label) in addresses)
        {
            var item = new WinForms.ToolStripMenuItem($"PC address: {address}  ({label})")
            {
                ToolTipText = "Click to copy. Type this address in the phone app.",
            };
            item.Click += (_, _) => WinForms.Clipboard.SetText(address);
            _menu.Items.Add(item);
        }
        _menu.Items.Add(new WinForms.ToolStripSeparator());

        var autostart = new WinForms.ToolStripMenuItem("Start with Windows")
        {
            Checked = Autostart.IsEnabled,
        };
        // Reads IsEnabled again at click time instead of trusting the Checked value captured when
        // the menu was built.
        autostart.Click += (_, _) => Autostart.Set(!Autostart.IsEnabled);
        _menu.Items.Add(autostart);

        if (_keymapPath != null)
        {
            var keys = new WinForms.ToolStripMenuItem("Edit keyboard keys... (applies after restart)");
            // The path is quoted so that a path containing spaces reaches Notepad as one argument.
            keys.Click += (_, _) => Open("notepad.exe", $"\"{_keymapPath}\"");
            _menu.Items.Add(keys);
        }

        // This item appears only when _modeChosen is false.
        if (!_modeChosen)
        {
            var vigem = new WinForms.ToolStripMenuItem("Get Xbox controller mode (install ViGEmBus)...");
            vigem.Click += (_, _) => Open(ViGEmBusUrl);
            _menu.Items.Add(vigem);
        }

        var log = new WinForms.ToolStripMenuItem("Show log");
        log.Click += (_, _) => ShowLog();
        _menu.Items.Add(log);

        _menu.Items.Add(new WinForms.ToolStripSeparator());
        var quit = new WinForms.ToolStripMenuItem("Quit");
        quit.Click += (_, _) => Quit();
        _menu.Items.Add(quit);
    }

    /// <summary>
    /// Only one log window exists at a time. A closed form is disposed, so a new one is created,
    /// while an open one is restored from minimized and brought to the front.
    /// </summary>
    private void ShowLog()
    {
        if (_logForm == null || _logForm.IsDisposed)
        {
            _logForm = new LogForm();
            _logForm.Show();
        }
        else
        {
            if (_logForm.WindowState == WinForms.FormWindowState.Minimized)
            {
                _logForm.WindowState = WinForms.FormWindowState.Normal;
            }

            _logForm.Activate();
        }
    }

    /// <summary>
    /// Shell execution lets both a URL and a program name open. A failure is only written to the
    /// log, so a menu click never throws.
    /// </summary>
    private static void Open(string target, string? arguments = null)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target, arguments ?? "") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write($"Could not open {target}: {ex.Message}");
        }
    }

    /// <summary>
    /// The icon is hidden before the loop ends so it does not linger in the notification area.
    /// ExitThread then ends the message loop this context runs.
    /// </summary>
    private void Quit()
    {
        _icon.Visible = false;
        _logForm?.Close();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _icon.Dispose();
            _menu.Dispose();
            _titleFont?.Dispose();
        }
        base.Dispose(disposing);
    }
}
