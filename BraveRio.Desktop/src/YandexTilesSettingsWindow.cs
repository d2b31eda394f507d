/*
 * Builds a settings window entirely in code for entering, saving, checking and deleting the Tiles
 * API key through an IYandexTilesCredentialStore. At construction, LoadExisting fills the status
 * panel from the stored credentials. Entered turns the password box into credentials and falls
 * back to the stored key when the box is blank. CheckClick verifies the key with
 * YandexTilesApiClient and only stamps and saves VerifiedAt on success. Every action reports
 * through SetState, while the field existing tracks what was last loaded or saved.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraveRio.Desktop;

/// <summary>
/// Окно параметров Tiles API. Оформление берётся из ресурсов темы приложения.
/// </summary>
internal sealed class YandexTilesSettingsWindow : Window
{
    private readonly IYandexTilesCredentialStore store;
    /// <summary>
    /// The last loaded or saved credentials. Entered compares against them to decide whether an
    /// earlier verification still applies.
    /// </summary>
    private YandexTilesCredentials? existing;
    private readonly YandexTilesApiClient client = new();
    private readonly PasswordBox apiKey = new();
    private readonly TextBlock status = new();
    private readonly TextBlock details = new();
    private readonly Button save = new() { Content = "Сохранить" };
    private readonly Button check = new() { Content = "Проверить подключение" };
    private readonly Button delete = new() { Content = "Удалить ключ" };

    public YandexTilesSettingsWindow(IYandexTilesCredentialStore credentialStore)
    {
        store = credentialStore;
        Title = "Яндекс Карты · Tiles API · Компас оценка";
        Width = 720; Height = 590; MinWidth = 620; MinHeight = 530;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed values, so the window follows the application
        // theme.
        SetResourceReference(StyleProperty, "AppWindowStyle");
        SetResourceReference(BackgroundProperty, "AppBrush");

        var root = new Grid { Margin = new Thickness(34) };
        // Eight rows: rows 0–6 size to their content, and row 7 absorbs the spare height so the
        // content stays at the top when the window grows.
        for (var i = 0; i < 8; i++) root.RowDefinitions.Add(new RowDefinition { Height = i == 7 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        root.Children.Add(new TextBlock { Text = "Подключение Яндекс Карт", FontSize = 27, FontWeight = FontWeights.Bold });
        var subtitle = new TextBlock { Text = "Используется официальный Tiles API. Ключ защищается средствами Windows и не передаётся в HTML карты.", Margin = new Thickness(0, 7, 0, 24), TextWrapping = TextWrapping.Wrap };
        subtitle.SetResourceReference(ForegroundProperty, "MutedBrush");
        Grid.SetRow(subtitle, 1); root.Children.Add(subtitle);
        var inputPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        Grid.SetRow(inputPanel, 2);
        var label = new TextBlock { Text = "API-КЛЮЧ TILES API", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        label.SetResourceReference(ForegroundProperty, "MutedBrush");
        inputPanel.Children.Add(label);
        apiKey.MinHeight = 42;
        inputPanel.Children.Add(apiKey);
        root.Children.Add(inputPanel);
        var keyHint = new TextBlock { Text = "Оставьте поле пустым, если хотите проверить ранее сохранённый ключ.", Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap };
        keyHint.SetResourceReference(ForegroundProperty, "MutedBrush");
        Grid.SetRow(keyHint, 3); root.Children.Add(keyHint);
        var surface = new Border
        {
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 18),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        surface.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        surface.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Grid.SetRow(surface, 4);
        var status_panel = new StackPanel();
        status.FontWeight = FontWeights.Bold; status.FontSize = 16;
        details.Margin = new Thickness(0, 5, 0, 0);
        details.TextWrapping = TextWrapping.Wrap;
        details.SetResourceReference(ForegroundProperty, "MutedBrush");
        status_panel.Children.Add(status); status_panel.Children.Add(details);
        surface.Child = status_panel;
        root.Children.Add(surface);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(actions, 5);
        save.Click += SaveClick; check.Click += CheckClick; delete.Click += DeleteClick;
        foreach (var button in new[] { save, check, delete })
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            button.Padding = new Thickness(16, 10, 16, 10);
            actions.Children.Add(button);
        }
        root.Children.Add(actions);
        var privacy = new TextBlock { Text = "Компас оценка ограничивает загрузку до 20 запросов/с при лимите бесплатного Tiles API 30 запросов/с. Ключ не записывается в JSON, SQLite, Git или журнал. При недоступности Яндекса включается резервная карта.", Margin = new Thickness(0, 18, 0, 0), TextWrapping = TextWrapping.Wrap };
        privacy.SetResourceReference(ForegroundProperty, "MutedBrush");
        Grid.SetRow(privacy, 6); root.Children.Add(privacy);
        Content = root;
        // Called last because it writes to the delete button and the status texts, which must
        // already exist.
        LoadExisting();
    }

    private void LoadExisting()
    {
        try
        {
            existing = store.Load();
            // Delete is enabled from the store's own flag, not from whether any credentials were
            // loaded.
            delete.IsEnabled = store.HasProtectedCredentials;
            // Same readiness rule as YandexMapUiState.IsReady: a complete key that was either
            // verified or comes from the environment.
            var ready = existing is { IsComplete: true } && (existing.VerifiedAt is not null || existing.FromEnvironment);
            SetState(existing is null ? "Яндекс Tiles API не настроен" : ready ? "Яндекс Tiles API подключён" : "Ключ сохранён, но не проверен",
                existing is null ? "Введите ключ из кабинета разработчика Яндекс." : existing.MaskedKey, ready);
        }
        catch (Exception ex)
        {
            SetState("Ошибка защищённого хранилища", ex.Message, false);
        }
    }

    private YandexTilesCredentials? Entered(bool preserveVerification)
    {
        // A blank box reuses the stored key; otherwise the trimmed entry is used. An ordinal
        // comparison with the stored key then decides whether the key changed.
        var key = string.IsNullOrWhiteSpace(apiKey.Password) ? existing?.ApiKey : apiKey.Password.Trim();
        var unchanged = existing is not null && string.Equals(existing.ApiKey, key, StringComparison.Ordinal);
        // VerifiedAt carries over only when requested and the key is unchanged, so saving a
        // different key always requires a fresh check.
        return new YandexTilesCredentials { ApiKey = key, VerifiedAt = preserveVerification && unchanged ? existing!.VerifiedAt : null };
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing true keeps the earlier verification when the same key is saved again.
            var value = Entered(true);
            store.Save(value!);
            existing = value;
            // The box is cleared after saving, so a later blank box means "use the saved key".
            apiKey.Clear();
            delete.IsEnabled = true;
            SetState("Ключ сохранён", value!.VerifiedAt is null ? $"Нажмите «Проверить подключение» · {value.MaskedKey}" : $"Яндекс Tiles API подключён · {value.MaskedKey}", value.VerifiedAt is not null);
        }
        catch (Exception ex) { SetState("Не удалось сохранить", ex.Message, false); }
    }

    private async void CheckClick(object sender, RoutedEventArgs e)
    {
        // Passing false means only this check's result can set VerifiedAt.
        var value = Entered(false);
        if (value is null || !value.IsComplete)
        {
            SetState("Яндекс Tiles API не настроен", "Введите API-ключ.", false);
            return;
        }

        // Buttons stay disabled during the check so a save or second check cannot interleave. The
        // finally block restores them even after an error.
        Busy(true);
        SetState("Проверка подключения…", "Выполняется безопасный тестовый запрос к Tiles API.", false);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require. No token is passed, so the check ends only on a response or the client's
            // timeout.
            var result = await client.CheckConnectionAsync(value, CancellationToken.None).ConfigureAwait(true);
            if (result.IsSuccess)
            {
                // Stamped in local time and saved only after the service accepted the key.
                value.VerifiedAt = DateTime.Now;
                store.Save(value);
                existing = value;
                apiKey.Clear();
                delete.IsEnabled = true;
                SetState("Яндекс Tiles API подключён", $"Ключ проверен · {value.MaskedKey}", true);
            }
            else SetState(result.Message, "Проверьте ключ, доступ продукта и интернет-соединение.", false);
        }
        catch
        {
            // The handler is async void, so everything is caught here to keep exceptions from
            // escaping the event.
            SetState("Ошибка сети", "Не удалось обратиться к Яндекс Tiles API.", false);
        }
        finally { Busy(false); }
    }

    private void DeleteClick(object sender, RoutedEventArgs e)
    {
        // Nothing changes if the confirmation is declined.
        if (!AppDialogWindow.Confirm(this, "Удалить ключ Яндекс Карт?",
                "Защищённый API-ключ будет удалён для текущего пользователя Windows. Карта переключится на резервную подложку.", "Удалить ключ"))
            return;
        try
        {
            store.Delete();
            existing = null;
            apiKey.Clear();
            delete.IsEnabled = false;
            SetState("Яндекс Tiles API не настроен", "Защищённый ключ удалён.", false);
        }
        catch (Exception ex) { SetState("Не удалось удалить ключ", ex.Message, false); }
    }

    /// <summary>
    /// After work finishes, delete returns only if the store still reports protected credentials.
    /// </summary>
    private void Busy(bool value) { save.IsEnabled = check.IsEnabled = !value; delete.IsEnabled = !value && store.HasProtectedCredentials; }

    private void SetState(string title, string description, bool success)
    {
        status.Text = title;
        details.Text = description;
        // The colour is switched by resource key, so it follows the active theme.
        status.SetResourceReference(ForegroundProperty, success ? "PositiveBrush" : "WarningBrush");
    }
}
