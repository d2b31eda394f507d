/*
 * A non-modal chat window that lists the general channel and the server's contacts, shows the open
 * conversation and polls for new messages every five seconds. Loading the contacts starts the
 * timer and selects the general channel, which runs OpenContactAsync. That resets the conversation
 * and loads it. After that, every timer tick or send only fetches messages newer than
 * lastMessageId. contactId, lastMessageId and loading are shared by the timer, selection and send
 * handlers, all of which run on the UI thread. Closing the window stops the timer and cancels the
 * lifetime token, so pending requests end quietly.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Braverio.Infrastructure;

namespace BraveRio.Desktop;

/// <summary>
/// Chat between employees through Компас оценка Server: the general channel and personal
/// contacts, new messages fetched every few seconds.
/// </summary>
internal sealed class EmployeeChatWindow : Window
{
    /// <summary>
    /// Id sent to the server for the shared channel. It is used whenever the selected item is not a
    /// contact.
    /// </summary>
    private const string GeneralChannel = "general";
    private readonly Func<BraverioServerCredentials?> credentialsProvider;
    private readonly BraverioServerClient client = new();
    private readonly ListBox contacts = new() { MinWidth = 240 };
    private readonly ObservableCollection<string> messages = new();
    private readonly ListBox messageList = new();
    private readonly TextBox input = new() { MinHeight = 40, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
    private readonly Button send = new() { Content = "Отправить", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The conversation currently shown. LoadMessagesAsync checks it after the fetch so that
    /// results for a conversation the user has already left are dropped.
    /// </summary>
    private string contactId = GeneralChannel;
    /// <summary>
    /// Highest message id already shown. Requests ask for messages after it, and 0 means load from
    /// the start.
    /// </summary>
    private long lastMessageId;
    /// <summary>
    /// Prevents overlapping loads when a timer tick fires while an earlier fetch, or the reload
    /// after a send, is still awaiting.
    /// </summary>
    private bool loading;

    public EmployeeChatWindow(Func<BraverioServerCredentials?> credentialsProvider)
    {
        this.credentialsProvider = credentialsProvider ?? throw new ArgumentNullException(nameof(credentialsProvider));
        Title = "Чат сотрудников · Компас оценка";
        Width = 960;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "AppWindowStyle");
        SetResourceReference(BackgroundProperty, "AppBrush");

        var root = new Grid { Margin = new Thickness(20) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contacts.Margin = new Thickness(0, 0, 16, 0);
        contacts.SelectionChanged += async (_, _) => await OpenContactAsync();
        root.Children.Add(contacts);

        var conversation = new DockPanel();
        Grid.SetColumn(conversation, 1);
        status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        DockPanel.SetDock(status, Dock.Top);
        conversation.Children.Add(status);
        var compose = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(compose, Dock.Bottom);
        DockPanel.SetDock(send, Dock.Right);
        compose.Children.Add(send);
        compose.Children.Add(input);
        conversation.Children.Add(compose);
        messageList.ItemsSource = messages;
        conversation.Children.Add(messageList);
        root.Children.Add(conversation);
        Content = root;

        send.Click += async (_, _) => await SendAsync();
        // Enter sends the message instead of inserting a line break. With AcceptsReturn false,
        // multi-line input is not possible.
        input.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await SendAsync(); } };
        timer.Tick += async (_, _) => await LoadMessagesAsync();
        Loaded += async (_, _) => await LoadContactsAsync();
        // Cancelling the lifetime token makes pending calls throw OperationCanceledException,
        // which every handler swallows.
        Closed += (_, _) => { timer.Stop(); lifetime.Cancel(); };
    }

    /// <summary>
    /// Credentials are read again on every call, so a sign-in or an expiry elsewhere takes effect
    /// without reopening the window.
    /// </summary>
    private BraverioServerCredentials? Session() => credentialsProvider() is { IsUsable: true } credentials ? credentials : null;

    private async Task LoadContactsAsync()
    {
        var credentials = Session();
        if (credentials == null)
        {
            status.Text = "Чат работает через Компас оценка Server. Выполните вход под серверной учётной записью.";
            // Without a usable session the window stays open, but input and sending are disabled
            // and the timer never starts.
            input.IsEnabled = send.IsEnabled = false;
            return;
        }
        try
        {
            var list = await client.GetChatContactsAsync(credentials, lifetime.Token);
            // The general channel comes first, then the contacts ordered by unread count (highest
            // first) and then by name. Selecting index 0 opens the general channel through the
            // selection handler.
            contacts.ItemsSource = new object[] { "Общий канал" }.Concat(list.OrderByDescending(x => x.UnreadCount).ThenBy(x => x.FullName)).ToList();
            contacts.SelectedIndex = 0;
            timer.Start();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Fail("Контакты не загружены", exception); }
    }

    private async Task OpenContactAsync()
    {
        contactId = contacts.SelectedItem is ServerChatContact contact ? contact.Id : GeneralChannel;
        status.Text = contacts.SelectedItem is ServerChatContact person ? "Личная переписка: " + person.FullName : "Общий канал сотрудников";
        // Clearing the list and resetting lastMessageId makes the next load fetch the newly
        // selected conversation from its beginning.
        messages.Clear();
        lastMessageId = 0;
        await LoadMessagesAsync();
    }

    private async Task LoadMessagesAsync()
    {
        var credentials = Session();
        // Returns silently when there is no session or another load is running; the next tick
        // tries again.
        if (credentials == null || loading) return;
        loading = true;
        try
        {
            var opened = contactId;
            var list = await client.GetChatMessagesAsync(credentials, opened, lastMessageId, 100, lifetime.Token);
            if (opened != contactId) return;
            // Results are sorted and filtered by id again, so duplicate or out-of-order items are
            // never added twice. lastMessageId ends at the highest id added.
            foreach (var message in list.OrderBy(x => x.Id).Where(x => x.Id > lastMessageId))
            {
                // Own messages are recognised by comparing the sender id with the session's user
                // id.
                messages.Add(message.SentAt.LocalDateTime.ToString("dd.MM HH:mm") + "  " + (message.SenderId == credentials.UserId ? "Вы" : message.SenderName) + ": " + message.Body);
                lastMessageId = message.Id;
            }
            if (list.Count > 0)
            {
                messageList.ScrollIntoView(messages.LastOrDefault());
                // The conversation is marked read only when the fetch returned something, and only
                // for the conversation that was requested.
                await client.MarkChatReadAsync(credentials, opened, lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Fail("Сообщения не загружены", exception); }
        finally { loading = false; }
    }

    private async Task SendAsync()
    {
        var credentials = Session();
        var text = input.Text.Trim();
        // Empty or whitespace-only text is ignored without any message.
        if (credentials == null || text.Length == 0) return;
        send.IsEnabled = false;
        try
        {
            await client.SendChatMessageAsync(credentials, contactId, text, lifetime.Token);
            // The input is cleared only after the server accepted the message, so a failed send
            // keeps the text for another try.
            input.Clear();
            await LoadMessagesAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Fail("Сообщение не отправлено", exception); }
        finally { send.IsEnabled = true; }
    }

    private void Fail(string title, Exception exception)
    {
        AppLog.Warning("Chat: " + title, exception);
        // Errors are logged and shown in the status line rather than in a dialog, so a failing
        // poll does not interrupt the user every five seconds.
        status.Text = title + ": " + exception.Message;
    }
}
