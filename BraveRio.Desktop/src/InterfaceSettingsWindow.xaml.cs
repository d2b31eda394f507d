/*
 * Dialog for choosing interface scale and text size. It is preselected from the current settings
 * and, when saved, returns the edited state in SelectedSettings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveRio.Desktop;

public partial class InterfaceSettingsWindow : Window
{
    private readonly InterfaceSettingsState currentSettings;

    internal InterfaceSettingsState SelectedSettings { get; private set; }

    internal InterfaceSettingsWindow(InterfaceSettingsState current, Visual? dpiSource)
    {
        InitializeComponent();
        // Normalize changes the passed instance in place, and SaveClick later writes into that
        // same object, so the chat button and panel offsets carry through unchanged.
        currentSettings = InterfaceSettingsManager.Normalize(current ?? new InterfaceSettingsState());
        SelectByTag(ScaleSelector, currentSettings.ScalePercent.ToString());
        SelectByTag(TextSelector, currentSettings.TextSize);
        var dpi = VisualTreeHelper.GetDpi(dpiSource ?? this);
        // DpiScaleX is a factor, so 1.5 is shown as 150%.
        DpiInfo.Text = "Текущий системный масштаб Windows: " + Math.Round(dpi.DpiScaleX * 100) + "%  ·  Горячие клавиши: Ctrl++, Ctrl+−, Ctrl+0.";
    }

    private static void SelectByTag(ComboBox combo, string tag)
    {
        // Tags match case-insensitively; with no match, the first item is selected.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(item => string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                             ?? combo.Items[0];
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        var scale = ScaleSelector.SelectedItem as ComboBoxItem;
        var text = TextSelector.SelectedItem as ComboBoxItem;
        // A missing or non-numeric tag saves as 0, the automatic scale.
        var value = int.TryParse(Convert.ToString(scale?.Tag), out var parsed) ? parsed : 0;
        currentSettings.ScalePercent = value;
        currentSettings.TextSize = Convert.ToString(text?.Tag) ?? "Standard";
        SelectedSettings = currentSettings;
        DialogResult = true;
        Close();
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
