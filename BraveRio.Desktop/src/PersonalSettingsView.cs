/*
 * Builds the personal settings panel, with a header, two action cards and a note, then fills in
 * the rest-app card's status through Refresh. Refresh tries the server path first: it loads
 * credentials from the DPAPI server store, then asks the server for the client configuration. If
 * the server reports that it manages the sources, the card shows the server's readiness and the
 * setup button is hidden. Any other outcome, including an exception, falls through to the locally
 * stored rest-app credentials checked by RestAppUiState. The caller supplies both button
 * callbacks, and the view only invokes them.
 */
using Braverio.Infrastructure;
using Braverio.Sources;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace BraveRio.Desktop;

/// <summary>Dedicated notice and interface settings for the current user.</summary>
internal sealed class PersonalSettingsView : UserControl
{
    private readonly string userId;
    private readonly Action openInterface;
    private readonly Action openRestApp;
    /// <summary>
    /// restStatus and restButton are kept so that Refresh can switch between the server-managed
    /// display and the local one without rebuilding the card.
    /// </summary>
    private readonly TextBlock restStatus;
    private readonly Button restButton;
    private readonly TextBlock noteText;

    /// <summary>
    /// Both are created for each view instance and are used only by Refresh.
    /// </summary>
    private readonly BraverioServerClient serverClient = new();
    private readonly WindowsDpapiBraverioServerCredentialStore serverStore = new();

    public PersonalSettingsView(string currentUserId, Action interfaceAction, Action restAppAction)
    {
        userId = currentUserId;
        openInterface = interfaceAction;
        openRestApp = restAppAction;
        var root = new Grid { Margin = new Thickness(4) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var header = new StackPanel { Margin = new Thickness(12, 8, 12, 20) };
        header.Children.Add(new TextBlock { Text = "Настройки", FontSize = 26, FontWeight = FontWeights.Bold });
        var sub = new TextBlock { Text = "Интерфейс, источники данных и защищённые подключения", Margin = new Thickness(0, 5, 0, 0) };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        header.Children.Add(sub);
        root.Children.Add(header);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(12, 0, 12, 12) };
        Grid.SetRow(grid, 1);
        // Because of the null-conditional invoke, a null callback does nothing instead of
        // throwing.
        grid.Children.Add(Card("Интерфейс", "Масштаб, размер текста и режим отображения", "Открыть настройки интерфейса", (_, _) => openInterface?.Invoke()));

        var restCard = Card(
            "Rest-App",
            "Защищённое подключение Авито и ЦИАН",
            "Настроить Rest-App",
            (_, _) => openRestApp?.Invoke());
        restStatus = new TextBlock { Margin = new Thickness(18, 0, 18, 16), FontWeight = FontWeights.SemiBold };
        // Card returns a Border whose Child is a StackPanel holding the title, description and
        // button at indexes 0, 1 and 2. Inserting the status at 2 moves the button to index 3, so
        // the cast below depends on this exact insert order.
        var restStack = (StackPanel)restCard.Child;
        restStack.Children.Insert(2, restStatus);
        restButton = (Button)restStack.Children[3];
        grid.Children.Add(restCard);
        root.Children.Add(grid);
        var note = new Border { Margin = new Thickness(12), Padding = new Thickness(18), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        note.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        note.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Grid.SetRow(note, 2);
        noteText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        noteText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        note.Child = noteText;
        root.Children.Add(note);
        Content = root;
        // Refresh is async void, so the constructor returns before the server answers. Until
        // Refresh finishes, the note shows the checking message and the card status is empty.
        Refresh();
    }

    private static Border Card(string title, string description, string buttonText, RoutedEventHandler click)
    {
        var card = new Border { Margin = new Thickness(0, 0, 12, 0), Padding = new Thickness(18), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold });
        var body = new TextBlock { Text = description, Margin = new Thickness(0, 6, 0, 16), TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        stack.Children.Add(body);
        var button = new Button { Content = buttonText, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(18, 10, 18, 10) };
        button.Click += click;
        stack.Children.Add(button);
        card.Child = stack;
        return card;
    }

    public async void Refresh()
    {
        // This placeholder is shown while the server check runs; both later branches overwrite it.
        noteText.Text = "Настройки интерфейса сохраняются отдельно для пользователя " + userId + ". Проверяется централизованная конфигурация Компас оценка Server…";

        try
        {
            var credentials = serverStore.Load();
            // Missing or unusable server credentials skip the request and go straight to the local
            // fallback below.
            if (credentials is not null && credentials.IsUsable)
            {
                var configuration = await serverClient.GetClientConfigurationAsync(credentials);
                // A null configuration, or ServerManaged being false, also falls through to the
                // local fallback.
                if (configuration?.ServerManaged == true)
                {
                    restStatus.Text = configuration.RestAppReady ? "● Подключён через сервер Компас оценка" : "● Не настроен на сервере";
                    restStatus.SetResourceReference(TextBlock.ForegroundProperty, configuration.RestAppReady ? "PositiveBrush" : "WarningBrush");
                    // The setup button is hidden because the connection is configured on the
                    // server, not on this machine.
                    restButton.Visibility = Visibility.Collapsed;
                    noteText.Text = "Яндекс Карты и Rest-App управляются централизованно сервером Компас оценка. API-ключи не хранятся на этом компьютере, поэтому пользователю не требуется вводить их после установки.";
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed so that the local fallback still runs. Since
            // Refresh is async void, an escaping exception would be raised on the dispatcher
            // rather than reach a caller.
            AppLog.Warning("Unable to refresh server-managed source settings", ex);
        }

        // The button is made visible again because an earlier Refresh may have collapsed it.
        restButton.Visibility = Visibility.Visible;
        // Here connected means complete credentials that were either verified or came from the
        // environment; any load error counts as not configured.
        var configured = RestAppUiState.IsReady(out _);
        restStatus.Text = configured ? "● Подключён" : "● Не настроен";
        restStatus.SetResourceReference(TextBlock.ForegroundProperty, configured ? "PositiveBrush" : "WarningBrush");
        noteText.Text = "Серверная конфигурация пока недоступна. Локальные данные Rest-App, если они используются, защищаются DPAPI текущей учётной записи Windows.";
    }
}
