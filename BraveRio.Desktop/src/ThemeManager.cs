/*
 * Switches the application between a standard and a high-contrast dark palette by replacing named
 * brushes in the application resources. Initialize decides the mode from the BRAVERIO_THEME
 * variable or a per-profile text file and applies it. UseProfile changes the profile and re-runs
 * Initialize, and Toggle flips the mode, reapplies it and writes the choice back to that profile's
 * file. IsLight is always false, so only the two dark variants exist.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace BraveRio.Desktop
{
    /// <summary>
    /// Глобальная палитра приложения.
    /// </summary>
    internal static class ThemeManager
    {
        /// <summary>
        /// Profile whose display file is read and written; changed only by UseProfile.
        /// </summary>
        private static string profileKey = "default";

        private static string SettingsPath
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BraveRio", "Settings");
                // The key is hashed so any profile string gives a fixed-length, file-name-safe
                // name of the form display-<16 hex digits>.txt.
                return Path.Combine(folder, "display-" + SafeProfileKey(profileKey) + ".txt");
            }
        }

        public static bool IsLight => false;
        public static bool IsContrast { get; private set; }

        public static void Initialize()
        {
            string? environment = Environment.GetEnvironmentVariable("BRAVERIO_THEME");
            try
            {
                // A non-blank BRAVERIO_THEME overrides the saved file; any value other than
                // "contrast" means the standard palette.
                if (!string.IsNullOrWhiteSpace(environment))
                {
                    IsContrast = string.Equals(environment, "contrast", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    IsContrast = File.Exists(SettingsPath) &&
                        string.Equals(File.ReadAllText(SettingsPath).Trim(), "contrast", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Any error while reading the file falls back to the standard palette.
                IsContrast = false;
            }

            ApplyPalette();
        }

        public static void UseProfile(string? key)
        {
            // Blank or null keys map to "default"; re-initializing means a profile switch picks up
            // that profile's saved mode unless BRAVERIO_THEME overrides it.
            profileKey = string.IsNullOrWhiteSpace(key) ? "default" : key.Trim();
            Initialize();
        }

        public static void Toggle()
        {
            // The palette changes before the file is written and write errors are swallowed, so
            // the switch takes effect for this session even if it cannot be saved.
            IsContrast = !IsContrast;
            ApplyPalette();
            try
            {
                string? folder = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(SettingsPath, IsContrast ? "contrast" : "standard");
            }
            catch
            {
            }
        }

        private static string SafeProfileKey(string value)
        {
            // Takes the first 8 bytes of the SHA-256 of the UTF-8 key and renders them as 16
            // lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "default")), 0, 8).ToLowerInvariant();
        }

        private static void Set(string key, string color)
        {
            SetBrush(key, Solid(color));
        }

        private static SolidColorBrush Solid(string color)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        private static LinearGradientBrush Gradient(string from, string to)
        {
            // Horizontal gradient: the start color at the left edge and the end color at the
            // right, in relative coordinates.
            return new LinearGradientBrush((Color)ColorConverter.ConvertFromString(from),
                (Color)ColorConverter.ConvertFromString(to), new Point(0, 0), new Point(1, 0));
        }

        private static DrawingBrush CreateSidebarBrush(bool contrast)
        {
            DrawingGroup group = new DrawingGroup();
            LinearGradientBrush background = contrast
                ? Gradient("#07101C", "#0A1727")
                : Gradient("#0D1B2D", "#10223A");

            group.Children.Add(new GeometryDrawing(background, null,
                new RectangleGeometry(new Rect(0, 0, 96, 96))));

            Color chevronColor = (Color)ColorConverter.ConvertFromString(contrast ? "#AFCBE6" : "#6F8DAD");
            // The chevron lines get alpha 10 or 6 out of 255, leaving them only faintly visible
            // over the background.
            chevronColor.A = contrast ? (byte)10 : (byte)6;
            Pen chevron = new Pen(new SolidColorBrush(chevronColor), 0.75);

            // The first zigzag starts and ends at height 48 on the left and right tile edges, so
            // it continues across horizontally repeated tiles.
            Geometry path = Geometry.Parse(
                "M0,48 L24,24 L48,48 L72,24 L96,48 " +
                "M24,72 L48,48 L72,72");

            group.Children.Add(new GeometryDrawing(null, chevron, path));

            return Tile(group, 96, 96);
        }

        private static DrawingBrush Tile(Drawing drawing, double width, double height)
        {
            // An absolute viewbox and viewport of the same size make the drawing repeat every 96
            // by 96 units instead of stretching over the filled area.
            DrawingBrush brush = new DrawingBrush(drawing);
            brush.Viewbox = new Rect(0, 0, width, height);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Viewport = new Rect(0, 0, width, height);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.TileMode = TileMode.Tile;
            brush.Stretch = Stretch.Fill;
            return brush;
        }

        private static void SetBrush(string key, Brush brush)
        {
            // Freezing makes the brush read-only, which also lets WPF use it across threads;
            // replacing the resource entry lets DynamicResource users pick up the new brush.
            if (brush.CanFreeze) brush.Freeze();
            Application.Current.Resources[key] = brush;
        }

        private static void ApplyPalette()
        {
            bool contrast = IsContrast;
            // Every key is rewritten on each call, so a switch leaves no brush from the previous
            // palette; TextBrush and ButtonTextBrush stay white in both modes.
            SetBrush("AppBrush", contrast
                ? Gradient("#050B13", "#08111D")
                : Gradient("#081422", "#0B1625"));
            Set("SidebarBrush", contrast ? "#07101C" : "#0D1B2D");
            Set("SurfaceBrush", contrast ? "#0D1828" : "#142238");
            Set("Surface2Brush", contrast ? "#091321" : "#101C2E");
            Set("Surface3Brush", contrast ? "#172941" : "#1D3049");
            Set("BorderBrush", contrast ? "#6F8CAB" : "#365171");
            Set("TextBrush", "#FFFFFF");
            Set("MutedBrush", contrast ? "#D5E2F0" : "#AFC0D4");
            Set("DisabledBrush", contrast ? "#9EB1C6" : "#7890A9");
            Set("AccentBrush", contrast ? "#60A5FA" : "#3F8CFF");
            Set("AccentHoverBrush", contrast ? "#93C5FD" : "#6EA8FF");
            Set("AccentActiveBrush", contrast ? "#3B82F6" : "#2F73DC");
            Set("AccentDimBrush", contrast ? "#173A63" : "#193861");
            Set("PositiveBrush", contrast ? "#4ADE80" : "#49C57A");
            Set("WarningBrush", contrast ? "#FBBF24" : "#F2B84B");
            Set("DangerBrush", contrast ? "#F87171" : "#FF6565");
            Set("InfoBrush", contrast ? "#38BDF8" : "#55C2FF");

            Set("ButtonSurfaceBrush", contrast ? "#172941" : "#1D3049");
            Set("ButtonTextBrush", "#FFFFFF");
            Set("ButtonBorderBrush", contrast ? "#6F8CAB" : "#365171");

            Set("HeritageOcherBrush", contrast ? "#B7CEE6" : "#7FA2C8");
            Set("HeritageWoodBrush", contrast ? "#A8BDD3" : "#829AB5");
            Set("HeritageGreenBrush", contrast ? "#7EE0A4" : "#69BB8B");
            Set("OrnamentBrush", contrast ? "#A8C5E2" : "#6F8BAD");
            Set("OrnamentFaintBrush", contrast ? "#55708E" : "#2C4561");

            SetBrush("SidebarGradient", CreateSidebarBrush(contrast));
            SetBrush("AccentGradient", Gradient(contrast ? "#74B3FF" : "#559AFF",
                contrast ? "#3B82F6" : "#3F8CFF"));
            SetBrush("AccentGradientHover", Gradient(contrast ? "#A7D2FF" : "#7DB5FF",
                contrast ? "#60A5FA" : "#5196F5"));
        }
    }
}
