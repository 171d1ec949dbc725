using Microsoft.Win32;

namespace LantaVex;

/// <summary>
/// Starts the server at login through the current user's Run registry key.
/// </summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LantaVex";
    private const string AppKey = @"Software\LantaVex";

    /// <summary>Marks autostart launches.</summary>
    public const string Argument = "--autostart";

    /// <summary>
    /// The path is quoted so an install folder with spaces still launches, and the argument lets
    /// the app tell a login start apart.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" {Argument}";

    public static bool IsEnabled
    {
        get
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(ValueName) is string;
        }
    }

    public static void Set(bool enabled)
    {
        using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled)
            run.SetValue(ValueName, Command);
        else
            run.DeleteValue(ValueName, false);
    }

    /// <summary>Re-points the Run entry if the app has moved, while enabled.</summary>
    public static void UpdatePathIfEnabled()
    {
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
        // Rewrites only an existing entry that differs, so a user who turned autostart off is
        // never re-enabled here.
        if (run?.GetValue(ValueName) is string current && current != Command)
            Set(true);
    }

    /// <summary>First launch ever (per user) — used to enable autostart by default.</summary>
    public static bool IsFirstRun()
    {
        using RegistryKey app = Registry.CurrentUser.CreateSubKey(AppKey)!;
        // The marker is written on the first call, so any later call returns false, even within
        // the same process.
        if (app.GetValue("Initialized") is not null)
            return false;
        app.SetValue("Initialized", 1, RegistryValueKind.DWord);
        return true;
    }
}
