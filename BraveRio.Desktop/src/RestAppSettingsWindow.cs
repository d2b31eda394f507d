/*
 * Provides the window for entering, saving, verifying and deleting rest-app login and token
 * credentials through an IRestAppCredentialStore. The constructor lays out the form and calls
 * LoadExisting, which fills the login and status from the store and keeps the loaded credentials
 * in existing. The save and check handlers build credentials from the form through Entered. All
 * three handlers update existing and the store, then report the outcome with SetState.
 * RestAppUiState offers a separate static readiness check against the DPAPI store that does not
 * depend on any open window.
 */
using Braverio.Sources;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace BraveRio.Desktop;

internal sealed class RestAppSettingsWindow : Window
{
    private readonly IRestAppCredentialStore store;
    private readonly RestAppApiClient client = new();
    private readonly TextBox login = new();
    private readonly PasswordBox token = new();
    private readonly TextBlock status = new();
    private readonly TextBlock details = new();
    private readonly Button save = new() { Content = "Сохранить" };
    private readonly Button check = new() { Content = "Проверить подключение" };
    private readonly Button delete = new() { Content = "Удалить данные" };
    /// <summary>
    /// Holds the last credentials loaded or written, and is null when nothing is stored or after
    /// deletion. Entered uses it to reuse the stored token when the token box is empty and to
    /// decide whether verification carries over.
    /// </summary>
    private RestAppCredentials? existing;

