/*
 * Builds a modal message or confirmation dialog in code, coloured by the current theme. The
 * constructor lays out a heading, the body text and one or two buttons. The primary button sets
 * Confirmed and then closes the window. ShowMessage shows a notice with one button. Confirm shows
 * a two-button warning and returns Confirmed once ShowDialog has returned, so the result is read
 * only after the window has closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraveRio.Desktop;

internal enum AppDialogKind { Information, Success, Warning, Error, Danger }

/// <summary>
/// The program's own message and confirmation dialog, drawn with the theme brushes.
/// </summary>
internal sealed class AppDialogWindow : Window
{
    public AppDialogWindow(Window? owner, string title, string message, AppDialogKind kind, string primaryButtonText, string? secondaryButtonText, bool showSecondaryButton)
    {
        // Centring on the owner is used only when the owner is already loaded. Otherwise the
        // dialog has no owner and centres on the screen.
        if (owner is { IsLoaded: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = title;
        Width = 520;
        // The width is fixed at 520 and the height follows the content, so a long message makes
        // the dialog taller, because both text blocks wrap.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(StyleProperty, "AppWindowStyle");
        SetResourceReference(BackgroundProperty, "AppBrush");
        // Picks the resource key for the heading colour. Error and Danger share one brush, and
        // Information falls through to the default branch.
        var accent = kind switch
        {
            AppDialogKind.Success => "PositiveBrush",
            AppDialogKind.Warning => "WarningBrush",
            AppDialogKind.Error or AppDialogKind.Danger => "DangerBrush",
            _ => "InfoBrush"
        };

        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        var heading = new TextBlock
        {
            Text = (kind switch { AppDialogKind.Success => "✓  ", AppDialogKind.Information => "ℹ  ", _ => "⚠  " }) + title,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        // A resource reference keeps the brush live, so a theme change while the dialog is open
        // recolours the heading.
        heading.SetResourceReference(TextBlock.ForegroundProperty, accent);
        root.Children.Add(heading);
        var body = new TextBlock { Text = message, Margin = new Thickness(0, 12, 0, 22), TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        root.Children.Add(body);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        if (showSecondaryButton)
        {
            var secondary = new Button { Content = secondaryButtonText ?? "Отмена", IsCancel = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
            secondary.Click += (_, _) => Close();
            actions.Children.Add(secondary);
        }
        // With no secondary button, the primary one is both default and cancel, so Enter and
        // Escape both press it and set Confirmed. With a secondary button, Escape goes to that one
        // and leaves Confirmed false.
        var primary = new Button { Content = primaryButtonText, IsDefault = true, IsCancel = !showSecondaryButton, Padding = new Thickness(16, 8, 16, 8) };
        // Only the Danger kind paints the primary button with the danger brush, which marks a
        // destructive confirmation.
        if (kind == AppDialogKind.Danger) primary.SetResourceReference(BackgroundProperty, "DangerBrush");
        primary.Click += (_, _) => { Confirmed = true; Close(); };
        actions.Children.Add(primary);
        root.Children.Add(actions);
        Content = root;
    }

    /// <summary>
    /// True once the primary button was pressed; closing the window any other way leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    public static void ShowMessage(Window? owner, string title, string message, AppDialogKind kind) =>
        new AppDialogWindow(owner, title, message, kind, "Понятно", null, false).ShowDialog();

    /// <summary>
    /// Always shows a Warning dialog with a secondary cancel button. Returns true only when the
    /// primary button was clicked.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message, string confirmText)
    {
        var dialog = new AppDialogWindow(owner, title, message, AppDialogKind.Warning, confirmText, "Отмена", true);
        dialog.ShowDialog();
        return dialog.Confirmed;
    }
}
