/*
 * Stores per-user interface preferences as JSON under local application data, in a file named from
 * a hash of the user id, or at a single path set by the BRAVERIO_INTERFACE_SETTINGS_PATH
 * environment variable. Load and Save both pass state through Normalize, which resets invalid
 * values to defaults. The scale and text-size helpers turn the stored choices into factors,
 * captions and next steps. ApplyTypography writes scaled font sizes into application resources.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraveRio.Desktop;

internal sealed class InterfaceSettingsState
{
    public int ScalePercent { get; set; }
    public string TextSize { get; set; } = "Standard";
    public double ChatButtonOffsetX { get; set; }
    public double ChatButtonOffsetY { get; set; }
    public double VasilisaPanelOffsetX { get; set; }
    public double VasilisaPanelOffsetY { get; set; }
}

internal static class InterfaceSettingsManager
{
    /// <summary>
    /// Allowed scale percentages in ascending order; NextScale depends on this order. The value 0,
    /// which is not in the list, means automatic.
    /// </summary>
    internal static readonly int[] ScaleSteps = [90, 100, 110, 125, 150, 175, 200];

    private static string SettingsPath(string userId)
    {
        var candidate = Environment.GetEnvironmentVariable("BRAVERIO_INTERFACE_SETTINGS_PATH");
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            // When the variable is set, every user id maps to that one file.
            return candidate;
        }
        // The file name is the first 20 hex characters of the SHA-256 of the UTF-8 user id,
        // lowercased; a null id hashes the word anonymous instead.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId ?? "anonymous"))).Substring(0, 20).ToLowerInvariant();
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BraveRio",
            "Settings",
            "users",
            hash + ".interface.json");
    }

    public static InterfaceSettingsState Load(string userId)
    {
        // Any failure, including unreadable or malformed JSON, yields default settings instead of
        // an exception.
        try
        {
            var path = SettingsPath(userId);
            if (!File.Exists(path))
            {
                return new InterfaceSettingsState();
            }
            return Normalize(JsonSerializer.Deserialize<InterfaceSettingsState>(File.ReadAllText(path)) ?? new InterfaceSettingsState());
        }
        catch
        {
            return new InterfaceSettingsState();
        }
    }

    public static void Save(string userId, InterfaceSettingsState state)
    {
        state = Normalize(state);
        var path = SettingsPath(userId);
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static InterfaceSettingsState Normalize(InterfaceSettingsState state)
    {
        // Normalize edits and returns the same instance. A scale not in ScaleSteps, for example
        // 105, becomes 0 (automatic), while 0 and the listed steps are kept.
        state.ScalePercent = state.ScalePercent == 0 || ScaleSteps.Contains(state.ScalePercent) ? state.ScalePercent : 0;
        if (state.TextSize is not ("Compact" or "Large"))
        {
            state.TextSize = "Standard";
        }
        // NaN or infinite offsets reset to 0; finite offsets are not range-checked.
        if (double.IsNaN(state.ChatButtonOffsetX) || double.IsInfinity(state.ChatButtonOffsetX))
        {
            state.ChatButtonOffsetX = 0;
        }
        if (double.IsNaN(state.ChatButtonOffsetY) || double.IsInfinity(state.ChatButtonOffsetY))
        {
            state.ChatButtonOffsetY = 0;
        }
        if (double.IsNaN(state.VasilisaPanelOffsetX) || double.IsInfinity(state.VasilisaPanelOffsetX))
        {
            state.VasilisaPanelOffsetX = 0;
        }
        if (double.IsNaN(state.VasilisaPanelOffsetY) || double.IsInfinity(state.VasilisaPanelOffsetY))
        {
            state.VasilisaPanelOffsetY = 0;
        }
        return state;
    }

    public static double InterfaceScale(InterfaceSettingsState state)
    {
        // A stored 0 means automatic and yields 1; 125 yields 1.25.
        return state.ScalePercent == 0 ? 1 : state.ScalePercent / 100.0;
    }

    public static double TextScale(InterfaceSettingsState state)
        => state.TextSize switch { "Compact" => 0.92, "Large" => 1.12, _ => 1 };

    public static void ApplyTypography(InterfaceSettingsState state)
    {
        var scale = TextScale(state);
        // Each base size is multiplied by the text factor; for example, body size 14 becomes 15.68
        // with Large and 12.88 with Compact.
        SetNumber("SmallFontSize", 12.5 * scale);
        SetNumber("BodyFontSize", 14.0 * scale);
        SetNumber("NavFontSize", 14.0 * scale);
        SetNumber("SectionFontSize", 20.0 * scale);
        SetNumber("HeadingFontSize", 27.0 * scale);
        SetNumber("MetricFontSize", 28.0 * scale);
        SetNumber("SubtitleFontSize", 14.0 * scale);
        SetNumber("TableFontSize", 13.5 * scale);
        SetNumber("LabelFontSize", 14.0 * scale);
        SetNumber("ButtonFontSize", 14.0 * scale);
        SetNumber("DefaultLineHeight", 21.0 * scale);
    }

    private static void SetNumber(string key, double value)
    {
        // Without a running WPF application, the resource update is skipped without error.
        if (System.Windows.Application.Current is not null)
        {
            System.Windows.Application.Current.Resources[key] = value;
        }
    }

    public static int NextScale(int current, bool increase)
    {
        // Automatic and unknown values both step from 100, so increasing from 0 or from 105 gives
        // 110.
        if (current == 0)
        {
            current = 100;
        }
        var index = Array.IndexOf(ScaleSteps, current);
        if (index < 0)
        {
            index = Array.IndexOf(ScaleSteps, 100);
        }
        // The index is clamped, so increasing at 200 stays at 200 and decreasing at 90 stays at
        // 90.
        index = Math.Max(0, Math.Min(ScaleSteps.Length - 1, index + (increase ? 1 : -1)));
        return ScaleSteps[index];
    }

    public static string ScaleCaption(InterfaceSettingsState state)
        => state.ScalePercent == 0 ? "Автоматически" : state.ScalePercent + "%";

    public static string TextCaption(InterfaceSettingsState state) => state.TextSize switch
    {
        "Compact" => "Компактный",
        "Large" => "Крупный",
        _ => "Стандартный"
    };
}
