/*
 * Starts the program. It reads the command-line flags and holds a named mutex so that a second
 * copy only shows a message and exits. It picks an output: a virtual Xbox controller when one can
 * be created, otherwise keyboard and mouse driven by the key file. It then starts the UDP
 * GamepadServer, logs the addresses a phone can use, and blocks on Ctrl+C in console mode or in
 * TrayApp's message loop. Afterwards it disposes the server before the output; a second instance
 * or a socket error returns 1, and a normal quit returns 0.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LantaVex;

/// <summary>Entry point: starts the UDP server, then shows the tray icon until Exit.</summary>
internal static class Program
{
    private const string Title = "LantaVex";
    private const string ViGEmBusUrl = "https://github.com/nefarius/ViGEmBus/releases";

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [STAThread]
    private static int Main(string[] args)
    {
        // Flags match in any case and anywhere in the argument list, so --Console also works.
        bool Has(string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);

        bool consoleMode = Has("--console");
        bool forceKeyboard = Has("--keyboard");
        bool verbose = Has("--verbose");
        bool autostarted = Has(Autostart.Argument);
        if (consoleMode) OpenConsole();

        // Only one instance; starting again (e.g. double-click) just points the user to the tray.
        using var singleton = new Mutex(initiallyOwned: true, @"Local\LantaVex", out bool firstInstance);
        // The mutex stays held by the using variable until Main returns, so any later start sees
        // firstInstance as false.
        if (!firstInstance)
        {
            ShowError($"{Title} is already running.\nLook for its icon next to the clock.", consoleMode);
            return 1;
        }

        AppLog.Write(Title);

        // keyFilePath is null in Xbox mode. modeChosen is true for Xbox mode or when --keyboard
        // forced keyboard mode, and false when keyboard mode was a fallback.
        var (output, keyFilePath, modeChosen) = CreateOutput(forceKeyboard);

        var server = new GamepadServer(output, verbose);
        try
        {
            server.Start();
        }
        catch (SocketException ex)
        {
            ShowError($"Can't listen on port {Protocol.Port}: {ex.Message}\nIs another program using it?", consoleMode);
            // The server did not start, so only the output needs releasing before exit.
            output.Dispose();
            return 1;
        }

        AppLog.Write("Mode: " + output.Name);
        AppLog.Write("PC name: " + Environment.MachineName);
        AppLog.Write("Enter one of these addresses in the phone app (or tap Find PC):");
        foreach (var (ip, label) in GamepadServer.LocalAddresses())
            AppLog.Write($"  {ip}  ({label})");
        AppLog.Write("Android emulator on this PC: 10.0.2.2");
        AppLog.Write("Waiting for the phone...");

        if (consoleMode)
        {
            Console.WriteLine("Press Ctrl+C to quit.");
            using var quit = new ManualResetEventSlim();
            // Cancelling the event keeps the process alive, so the shutdown code below still runs
            // after Ctrl+C.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Set(); };
            quit.Wait();
        }
        else
        {
            // First run: enable start-with-Windows automatically so the user never has to
            // launch the program again afterwards.
            bool autoEnabledByFirstRun = Autostart.IsFirstRun();
            if (autoEnabledByFirstRun) Autostart.Set(true);
            else Autostart.UpdatePathIfEnabled(); // keep the Run entry pointing at this exe

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApp(server, output, keyFilePath, modeChosen,
                showWelcome: !autostarted, firstRun: autoEnabledByFirstRun));
        }

        server.Dispose();
        output.Dispose();
        AppLog.Write("Bye.");
        return 0;
    }

    /// <summary>Xbox mode when the ViGEm driver is installed, keyboard/mouse otherwise.</summary>
    private static (IGamepadOutput, string? KeyFile, bool ModeChosen) CreateOutput(bool forceKeyboard)
    {
        // Stays empty when --keyboard skips the Xbox attempt; the reason is logged only when that
        // attempt was made.
        string reason = "";
        if (!forceKeyboard && XboxOutput.TryCreate(out var xbox, out reason))
            return (xbox, null, true);

        if (!forceKeyboard)
        {
            AppLog.Write("Xbox mode is off: " + reason + ".");
            AppLog.Write("Install ViGEmBus to make games see a real Xbox controller: " + ViGEmBusUrl);
        }

        var keyFile = Path.Combine(AppContext.BaseDirectory, "keymap.json");
        AppLog.Write("Keys can be changed in " + keyFile);
        var keys = KeyMap.LoadOrCreate(keyFile);
        return (new KeyboardMouseOutput(keys), keyFile, forceKeyboard);
    }

    private static void ShowError(string message, bool consoleMode)
    {
        if (consoleMode) Console.WriteLine(message);
        else MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void OpenConsole()
    {
        // With redirected output no console is attached. Otherwise the parent's console is reused,
        // and a new one is opened only when there is none.
        if (!Console.IsOutputRedirected && !AttachConsole(-1)) // -1 = parent process console
            AllocConsole();
        // Every later log line is also echoed to the console.
        AppLog.Written += Console.WriteLine;
    }
}