    public RestAppSettingsWindow(IRestAppCredentialStore credentialStore)
    {
        store = credentialStore;
        Title = "Rest-App · Компас оценка";
        Width = 720;
        Height = 570;
        MinWidth = 620;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(Window.StyleProperty, "AppWindowStyle");
        SetResourceReference(Window.BackgroundProperty, "AppBrush");

        var root = new Grid { Margin = new Thickness(34) };
        // Rows 0 to 6 hold the title, description, two fields, status card, buttons and hint. Row
        // 7 is an empty star row that takes the leftover height, which keeps the content packed at
        // the top.
        for (var row = 0; row < 8; row++)
        {
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = row == 7 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
        }

        var title = new TextBlock { Text = "Подключение Rest-App", FontSize = 27, FontWeight = FontWeights.Bold };
        root.Children.Add(title);
        var description = new TextBlock
        {
            Text = "Учётные данные защищаются DPAPI и доступны только текущему пользователю Windows.",
            Margin = new Thickness(0, 7, 0, 24),
            TextWrapping = TextWrapping.Wrap
        };
        description.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        Grid.SetRow(description, 1);
        root.Children.Add(description);

        root.Children.Add(Field("LOGIN · E-MAIL", login, 2));
        root.Children.Add(Field("API TOKEN", token, 3));

        var statusCard = new Border
        {
            Padding = new Thickness(18),
            Margin = new Thickness(0, 18, 0, 18),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        statusCard.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        statusCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Grid.SetRow(statusCard, 4);
        var statusStack = new StackPanel();
        status.FontWeight = FontWeights.Bold;
        status.FontSize = 16;
        details.Margin = new Thickness(0, 5, 0, 0);
        details.TextWrapping = TextWrapping.Wrap;
        details.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        statusStack.Children.Add(status);
        statusStack.Children.Add(details);
        statusCard.Child = statusStack;
        root.Children.Add(statusCard);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(actions, 5);
        save.Click += SaveClick;
        check.Click += CheckClick;
        delete.Click += DeleteClick;
        foreach (var button in new[] { save, check, delete })
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            button.Padding = new Thickness(16, 10, 16, 10);
            actions.Children.Add(button);
        }
        root.Children.Add(actions);

        var hint = new TextBlock
        {
            Text = "Токен не показывается в интерфейсе и не записывается в JSON, SQLite, Git или журнал.",
            Margin = new Thickness(0, 18, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        hint.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        Grid.SetRow(hint, 6);
        root.Children.Add(hint);

        Content = root;
        LoadExisting();
    }

    /// <summary>
    /// Wraps a caption and an input in a stack placed on the given grid row; the 42-unit minimum
    /// height is applied to the passed control itself.
    /// </summary>
    private static FrameworkElement Field(string caption, Control control, int row)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        Grid.SetRow(stack, row);
        var label = new TextBlock { Text = caption, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        label.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        stack.Children.Add(label);
        control.MinHeight = 42;
        stack.Children.Add(control);
        return stack;
    }

    private void LoadExisting()
    {
        try
        {
            existing = store.Load();
            login.Text = existing?.Login ?? string.Empty;
            // The delete button follows the store's HasProtectedCredentials flag rather than
            // whether Load returned anything.
            delete.IsEnabled = store.HasProtectedCredentials;
            // The title reads not configured when nothing is stored, connected when the
            // credentials are verified or FromEnvironment, and saved otherwise. The detail shows
            // the masked token, and the success colouring matches the connected case.
            SetState(
                existing == null ? "Rest-App не настроен" : existing.VerifiedAt.HasValue || existing.FromEnvironment ? "Rest-App подключён" : "Данные сохранены",
                existing == null ? "Введите Login и API Token." : existing.MaskedToken,
                existing?.VerifiedAt != null || existing?.FromEnvironment == true);
        }
        catch (Exception exception)
        {
            // Load failures are shown in the status card instead of failing window construction.
            SetState("Ошибка защищённого хранилища", exception.Message, false);
        }
    }

    /// <summary>
    /// The token box never shows the stored token, so an empty or whitespace box means keep the
    /// existing token, while a typed token is trimmed. Verification and the account summary carry
    /// over only when preserve is true and both the trimmed login (compared case-insensitively) and
    /// the token match existing. Example: existing login user@x with token T, box left blank, login
    /// typed as User@x; the token stays T, same is true, and a save keeps VerifiedAt. Typing any
    /// other token clears it. With no existing credentials and a blank box, Token is null.
    /// </summary>
    private RestAppCredentials Entered(bool preserve)
    {
        var enteredToken = string.IsNullOrWhiteSpace(token.Password) ? existing?.Token : token.Password.Trim();
        var same = existing != null
            && string.Equals(existing.Login, login.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.Token, enteredToken, StringComparison.Ordinal);
        return new RestAppCredentials
        {
            Login = login.Text.Trim(),
            Token = enteredToken,
            VerifiedAt = preserve && same ? existing!.VerifiedAt : null,
            AccountSummary = preserve && same ? existing!.AccountSummary : null
        };
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // With preserve, an earlier verification is kept only if nothing changed, so an edited
            // login or token is saved as unverified.
            var credentials = Entered(preserve: true);
            store.Save(credentials);
            existing = credentials;
            // The box can be cleared because Entered falls back to existing.Token on the next save
            // or check.
            token.Clear();
            delete.IsEnabled = true;
            SetState("Данные сохранены", credentials.VerifiedAt.HasValue ? "Rest-App подключён · " + credentials.MaskedToken : "Нажмите «Проверить подключение» · " + credentials.MaskedToken, credentials.VerifiedAt.HasValue);
        }
        catch (Exception exception)
        {
            SetState("Не удалось сохранить", exception.Message, false);
        }
    }

    private async void CheckClick(object sender, RoutedEventArgs e)
    {
        // preserve is false, so a check never reuses an older verification; VerifiedAt is set
        // below only after the request succeeds.
        var credentials = Entered(preserve: false);
        // Incomplete input is rejected before any request is sent.
        if (credentials == null || !credentials.IsComplete)
        {
            SetState("Rest-App не настроен", "Введите Login и API Token.", false);
            return;
        }
        // Disables the buttons and the whole window so that no second check, save or delete can
        // start while the request is pending.
        Busy(true);
        SetState("Проверка подключения…", "Запрос к https://rest-app.net/api/info", false);
        try
        {
            var result = await client.CheckConnectionAsync(credentials);
            if (result.IsSuccess)
            {
                // Local time is stored. The credentials are written only on success, so a failed
                // check leaves the stored data unchanged.
                credentials.VerifiedAt = DateTime.Now;
                credentials.AccountSummary = result.AccountSummary;
                store.Save(credentials);
                existing = credentials;
                token.Clear();
                delete.IsEnabled = true;
                SetState("Rest-App подключён", (result.AccountSummary ?? "Учётные данные проверены") + " · " + credentials.MaskedToken, true);
            }
            else
            {
                // The message returned by the client becomes the status title.
                SetState(result.Message, "Проверьте данные подключения или доступ к API.", false);
            }
        }
        catch (Exception exception)
        {
            // Only RestAppApiException messages are shown as they are; other exceptions get a
            // generic text.
            SetState("Ошибка сети", exception is RestAppApiException ? exception.Message : "Не удалось обратиться к Rest-App.", false);
        }
        finally
        {
            // This runs after every branch, including success, so the delete button's final state
            // is recomputed from store.HasProtectedCredentials rather than the true set above.
            Busy(false);
        }
    }

    private void DeleteClick(object sender, RoutedEventArgs e)
    {
        // Nothing is removed unless the user confirms.
        if (!AppDialogWindow.Confirm(this, "Удалить данные Rest-App?", "Защищённые login и token будут удалены для текущего пользователя Windows.", "Удалить данные"))
        {
            return;
        }
        try
        {
            store.Delete();
            // existing is cleared so that a later Entered cannot fall back to the deleted token.
            existing = null;
            login.Clear();
            token.Clear();
            delete.IsEnabled = false;
            SetState("Rest-App не настроен", "Данные подключения удалены.", false);
        }
        catch (Exception exception)
        {
            SetState("Не удалось удалить данные", exception.Message, false);
        }
    }

    private void Busy(bool value)
    {
        // Delete is re-enabled only when the store still reports protected credentials. Disabling
        // the window itself also blocks the input fields while busy.
        save.IsEnabled = check.IsEnabled = !value;
        delete.IsEnabled = !value && store.HasProtectedCredentials;
        IsEnabled = !value;
    }

    private void SetState(string title, string description, bool success)
    {
        status.Text = title;
        details.Text = description;
        // The brush is set by resource reference, so a theme change restyles the status without
        // another SetState call.
        status.SetResourceReference(Control.ForegroundProperty, success ? "PositiveBrush" : "WarningBrush");
    }
}

/// <summary>
/// Provides the readiness check used by PersonalSettingsView's local fallback. Each call reads a
/// new WindowsDpapiRestAppCredentialStore rather than any window's store.
/// </summary>
internal static class RestAppUiState
{
    public static bool IsReady(out RestAppCredentials? credentials)
    {
        try
        {
            credentials = new WindowsDpapiRestAppCredentialStore().Load();
            // Ready requires complete credentials that are either verified or came from the
            // environment, so credentials that were only saved return false.
            return credentials is not null && credentials.IsComplete && (credentials.VerifiedAt.HasValue || credentials.FromEnvironment);
        }
        catch
        {
            credentials = null;
            return false;
        }
    }
}
