/*
 * Holds fixed branding settings: Mode starts and resets to "current", UseCity is on, UseModern is
 * off, and the logo resource name is constant.
 */
namespace BraveRio.Desktop;

internal static class BrandSelectionManager
{
    public static string Mode { get; private set; } = "current";
    public static bool UseModern => false;
    public static bool UseCity => true;
    public static string ResourceName => "BraveRio.Logo.Current";

    public static event EventHandler? SelectionChanged;

    public static void Initialize() => Mode = "current";

    public static void Toggle() => SelectionChanged?.Invoke(null, EventArgs.Empty);
}
