/*
 * Holds the comparable-search and notification settings and stores them as indented JSON in a
 * per-user file, or at the path given by BRAVERIO_SYSTEM_SETTINGS_PATH when that variable is
 * non-blank.
 */
using System.IO;
using System.Text.Json;

namespace BraveRio.Desktop
{
    internal sealed class SystemSettingsState
    {
        public int ComparableRadiusKm { get; set; } = 3;
        public int MaximumAreaDifferencePercent { get; set; } = 30;
        public bool ProfitableObjectsNotifications { get; set; } = true;
        public bool PriceDropNotifications { get; set; } = true;
    }

    internal static class SystemSettingsManager
    {
        private static string SettingsPath
        {
            get
            {
                string? overridden = Environment.GetEnvironmentVariable("BRAVERIO_SYSTEM_SETTINGS_PATH");
                if (!string.IsNullOrWhiteSpace(overridden)) return overridden;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", "Settings", "system.json");
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or a JSON null, yields the defaults (3 km, 30
        /// %, both notifications on) instead of an exception.
        /// </summary>
        public static SystemSettingsState Load()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return new SystemSettingsState();
                return JsonSerializer.Deserialize<SystemSettingsState>(File.ReadAllText(SettingsPath)) ?? new SystemSettingsState();
            }
            catch
            {
                return new SystemSettingsState();
            }
        }

        /// <summary>
        /// Unlike Load, write failures are not caught and reach the caller; the folder is created
        /// first so a first save can succeed.
        /// </summary>
        public static void Save(SystemSettingsState state)
        {
            string? folder = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
