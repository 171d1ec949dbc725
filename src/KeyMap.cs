using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaVex;

/// <summary>Which keyboard key or mouse button each gamepad control presses / moves.</summary>
/// <remarks>Key names are WinForms <see cref="System.Windows.Forms.Keys" /> names (...A, 0-9, F1...,
/// LeftShift, Space, Escape, Up, Down, Left, Right ...) or MouseLeft/MouseRight.
/// Empty string = leave that input alone.</remarks>
public sealed class KeyMap
{
    /// <summary>Button (and stick-direction, see below) name -> key name.</summary>
    /// <remarks>Stick directions are "LeftStickUp" etc., and they only fire once the stick
    /// passes <see cref="StickThreshold" />.</remarks>
    public Dictionary<string, string> Buttons { get; set; } = new();

    /// <summary>"Mouse" = right stick moves the mouse (speed from <see cref="MouseSpeed" />);
    /// "Stick" = right stick maps like the left stick (<see cref="Buttons" /> names RightStickUp etc.).</summary>
    public string RightStick { get; set; } = "Mouse";

    /// <summary>Mouse pixels per second at full right-stick deflection ("Mouse" mode only).</summary>
    public double MouseSpeed { get; set; } = 1500;

    /// <summary>A key-mapped stick direction fires once the stick passes this (0..1).</summary>
    public double StickThreshold { get; set; } = 0.5;

    /// <summary>Ignore stick motion smaller than this (fraction of full deflection).</summary>
    public double Deadzone { get; set; } = 0.12;

    /// <summary>Built-in defaults.</summary>
    public static KeyMap Default() => new()
    {
        Buttons = new()
        {
            ["A"] = "Space",
            ["B"] = "C",
            ["X"] = "R",
            ["Y"] = "E",
            ["LB"] = "Q",
            ["RB"] = "F",
            ["LT"] = "MouseRight",
            ["RT"] = "MouseLeft",
            ["LS"] = "LeftShift",
            ["RS"] = "V",
            ["Back"] = "Tab",
            ["Start"] = "Escape",
            ["Guide"] = "",
            ["DpadUp"] = "1",
            ["DpadRight"] = "2",
            ["DpadDown"] = "3",
            ["DpadLeft"] = "4",
            ["LeftStickUp"] = "W",
            ["LeftStickDown"] = "S",
            ["LeftStickLeft"] = "A",
            ["LeftStickRight"] = "D",
            ["RightStickUp"] = "Up",
            ["RightStickDown"] = "Down",
            ["RightStickLeft"] = "Left",
            ["RightStickRight"] = "Right",
        },
    };

    /// <summary>
    /// Comments and trailing commas are accepted because the file is meant to be edited by hand.
    /// Names match in any case, and Never writes every property into the template, including empty
    /// mappings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>Loads the keys file; missing buttons keep their defaults, an unreadable file gives
    /// the defaults and a missing file is replaced by a fresh template (comments in the file are allowed).</summary>
    public static KeyMap LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<KeyMap>(File.ReadAllText(path), Json);
                // A file holding only null yields null and falls through to the defaults. TryAdd
                // fills only names absent from the file, so a button the user set to "" stays
                // unmapped.
                if (loaded != null)
                {
                    // Button names match in any case, as the output reads them, so a name the file
                    // writes in another case is not given its default as well.
                    loaded.Buttons = new(loaded.Buttons, StringComparer.OrdinalIgnoreCase);
                    // Buttons added in a newer version get their default instead of reading as unmapped.
                    foreach (var (button, key) in Default().Buttons) loaded.Buttons.TryAdd(button, key);
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                // Parse and read errors both land here. Only the file name is logged, and the
                // broken file is left as it is so the user's edits are not overwritten.
                AppLog.Write($"Could not read {Path.GetFileName(path)} ({ex.Message}). Using default keys.");
            }
            // Reached on an error or a null result; nothing is written back to the file.
            return Default();
        }

        var defaults = Default();
        // The template is written only when no file exists, so the user can find and edit the
        // keys.
        try { File.WriteAllText(path, JsonSerializer.Serialize(defaults, Json)); }
        catch { /* read-only dir; running with defaults is fine */ }
        return defaults;
    }
}
