/*
 * Edits server-side chat restrictions between pairs of active users. ReloadAsync runs on load and
 * after each save: it fetches users and restrictions with the given credentials, refills both
 * pickers and the restriction list, and shows a summary. Block and Allow both go through
 * SaveAsync, which requires two different selected users, sends the flag and then reloads. Errors
 * appear in the status text instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraveRio.Desktop;

internal partial class ChatAccessWindow : Window
{
    private readonly BraverioServerCredentials credentials;
    private readonly BraverioServerClient client = new();

    public ChatAccessWindow(BraverioServerCredentials credentials)
    {
        // Null credentials are rejected before the window builds its controls.
        this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            StatusText.Text = "Загрузка серверных пользователей…";
            // One token bounds both requests together, 15 seconds in total.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var users = (await client.GetUsersAsync(credentials, timeout.Token))
                .Where(user => user.Active)
                .OrderBy(user => user.FullName)
                .ToList();
            var restrictions = await client.GetChatRestrictionsAsync(credentials, timeout.Token);
            // The new lists drop the selection, so the chosen pair is found again by id.
            var senderId = (SenderBox.SelectedItem as ServerUserInfo)?.Id;
            var recipientId = (RecipientBox.SelectedItem as ServerUserInfo)?.Id;
            SenderBox.ItemsSource = users;
            RecipientBox.ItemsSource = users;
            // A previous choice whose user is gone or inactive matches nothing and leaves that box
            // unselected.
            SenderBox.SelectedItem = users.FirstOrDefault(user => user.Id == senderId);
            RecipientBox.SelectedItem = users.FirstOrDefault(user => user.Id == recipientId);
            RestrictionsList.ItemsSource = restrictions;
            // Otherwise preselects two different users when at least two exist.
            if (SenderBox.SelectedIndex < 0 && users.Count > 0) SenderBox.SelectedIndex = 0;
            if (RecipientBox.SelectedIndex < 0 && users.Count > 1) RecipientBox.SelectedIndex = 1;
            StatusText.Text = restrictions.Count == 0
                ? "Ограничений нет: все сотрудники могут писать друг другу."
                : "Ограничений: " + restrictions.Count;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось загрузить права чата: " + ex.Message;
        }
    }

    /// <summary>
    /// The async void handlers are only entry points; SaveAsync catches its own exceptions.
    /// </summary>
    private async void BlockClick(object sender, RoutedEventArgs e) => await SaveAsync(true);

    private async void AllowClick(object sender, RoutedEventArgs e) => await SaveAsync(false);

    private async Task SaveAsync(bool blocked)
    {
        if (SenderBox.SelectedItem is not ServerUserInfo sender ||
            RecipientBox.SelectedItem is not ServerUserInfo recipient)
        {
            StatusText.Text = "Выберите обоих сотрудников.";
            return;
        }
        if (sender.Id == recipient.Id)
        {
            StatusText.Text = "Выберите двух разных сотрудников.";
            return;
        }
        try
        {
            StatusText.Text = "Сохранение…";
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await client.SetChatRestrictionAsync(credentials, sender.Id, recipient.Id, blocked, timeout.Token);
            await ReloadAsync();
            // Written after ReloadAsync, this message replaces the restriction count it just
            // showed.
            StatusText.Text = blocked
                ? "Ограничение сохранено на сервере."
                : "Переписка между выбранными сотрудниками разрешена.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось изменить права: " + ex.Message;
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
