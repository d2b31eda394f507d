/*
 * A WPF user control lets a signed-in user connect an IMAP mailbox that the server stores and
 * reads, browse its messages page by page, open attachments, and turn a message into an assessment
 * request assigned to an appraiser. Each operation fetches server credentials from the injected
 * provider, calls the mail or server client with the shared lifetime token, and writes the result
 * into the named XAML elements. The busy flag and overlay set by SetBusy mark an operation in
 * progress, and the fillingAccount flag keeps the selection and text handlers from reacting while
 * the code fills the account form itself. The current account, message and draft fields decide
 * which buttons are enabled. Dispose cancels pending calls and deletes the attachment copies
 * written to a per-instance temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Braverio.Identity;
using Braverio.Infrastructure;

namespace BraveRio.Desktop
{
    public partial class MailboxView : UserControl, IDisposable
    {
        /// <summary>
        /// Extensions that OpenAttachmentClick will download and open; the set ignores case, so
        /// ".PDF" and ".pdf" both pass, and a name with no extension gives "" and is refused.
        /// </summary>
        private static readonly HashSet<string> SafeAttachmentExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".doc", ".docx", ".xls", ".xlsx", ".txt"
        };

        /// <summary>
        /// Number of messages asked for per request; "load more" asks for the next page using the
        /// count already loaded as the offset.
        /// </summary>
        private const int MessagePageSize = 100;

        /// <summary>
        /// Called on every operation rather than once, so each server call uses whatever
        /// credentials the provider returns at that moment.
        /// </summary>
        private readonly Func<BraverioServerCredentials> credentialsProvider;
        private readonly IIdentityService identityService;
        private readonly UserSession session;
        private readonly BraverioMailClient mailClient = new();
        private readonly BraverioServerClient serverClient = new();
        /// <summary>
        /// Token passed to every client call; Dispose cancels it, and the catch blocks and
        /// ShowError then skip cancellation errors instead of reporting them.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime = new();
        /// <summary>
        /// Replaced as a whole by SetAccounts and kept sorted by e-mail address; SaveAccountClick
        /// and DeleteAccountClick build the new list from it.
        /// </summary>
        private List<MailAccountInfo> accounts = new();
        /// <summary>
        /// The one list bound to MessagesList; LoadMessagesAsync clears or appends to it and
        /// rebinds, and its count is the offset for the next page.
        /// </summary>
        private readonly List<MailMessageSummary> loadedMessages = new();
        /// <summary>
        /// A fresh GUID folder per control instance, so copies from two open views never share a
        /// folder and Dispose can remove only its own.
        /// </summary>
        private readonly string previewDirectory = Path.Combine(Path.GetTempPath(), "BraveRio", "MailPreview", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Paths of the attachment copies written by this instance, deleted in Dispose.
        /// </summary>
        private readonly List<string> previewFiles = new();
        private MailAccountInfo? currentAccount;
        private MailMessageDetail? currentMessage;
        private MailRequestDraft? currentDraft;
        /// <summary>
        /// Total reported by the server, raised to at least the loaded count; together with
        /// loadedMessages it decides whether "load more" is shown.
        /// </summary>
        private int totalMessages;
        private bool loaded;
        /// <summary>
        /// True while code fills the account selector or form, so AccountSelectionChanged,
        /// ProviderChanged, EmailChanged and SecurityChanged do not treat those changes as user
        /// edits.
        /// </summary>
        private bool fillingAccount;
        /// <summary>
        /// The address that the login box last copied, used by EmailChanged to tell an auto-filled
        /// login from one the user typed.
        /// </summary>
        private string? followedEmail;
        /// <summary>
        /// Set by SetBusy; RefreshAllAsync, MessageFilterChanged and LoadMoreClick return at once
        /// while it is true.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only by LoadPreviewForTest; it stops MessageSelectionChanged from fetching messages
        /// that exist only in memory.
        /// </summary>
        private bool previewMode;
        /// <summary>
        /// True only when a non-empty appraiser list arrived without an error; it gates the
        /// create-request button and CreateRequestClick.
        /// </summary>
        private bool appraisersAvailable;
        internal event EventHandler<MailRequestCreatedEventArgs>? RequestCreated;

        /// <summary>
        /// All three arguments are required and a null throws at once. The combo boxes get fixed
        /// provider presets, security modes and property types, the due date defaults to five days
        /// from today, and loading waits for the Loaded event.
        /// </summary>
        internal MailboxView(Func<BraverioServerCredentials> serverCredentialsProvider, IIdentityService identity, UserSession userSession)
        {
            InitializeComponent();
            credentialsProvider = serverCredentialsProvider ?? throw new ArgumentNullException(nameof(serverCredentialsProvider));
            identityService = identity ?? throw new ArgumentNullException(nameof(identity));
            session = userSession ?? throw new ArgumentNullException(nameof(userSession));
            // Each preset carries the host, port and security that ProviderChanged copies into the
            // form; the "custom" entry has an empty host and is the last item, which
            // FillAccountForm falls back to.
            ProviderBox.ItemsSource = new[]
            {
                new MailProviderChoice("yandex", "Яндекс Почта", "imap.yandex.ru", 993, "ssl"),
                new MailProviderChoice("mailru", "Mail.ru", "imap.mail.ru", 993, "ssl"),
                new MailProviderChoice("custom", "Другой IMAP-сервер", "", 993, "ssl")
            };
            SecurityBox.ItemsSource = new[] { new MailSecurityChoice("ssl", "SSL/TLS"), new MailSecurityChoice("starttls", "STARTTLS") };
            DraftPropertyTypeBox.ItemsSource = new[] { "Квартира", "Дом", "Земельный участок", "Коммерческая недвижимость", "Гараж / машино-место" };
            ProviderBox.SelectedIndex = 0;
            SecurityBox.SelectedIndex = 0;
            DueDatePicker.SelectedDate = DateTime.Today.AddDays(5);
            Loaded += MailboxLoaded;
        }

        /// <summary>
        /// WPF can raise Loaded again when the control is re-attached to a visual tree, so the
        /// loaded flag makes the first load the only automatic refresh.
        /// </summary>
        private async void MailboxLoaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
                return;
            loaded = true;
            await RefreshAllAsync();
        }

        /// <summary>
        /// Entry point for callers outside the control; it does nothing while another operation
        /// holds the busy flag.
        /// </summary>
        internal async Task RefreshAsync()
        {
            await RefreshAllAsync();
        }

        /// <summary>
        /// Fills the view with sample account, appraiser, message and draft data without calling
        /// the server. previewMode is set first so that selecting the first sample message does not
        /// trigger a fetch.
        /// </summary>
        internal void LoadPreviewForTest()
        {
            loaded = true;
            previewMode = true;
            currentAccount = new MailAccountInfo
            {
                Id = "mail-preview-account",
                Provider = "yandex",
                Protocol = "imap",
                EmailAddress = "admin@braverio.example",
                Username = "admin@braverio.example",
                Host = "imap.yandex.ru",
                Port = 993,
                Security = "ssl",
                Folder = "INBOX",
                Enabled = true,
                Status = "connected",
                LastSyncedAt = DateTimeOffset.Now.AddMinutes(-2)
            };
            SetAccounts(new[] { currentAccount }, currentAccount.Id);
            ConfigurationPanel.Visibility = Visibility.Visible;
            ConfigureButton.Content = "×  Скрыть подключение";
            PasswordInput.Password = "preview-secret";
            // Uses the local identity service rather than the server; only active users in the two
            // appraiser roles are listed.
            var previewAppraisers = identityService.ListUsers()
                .Where(x => x.Status == UserStatus.Active && (x.RoleId == "Appraiser" || x.RoleId == "SeniorAppraiser"))
                .Select(x => new MailAppraiserChoice { Id = x.Id, Caption = x.FullName + " · " + SystemRoles.Russian(x.RoleId) })
                .ToList();
            // With no matching local users a single placeholder appraiser is added, so
            // appraisersAvailable becomes true and the create button can be enabled.
            if (previewAppraisers.Count == 0)
                previewAppraisers.Add(new MailAppraiserChoice { Id = "preview-appraiser", Caption = "Анна Петрова · Оценщик" });
            SetAppraisers(previewAppraisers, null);
            var preview = new[]
            {
                new MailMessageSummary { Id = "preview-1", From = "АО «Надёжный банк» <requests@example.ru>", Subject = "Заявка № 8427 · оценка квартиры", ReceivedAt = DateTimeOffset.Now.AddMinutes(-14), IsRead = false, AttachmentCount = 2 },
                new MailMessageSummary { Id = "preview-2", From = "Мария Соколова <m.sokolova@example.ru>", Subject = "Документы по объекту на Ленинском проспекте", ReceivedAt = DateTimeOffset.Now.AddHours(-2), IsRead = true, AttachmentCount = 1 }
            };
            loadedMessages.Clear();
            loadedMessages.AddRange(preview);
            totalMessages = preview.Length;
            MessagesList.ItemsSource = loadedMessages;
            MessagesList.SelectedIndex = 0;
            MessagesCountText.Text = MailCount(totalMessages);
            MessagesEmptyState.Visibility = Visibility.Collapsed;
            MessagesList.Visibility = Visibility.Visible;
            UpdateLoadMoreState();
            currentMessage = new MailMessageDetail
            {
                Id = "preview-1",
                From = preview[0].From,
                Subject = preview[0].Subject,
                ReceivedAt = preview[0].ReceivedAt,
                IsRead = false,
                Body = "Добрый день!\n\nПросим провести оценку квартиры по адресу: г. Москва, Ленинский проспект, д. 42, кв. 18. Заказчик — ООО «Столица». Желаемый срок выполнения указан во вложенной заявке.\n\nДокументы приложены в формате PDF.",
                Attachments = new List<MailAttachmentInfo>
                {
                    new MailAttachmentInfo { Id = "attachment-1", FileName = "Заявка_8427.pdf", ContentType = "application/pdf", SizeBytes = 384000 },
                    new MailAttachmentInfo { Id = "attachment-2", FileName = "Правоустанавливающие_документы.pdf", ContentType = "application/pdf", SizeBytes = 1420000 }
                }
            };
            // ShowMessage resets currentDraft to null and clears the draft fields, so the sample
            // draft must be created and applied after this call, not before.
            ShowMessage(currentMessage);
            currentDraft = new MailRequestDraft
            {
                SourceMessageId = currentMessage.Id,
                RequestNumber = "8427",
                CustomerName = "ООО «Столица»",
                CustomerEmail = "request@example.ru",
                CustomerPhone = "+7 900 123-45-67",
                Address = "Москва, Ленинский проспект, д. 42, кв. 18",
                PropertyType = "Квартира",
                ObjectCount = 1,
                Description = "Оценка квартиры по заявке банка.",
                Confidence = 0.92
            };
            ApplyDraft(currentDraft);
            MessageTabs.SelectedItem = DraftTab;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when the provider returns null or unusable
        /// credentials; FriendlyError shows that message to the user unchanged.
        /// </summary>
        private BraverioServerCredentials Credentials()
        {
            var value = credentialsProvider();
            if (value == null || !value.IsUsable)
                throw new UnauthorizedAccessException("Почта работает через Компас оценка Server. Выполните вход в приложение под серверной учётной записью.");
            return value;
        }

        /// <summary>
        /// Loads account state, appraisers and the first page of messages in that order under one
        /// busy overlay. When preserveSelection is false the list selects its first message after
        /// loading. A call made while busy returns without doing anything.
        /// </summary>
        private async Task RefreshAllAsync(bool preserveSelection = false)
        {
            if (busy)
                return;
            string selectedId = preserveSelection ? (MessagesList.SelectedItem as MailMessageSummary)?.Id : null;
            SetBusy(true, "Загружаем личную почту…");
            try
            {
                var credentials = Credentials();
                var state = await mailClient.GetAccountStateAsync(credentials, lifetime.Token);
                // Accounts are applied before the encryption check because ApplyAccount writes its
                // own status text and pill, which the warning below must overwrite.
                SetAccounts(state.Items, currentAccount?.Id);
                // A server without mail encryption set up only gets a warning; appraisers and
                // messages are still loaded.
                if (!state.EncryptionReady)
                {
                    AccountStatus.Text = string.IsNullOrWhiteSpace(state.ConfigurationMessage)
                        ? "Серверное шифрование почтовых секретов ещё не настроено"
                        : state.ConfigurationMessage;
                    ConnectionPill.Text = "НУЖНА НАСТРОЙКА СЕРВЕРА";
                    ConnectionPill.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                }
                await LoadAppraisersAsync(credentials);
                await LoadMessagesAsync(credentials, selectedId);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                ShowError("Не удалось открыть почту", ex);
                AccountStatus.Text = ex.Message;
                ConnectionPill.Text = "НЕТ СВЯЗИ";
                ConnectionPill.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Fetches one page and either replaces the list or, with append, adds to it using the
        /// loaded count as offset. For example, with 100 loaded and append set, the request asks
        /// for offset 100 and size 100. Items whose id already appears, ignoring case, are skipped,
        /// so a page overlapping earlier ones adds no duplicates.
        /// </summary>
        private async Task LoadMessagesAsync(BraverioServerCredentials credentials, string selectedId = null, bool append = false)
        {
            bool unreadOnly = UnreadOnlyBox.IsChecked == true;
            int offset = append ? loadedMessages.Count : 0;
            MailMessagePage page = await mailClient.GetMessagesAsync(credentials, unreadOnly, MessagePageSize, offset, lifetime.Token);
            if (!append)
                loadedMessages.Clear();
            foreach (var item in page.Items)
                if (!loadedMessages.Any(existing => string.Equals(existing.Id, item.Id, StringComparison.OrdinalIgnoreCase)))
                    loadedMessages.Add(item);
            // If the server reports fewer than are already loaded, the loaded count is used so
            // "shown X of Y" never has X above Y.
            totalMessages = Math.Max(page.Total, loadedMessages.Count);
            // Clearing ItemsSource before rebinding makes the list re-read the same List object,
            // which raises no change notifications of its own.
            MessagesList.ItemsSource = null;
            MessagesList.ItemsSource = loadedMessages;
            MessagesCountText.Text = MailCount(totalMessages);
            MessagesEmptyState.Visibility = loadedMessages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            MessagesList.Visibility = loadedMessages.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // A selected id that is not found leaves the selection null, and the next step falls
            // back to the first message.
            if (!string.IsNullOrWhiteSpace(selectedId))
                MessagesList.SelectedItem = loadedMessages.FirstOrDefault(x => x.Id == selectedId);
            // Changing the selection raises MessageSelectionChanged, which opens that message.
            if (MessagesList.SelectedItem == null && loadedMessages.Count > 0)
                MessagesList.SelectedIndex = 0;
            if (loadedMessages.Count == 0)
                ClearMessage();
            UpdateLoadMoreState();
        }

        /// <summary>
        /// Builds the appraiser choices from the server's user list: active users in an appraiser
        /// role, blank ids dropped, duplicate ids merged keeping the first, sorted by caption. Any
        /// failure is logged and leaves an empty list with an error text, which disables request
        /// creation.
        /// </summary>
        private async Task LoadAppraisersAsync(BraverioServerCredentials credentials)
        {
            try
            {
                var appraisers = await serverClient.GetUsersAsync(credentials, lifetime.Token);
                var choices = appraisers.Where(x => x.Active && IsAppraiserRole(x.Role))
                    .Select(x => new MailAppraiserChoice { Id = x.Id, Caption = x.FullName + " · " + RoleCaption(x.Role) })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Id)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).OrderBy(x => x.Caption).ToList();
                SetAppraisers(choices, choices.Count == 0 ? "На сервере нет активных пользователей группы оценщиков. Добавьте оценщика перед передачей заявки." : null);
            }
            catch (Exception ex)
            {
                AppLog.Warning("Unable to load appraisers from server for mail assignment", ex);
                SetAppraisers(new List<MailAppraiserChoice>(), "Не удалось получить список оценщиков с сервера. Проверьте соединение и обновите страницу.");
            }
        }

        /// <summary>
        /// Null entries and accounts without an id are dropped, the rest sorted by address. The
        /// preferred id is matched ignoring case; if it is missing or null the first account is
        /// shown, and with no accounts the empty-account state is shown.
        /// </summary>
        private void SetAccounts(IEnumerable<MailAccountInfo> values, string? preferredId)
        {
            accounts = (values ?? Enumerable.Empty<MailAccountInfo>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).OrderBy(x => x.EmailAddress).ToList();
            var preferred = accounts.FirstOrDefault(x => string.Equals(x.Id, preferredId, StringComparison.OrdinalIgnoreCase)) ?? accounts.FirstOrDefault();
            // The flag suppresses AccountSelectionChanged while the selector is rebound, since
            // currentAccount and ApplyAccount are set explicitly right after.
            fillingAccount = true;
            AccountSelector.ItemsSource = null;
            AccountSelector.ItemsSource = accounts;
            AccountSelector.IsEnabled = accounts.Count > 0;
            AccountSelector.SelectedItem = preferred;
            fillingAccount = false;
            currentAccount = preferred;
            ApplyAccount(currentAccount);
        }

        /// <summary>
        /// An error text always makes the list unavailable even if it has entries; with no error
        /// and at least one entry, the first appraiser is preselected.
        /// </summary>
        private void SetAppraisers(List<MailAppraiserChoice> choices, string error)
        {
            var values = choices ?? new List<MailAppraiserChoice>();
            appraisersAvailable = values.Count > 0 && string.IsNullOrWhiteSpace(error);
            AssigneeBox.ItemsSource = values;
            AssigneeBox.IsEnabled = appraisersAvailable;
            AssigneeBox.SelectedIndex = appraisersAvailable ? 0 : -1;
            AssigneeStatusText.Text = error ?? "";
            AssigneeStatusText.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;
            UpdateCreateRequestAvailability();
        }

        /// <summary>
        /// The button needs appraisers, a prepared draft and a message that has neither a linked
        /// workflow nor a linked assessment; once CreateRequestClick stores those links, it stays
        /// disabled for that message.
        /// </summary>
        private void UpdateCreateRequestAvailability()
        {
            bool linked = currentMessage == null || (string.IsNullOrWhiteSpace(currentMessage.LinkedWorkflowId) && string.IsNullOrWhiteSpace(currentMessage.LinkedAssessmentId));
            CreateRequestButton.IsEnabled = appraisersAvailable && currentDraft != null && linked;
        }

        /// <summary>
        /// Shown only when something is loaded and the total is larger. For example, 100 loaded of
        /// 250 gives "Показать ещё · показано 100 из 250"; at 250 of 250 it is hidden.
        /// </summary>
        private void UpdateLoadMoreState()
        {
            bool available = loadedMessages.Count > 0 && loadedMessages.Count < totalMessages;
            LoadMoreButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            LoadMoreButton.Content = available ? "Показать ещё · показано " + loadedMessages.Count + " из " + totalMessages : "Показать ещё";
        }

        /// <summary>
        /// Comparisons ignore case, so the accepted values are "appraiser", "senior_appraiser" and
        /// "seniorappraiser" in any letter case.
        /// </summary>
        private static bool IsAppraiserRole(string role)
        {
            return string.Equals(role, "appraiser", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(role, "senior_appraiser", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(role, "Appraiser", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(role, "SeniorAppraiser", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any role containing "senior" in any case gets the senior caption; null and everything
        /// else get the plain appraiser caption.
        /// </summary>
        private static string RoleCaption(string role) => role != null && role.IndexOf("senior", StringComparison.OrdinalIgnoreCase) >= 0 ? "Старший оценщик" : "Оценщик";

        /// <summary>
        /// Writes the account header, status pill and form for one account, or the not-connected
        /// state for null. fillingAccount is held for the whole call so the form changes it makes
        /// do not run the user-edit handlers, and the finally block clears it even on the early
        /// return.
        /// </summary>
        private void ApplyAccount(MailAccountInfo value)
        {
            fillingAccount = true;
            try
            {
                // With no account the connection panel is forced open and the form is reset, ready
                // for a new mailbox.
                if (value == null)
                {
                    AccountTitle.Text = "Почтовый ящик не подключён";
                    AccountStatus.Text = "Откройте подключение и укажите пароль приложения";
                    ConnectionPill.Text = "НЕ ПОДКЛЮЧЕНО";
                    ConnectionPill.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                    LastSyncText.Text = "";
                    DeleteAccountButton.Visibility = Visibility.Collapsed;
                    ConfigurationPanel.Visibility = Visibility.Visible;
                    ClearAccountForm();
                    return;
                }
                AccountTitle.Text = value.EmailAddress + " · " + value.ProviderCaption;
                AccountStatus.Text = value.StatusCaption;
                ConnectionPill.Text = value.Enabled ? "СИНХРОНИЗАЦИЯ ВКЛЮЧЕНА" : "ПРИОСТАНОВЛЕНО";
                // The pill is positive only when sync is enabled and neither error field has text;
                // a paused or failing account shows the warning brush.
                ConnectionPill.SetResourceReference(TextBlock.ForegroundProperty, value.Enabled && string.IsNullOrWhiteSpace(value.LastError) && string.IsNullOrWhiteSpace(value.ErrorMessage) ? "PositiveBrush" : "WarningBrush");
                LastSyncText.Text = value.LastSyncCaption;
                DeleteAccountButton.Visibility = Visibility.Visible;
                FillAccountForm(value);
            }
            finally { fillingAccount = false; }
        }

        /// <summary>
        /// The address is read-only for a stored account. An unknown provider value selects the
        /// last preset (custom), an unknown security value selects the first mode, a port of zero
        /// or less shows 993 and a blank folder shows INBOX. The password box is always emptied,
        /// since no stored password is shown.
        /// </summary>
        private void FillAccountForm(MailAccountInfo value)
        {
            EmailBox.IsReadOnly = true;
            ProviderBox.SelectedItem = ProviderBox.Items.Cast<MailProviderChoice>().FirstOrDefault(x => x.Value == value.Provider) ?? ProviderBox.Items.Cast<MailProviderChoice>().Last();
            EmailBox.Text = value.EmailAddress ?? "";
            UsernameBox.Text = value.Username ?? "";
            HostBox.Text = value.Host ?? "";
            PortBox.Text = value.Port > 0 ? value.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) : "993";
            SecurityBox.SelectedItem = SecurityBox.Items.Cast<MailSecurityChoice>().FirstOrDefault(x => x.Value == value.Security) ?? SecurityBox.Items[0];
            FolderBox.Text = string.IsNullOrWhiteSpace(value.Folder) ? "INBOX" : value.Folder;
            EnabledBox.IsChecked = value.Enabled;
            PasswordInput.Clear();
            ApplyProviderPresentation();
        }

        /// <summary>
        /// Called while fillingAccount is set, so selecting the first provider does not copy its
        /// host; the host and port are therefore written here directly.
        /// </summary>
        private void ClearAccountForm()
        {
            EmailBox.IsReadOnly = false;
            ProviderBox.SelectedIndex = 0;
            EmailBox.Clear();
            UsernameBox.Clear();
            PasswordInput.Clear();
            HostBox.Text = "imap.yandex.ru";
            PortBox.Text = "993";
            SecurityBox.SelectedIndex = 0;
            FolderBox.Text = "INBOX";
            EnabledBox.IsChecked = true;
            ApplyProviderPresentation();
        }

        /// <summary>
        /// Ignores changes made by code (fillingAccount) and selections that are not accounts, such
        /// as the null set by NewAccountClick.
        /// </summary>
        private void AccountSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (fillingAccount || !(AccountSelector.SelectedItem is MailAccountInfo value))
                return;
            currentAccount = value;
            ApplyAccount(currentAccount);
        }

        /// <summary>
        /// The selector is cleared under fillingAccount so the selection handler does not reapply
        /// an account, then the empty form is shown under a "new mailbox" title with the panel
        /// open.
        /// </summary>
        private void NewAccountClick(object sender, RoutedEventArgs e)
        {
            fillingAccount = true;
            AccountSelector.SelectedItem = null;
            fillingAccount = false;
            currentAccount = null;
            ApplyAccount(null);
            AccountTitle.Text = "Новый почтовый ящик";
            ConfigurationPanel.Visibility = Visibility.Visible;
            ConfigureButton.Content = "×  Скрыть подключение";
            EmailBox.Focus();
        }

        private void ConfigureClick(object sender, RoutedEventArgs e)
        {
            // Toggles the panel and keeps the button caption in step with its new visibility.
            ConfigurationPanel.Visibility = ConfigurationPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            ConfigureButton.Content = ConfigurationPanel.Visibility == Visibility.Visible ? "×  Скрыть подключение" : "⚙  Подключение";
            if (ConfigurationPanel.Visibility == Visibility.Visible)
                EmailBox.Focus();
        }

        /// <summary>
        /// A user choice copies the preset's host, port and security into the form; when the code
        /// itself changes the provider, only the read-only and help-text presentation is updated.
        /// </summary>
        private void ProviderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (fillingAccount || !(ProviderBox.SelectedItem is MailProviderChoice value))
            {
                ApplyProviderPresentation();
                return;
            }
            HostBox.Text = value.Host;
            PortBox.Text = value.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SecurityBox.SelectedItem = SecurityBox.Items.Cast<MailSecurityChoice>().FirstOrDefault(x => x.Value == value.Security) ?? SecurityBox.Items[0];
            ApplyProviderPresentation();
        }

        /// <summary>
        /// Only the custom provider lets the user edit host, port and security; the presets lock
        /// them. It returns quietly when the combo box is not yet assigned or nothing is selected.
        /// </summary>
        private void ApplyProviderPresentation()
        {
            if (!((ProviderBox?.SelectedItem is MailProviderChoice value)))
                return;
            bool custom = value.Value == "custom";
            HostBox.IsReadOnly = !custom;
            PortBox.IsReadOnly = !custom;
            SecurityBox.IsEnabled = custom;
            ProviderHelpText.Text = value.Value switch
            {
                "yandex" => "Яндекс: включите доступ по IMAP в настройках почты и создайте отдельный пароль приложения. Сервер: imap.yandex.ru, порт 993, SSL/TLS.",
                "mailru" => "Mail.ru: создайте отдельный пароль для внешнего приложения. Сервер: imap.mail.ru, порт 993, SSL/TLS.",
                _ => "Укажите защищённый IMAP-сервер организации. Доступны только SSL/TLS или STARTTLS; незащищённое соединение Компас оценка не использует."
            };
        }

        private void EmailChanged(object sender, TextChangedEventArgs e)
        {
            // The null checks cover the event firing before both text boxes are assigned.
            if (fillingAccount || EmailBox == null || UsernameBox == null)
                return;
            // The login follows the address only while it is empty, still equals the stored login,
            // or still equals the address it last followed. Once the user types a different login,
            // later address edits leave it alone.
            if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.Equals(UsernameBox.Text, currentAccount?.Username, StringComparison.OrdinalIgnoreCase)
                || string.Equals(UsernameBox.Text, followedEmail, StringComparison.OrdinalIgnoreCase))
                UsernameBox.Text = followedEmail = EmailBox.Text.Trim();
        }

        /// <summary>
        /// Only for the custom provider: picking STARTTLS sets port 143 and any other mode sets
        /// 993, matching the pairs that BuildAccountRequest accepts.
        /// </summary>
        private void SecurityChanged(object sender, SelectionChangedEventArgs e)
        {
            if (fillingAccount || !(ProviderBox?.SelectedItem is MailProviderChoice provider) || provider.Value != "custom" || !(SecurityBox.SelectedItem is MailSecurityChoice value))
                return;
            PortBox.Text = value.Value == "starttls" ? "143" : "993";
        }

        /// <summary>
        /// Validates the form and builds the save request, throwing InvalidOperationException with
        /// a message the user sees unchanged through FriendlyError.
        /// </summary>
        private MailAccountSaveRequest BuildAccountRequest(bool requirePassword)
        {
            var provider = ProviderBox.SelectedItem as MailProviderChoice;
            var security = SecurityBox.SelectedItem as MailSecurityChoice;
            if (provider == null || string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrWhiteSpace(HostBox.Text))
                throw new InvalidOperationException("Заполните адрес почты, логин и IMAP-сервер.");
            // The port must parse as an invariant-culture integer between 1 and 65535 before the
            // security pairing below is checked.
            if (!int.TryParse(PortBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
                throw new InvalidOperationException("Укажите корректный порт IMAP.");
            if (security == null || (security.Value != "ssl" && security.Value != "starttls"))
                throw new InvalidOperationException("Выберите защищённое соединение SSL/TLS или STARTTLS.");
            // Only two pairs pass: SSL/TLS with 993 and STARTTLS with 143. For example, a custom
            // server with STARTTLS and port 993 is rejected here.
            if ((security.Value == "ssl" && port != 993) || (security.Value == "starttls" && port != 143))
                throw new InvalidOperationException("Используйте порт 993 для SSL/TLS или порт 143 для обязательного STARTTLS.");
            // With requirePassword false a blank password is sent as null, so an existing account
            // can be saved without retyping its password.
            string password = PasswordInput.Password;
            if (requirePassword && string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("Введите пароль приложения. Обычный пароль от почты использовать не нужно.");
            return new MailAccountSaveRequest
            {
                Provider = provider.Value,
                Protocol = "imap",
                EmailAddress = EmailBox.Text.Trim(),
                Host = HostBox.Text.Trim(),
                Port = port,
                Security = security.Value,
                Username = UsernameBox.Text.Trim(),
                Password = string.IsNullOrWhiteSpace(password) ? null : password,
                Folder = string.IsNullOrWhiteSpace(FolderBox.Text) ? "INBOX" : FolderBox.Text.Trim(),
                Enabled = EnabledBox.IsChecked == true
            };
        }

        /// <summary>
        /// Always requires a password. Validation runs before SetBusy, so a form error shows its
        /// dialog without the busy overlay.
        /// </summary>
        private async void TestConnectionClick(object sender, RoutedEventArgs e)
        {
            MailAccountSaveRequest request = null;
            try
            {
                request = BuildAccountRequest(true);
                SetBusy(true, "Проверяем защищённое подключение…");
                var result = await mailClient.TestAccountAsync(Credentials(), request, lifetime.Token);
                AppDialogWindow.ShowMessage(Window.GetWindow(this), result.Success ? "Почта подключается" : "Проверка не пройдена", result.Message,
                    result.Success ? AppDialogKind.Success : AppDialogKind.Warning);
            }
            catch (Exception ex) { ShowError("Не удалось проверить почту", ex); }
            finally
            {
                // The password is cleared from the request and the box whether the test passed or
                // failed, so saving a new account afterwards needs the password typed again.
                if (request != null)
                    request.Password = null;
                PasswordInput.Clear();
                SetBusy(false);
            }
        }

        /// <summary>
        /// A password is required only when no account is selected, i.e. for a new mailbox. On
        /// success the saved account replaces any entry with the same id, becomes the selection,
        /// the panel closes and the first page of messages is reloaded.
        /// </summary>
        private async void SaveAccountClick(object sender, RoutedEventArgs e)
        {
            MailAccountSaveRequest request = null;
            try
            {
                request = BuildAccountRequest(currentAccount == null);
                SetBusy(true, "Сохраняем подключение на сервере…");
                var saved = await mailClient.SaveAccountAsync(Credentials(), request, lifetime.Token);
                var updated = accounts.Where(x => !string.Equals(x.Id, saved.Id, StringComparison.OrdinalIgnoreCase)).Concat(new[] { saved }).ToList();
                SetAccounts(updated, saved.Id);
                PasswordInput.Clear();
                ConfigurationPanel.Visibility = Visibility.Collapsed;
                ConfigureButton.Content = "⚙  Подключение";
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Почта подключена",
                    "Секрет хранится только на сервере в зашифрованном виде. На этом компьютере пароль не сохранён.",
                    AppDialogKind.Success);
                await LoadMessagesAsync(Credentials());
            }
            catch (Exception ex) { ShowError("Не удалось сохранить подключение", ex); }
            finally
            {
                if (request != null)
                    request.Password = null;
                PasswordInput.Clear();
                SetBusy(false);
            }
        }

        /// <summary>
        /// Asks for confirmation before any call. The id is captured before SetAccounts, because
        /// SetAccounts replaces currentAccount with the first remaining account or null.
        /// </summary>
        private async void DeleteAccountClick(object sender, RoutedEventArgs e)
        {
            if (currentAccount == null)
                return;
            if (!AppDialogWindow.Confirm(Window.GetWindow(this), "Отключить личную почту?", "Компас оценка перестанет получать новые письма. Уже созданные заявки сохранятся.", "Отключить ящик"))
                return;
            SetBusy(true, "Отключаем почту…");
            try
            {
                var credentials = Credentials();
                string removedId = currentAccount.Id;
                await mailClient.DeleteAccountAsync(credentials, removedId, lifetime.Token);
                SetAccounts(accounts.Where(x => !string.Equals(x.Id, removedId, StringComparison.OrdinalIgnoreCase)), null);
                await LoadMessagesAsync(credentials);
            }
            catch (Exception ex) { ShowError("Не удалось отключить почту", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// After the server sync, the message list is reloaded keeping the current selection, then
        /// account state and appraisers are refreshed, so sync times and errors in the header
        /// reflect this run.
        /// </summary>
        private async void SynchronizeClick(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Получаем новые письма…");
            try
            {
                var result = await mailClient.SynchronizeAsync(Credentials(), lifetime.Token);
                string selectedId = (MessagesList.SelectedItem as MailMessageSummary)?.Id;
                await LoadMessagesAsync(Credentials(), selectedId);
                var state = await mailClient.GetAccountStateAsync(Credentials(), lifetime.Token);
                SetAccounts(state.Items, currentAccount?.Id);
                await LoadAppraisersAsync(Credentials());
                // Uses the first positive counter of Received, then NewMessages, otherwise
                // Imported. For example, Received 0 and NewMessages 3 reports 3.
                int importedCount = result.Received > 0 ? result.Received : (result.NewMessages > 0 ? result.NewMessages : result.Imported);
                AccountStatus.Text = importedCount > 0 ? "Получено новых писем: " + importedCount : "Новых писем нет";
            }
            catch (Exception ex) { ShowError("Не удалось получить почту", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The loaded check ignores filter events raised before the first load; a change while busy
        /// is dropped rather than queued.
        /// </summary>
        private async void MessageFilterChanged(object sender, RoutedEventArgs e)
        {
            if (!loaded || busy)
                return;
            SetBusy(true, "Обновляем список писем…");
            try { await LoadMessagesAsync(Credentials()); }
            catch (Exception ex) { ShowError("Не удалось обновить список", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Appends the next page after the messages already loaded and keeps the selected message
        /// selected.
        /// </summary>
        private async void LoadMoreClick(object sender, RoutedEventArgs e)
        {
            if (busy || loadedMessages.Count >= totalMessages)
                return;
            string selectedId = (MessagesList.SelectedItem as MailMessageSummary)?.Id;
            SetBusy(true, "Загружаем следующую часть писем…");
            try { await LoadMessagesAsync(Credentials(), selectedId, true); }
            catch (Exception ex) { ShowError("Не удалось загрузить следующие письма", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Fetches the full message and marks it read only after it has been shown; if the fetch
        /// fails the previous message stays on screen.
        /// </summary>
        private async void MessageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (previewMode)
                return;
            if (!(MessagesList.SelectedItem is MailMessageSummary selected))
                return;
            // Rebinding the list after a sync or "load more" selects the open message again; a
            // draft prepared for it is kept rather than discarded by showing it anew.
            if (currentDraft != null && string.Equals(currentMessage?.Id, selected.Id, StringComparison.OrdinalIgnoreCase))
                return;
            SetBusy(true, "Открываем письмо…");
            try
            {
                currentMessage = await mailClient.GetMessageAsync(Credentials(), selected.Id, lifetime.Token);
                ShowMessage(currentMessage);
                if (!currentMessage.IsRead)
                {
                    await mailClient.MarkReadAsync(Credentials(), currentMessage.Id, lifetime.Token);
                    // Both the summary and the detail are updated locally, and the list is
                    // refreshed so the read state is redrawn without reloading the page.
                    selected.IsRead = true;
                    currentMessage.IsRead = true;
                    MessagesList.Items.Refresh();
                }
            }
            catch (Exception ex) { ShowError("Не удалось открыть письмо", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Shows a message on the first tab and discards any draft, so the draft fields and the
        /// create button reflect only a draft prepared for this message. The date shown is
        /// ReceivedAt, else SentAt, else nothing.
        /// </summary>
        private void ShowMessage(MailMessageDetail message)
        {
            NoMessageState.Visibility = Visibility.Collapsed;
            MessageTabs.Visibility = Visibility.Visible;
            MessageTabs.SelectedIndex = 0;
            MessageSubject.Text = string.IsNullOrWhiteSpace(message.Subject) ? "Без темы" : message.Subject;
            MessageSender.Text = "От: " + message.SenderCaption;
            DateTimeOffset date = message.ReceivedAt != default ? message.ReceivedAt : message.SentAt;
            MessageMeta.Text = date == default ? "" : "Получено " + date.LocalDateTime.ToString("dd.MM.yyyy в HH:mm");
            MessageBody.Text = message.BodyCaption;
            AttachmentsList.ItemsSource = message.Attachments ?? new List<MailAttachmentInfo>();
            // A message already linked to a workflow or assessment cannot produce a second draft.
            PrepareDraftButton.IsEnabled = string.IsNullOrWhiteSpace(message.LinkedWorkflowId) && string.IsNullOrWhiteSpace(message.LinkedAssessmentId);
            PrepareDraftButton.Content = PrepareDraftButton.IsEnabled ? "Подготовить заявку" : "Заявка уже создана";
            currentDraft = null;
            ClearDraftFields();
            UpdateCreateRequestAvailability();
        }

        /// <summary>
        /// Used when the list becomes empty; clearing the draft also disables the create button.
        /// </summary>
        private void ClearMessage()
        {
            currentMessage = null;
            currentDraft = null;
            NoMessageState.Visibility = Visibility.Visible;
            MessageTabs.Visibility = Visibility.Collapsed;
            UpdateCreateRequestAvailability();
        }

        /// <summary>
        /// The server extracts the draft from the message text and attachments; the result replaces
        /// any earlier draft and its tab is brought to the front.
        /// </summary>
        private async void PrepareDraftClick(object sender, RoutedEventArgs e)
        {
            if (currentMessage == null)
                return;
            SetBusy(true, "Извлекаем данные из письма и PDF…");
            try
            {
                currentDraft = await mailClient.GetRequestDraftAsync(Credentials(), currentMessage.Id, lifetime.Token);
                ApplyDraft(currentDraft);
                MessageTabs.SelectedItem = DraftTab;
            }
            catch (Exception ex) { ShowError("Не удалось подготовить заявку", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Null fields become empty text. An object count of 0 or less is shown as 1. A due date
        /// the user removed is reset to five days from today, while one already chosen is kept.
        /// </summary>
        private void ApplyDraft(MailRequestDraft draft)
        {
            DraftNumberBox.Text = draft.RequestNumber ?? "";
            DraftCustomerBox.Text = draft.CustomerName ?? "";
            DraftCustomerEmailBox.Text = draft.CustomerEmail ?? "";
            DraftCustomerPhoneBox.Text = draft.CustomerPhone ?? "";
            DraftAddressBox.Text = draft.Address ?? "";
            DraftPropertyTypeBox.Text = draft.PropertyType ?? "";
            DraftObjectCountBox.Text = Math.Max(1, draft.ObjectCount).ToString(System.Globalization.CultureInfo.InvariantCulture);
            DraftDescriptionBox.Text = draft.Description ?? "";
            DraftConfidenceText.Text = draft.ConfidenceCaption;
            DraftWarningsText.Text = draft.WarningCaption;
            DraftWarningsBorder.Visibility = string.IsNullOrWhiteSpace(draft.WarningCaption) ? Visibility.Collapsed : Visibility.Visible;
            if (!DueDatePicker.SelectedDate.HasValue)
                DueDatePicker.SelectedDate = DateTime.Today.AddDays(5);
            UpdateCreateRequestAvailability();
        }

        /// <summary>
        /// The null check covers a call made before the draft boxes are assigned.
        /// </summary>
        private void ClearDraftFields()
        {
            if (DraftNumberBox == null)
                return;
            DraftNumberBox.Clear();
            DraftCustomerBox.Clear();
            DraftCustomerEmailBox.Clear();
            DraftCustomerPhoneBox.Clear();
            DraftAddressBox.Clear();
            DraftPropertyTypeBox.Text = "";
            DraftObjectCountBox.Text = "1";
            DraftDescriptionBox.Clear();
            DraftConfidenceText.Text = "Поля предложены по теме, тексту и PDF-вложениям";
            DraftWarningsBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks, in order, appraisers, required fields, assignee and due date, object count from
        /// 1 to 100 and a due date not in the past, and stops at the first failure with its own
        /// dialog. Only after the user confirms is the request sent.
        /// </summary>
        private async void CreateRequestClick(object sender, RoutedEventArgs e)
        {
            if (currentMessage == null || currentDraft == null)
                return;
            if (!appraisersAvailable)
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Оценщики недоступны",
                    "Компас оценка не получил подтверждённый список оценщиков с сервера. Обновите страницу и повторите после восстановления соединения.",
                    AppDialogKind.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(DraftNumberBox.Text) || string.IsNullOrWhiteSpace(DraftCustomerBox.Text) ||
                string.IsNullOrWhiteSpace(DraftAddressBox.Text) || string.IsNullOrWhiteSpace(DraftPropertyTypeBox.Text))
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Проверьте обязательные поля",
                    "Укажите номер заявки, заказчика, адрес и тип объекта.",
                    AppDialogKind.Warning);
                return;
            }
            var assignee = AssigneeBox.SelectedValue as string;
            if (assignee == null || string.IsNullOrWhiteSpace(assignee) || !DueDatePicker.SelectedDate.HasValue)
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Назначьте оценщика",
                    "Выберите оценщика и обязательный срок выполнения.",
                    AppDialogKind.Warning);
                return;
            }
            if (!int.TryParse(DraftObjectCountBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int count) || count < 1 || count > 100)
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Проверьте количество объектов",
                    "Количество объектов должно быть целым числом от 1 до 100.",
                    AppDialogKind.Warning);
                return;
            }
            // Only the calendar day is compared, so today is allowed and yesterday is refused.
            DateTime dueLocal = DueDatePicker.SelectedDate.Value.Date;
            if (dueLocal < DateTime.Today)
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Проверьте срок",
                    "Срок выполнения не может быть в прошлом.",
                    AppDialogKind.Warning);
                return;
            }
            string assigneeName = (AssigneeBox.SelectedItem as MailAppraiserChoice)?.Caption ?? "выбранному оценщику";
            if (!AppDialogWindow.Confirm(Window.GetWindow(this), "Создать и передать заявку?",
                "Компас оценка создаст заявку из подтверждённых полей и передаст её: " + assigneeName + ".\nСрок: " + DueDatePicker.SelectedDate.Value.ToString("dd.MM.yyyy") + ".",
                "Создать и передать"))
                return;
            SetBusy(true, "Создаём заявку и отправляем уведомление…");
            try
            {
                // The request keeps the draft's source id when it has one and otherwise uses the
                // open message's id.
                var request = new MailCreateRequest
                {
                    SourceMessageId = currentDraft.SourceMessageId ?? currentMessage.Id,
                    RequestNumber = DraftNumberBox.Text.Trim(),
                    CustomerName = DraftCustomerBox.Text.Trim(),
                    CustomerEmail = DraftCustomerEmailBox.Text.Trim(),
                    CustomerPhone = DraftCustomerPhoneBox.Text.Trim(),
                    Address = DraftAddressBox.Text.Trim(),
                    PropertyType = DraftPropertyTypeBox.Text.Trim(),
                    ObjectCount = count,
                    Description = DraftDescriptionBox.Text.Trim(),
                    AssignedToUserId = assignee,
                    DueDate = new DateTimeOffset(dueLocal.Year, dueLocal.Month, dueLocal.Day, 12, 0, 0, TimeSpan.Zero)
                };
                var result = await mailClient.CreateRequestAsync(Credentials(), currentMessage.Id, request, lifetime.Token);
                // The message is marked read after the request is created. That call failing is
                // only logged: the request already exists, so the links below are still set.
                try { await mailClient.MarkReadAsync(Credentials(), currentMessage.Id, lifetime.Token); }
                catch (Exception ex) { AppLog.Warning("Unable to mark the mail message read after creating a request", ex); }
                // Storing the links on the open message lets UpdateCreateRequestAvailability
                // disable the button, so the same message cannot create a second request.
                currentMessage.LinkedAssessmentId = result.AssessmentId;
                currentMessage.LinkedWorkflowId = result.WorkflowId;
                PrepareDraftButton.IsEnabled = false;
                PrepareDraftButton.Content = "Заявка уже создана";
                UpdateCreateRequestAvailability();
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Заявка передана оценщику",
                    "Срок и дата назначения зафиксированы. Оценщик получил персональное уведомление.",
                    AppDialogKind.Success);
                // Raised last, after the success dialog closes, and only when creation succeeded.
                RequestCreated?.Invoke(this, new MailRequestCreatedEventArgs(result));
            }
            catch (Exception ex) { ShowError("Не удалось создать заявку", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Downloads an allowed attachment, writes it to the instance's preview folder under a
        /// unique name and opens it with the program associated with its extension.
        /// </summary>
        private async void OpenAttachmentClick(object sender, RoutedEventArgs e)
        {
            if (currentMessage == null || !(sender is Button button) || !(button.Tag is MailAttachmentInfo attachment))
                return;
            // The extension is checked from the listed name before download, and the written file
            // always carries that extension, whatever the downloaded name says. An empty or
            // missing name yields "" and is rejected by the set.
            string extension = Path.GetExtension(attachment.FileName ?? "");
            if (!SafeAttachmentExtensions.Contains(extension))
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Вложение заблокировано",
                    "Компас оценка открывает только документы, таблицы и изображения. Исполняемые файлы запрещены.",
                    AppDialogKind.Warning);
                return;
            }
            SetBusy(true, "Загружаем вложение…");
            try
            {
                var file = await mailClient.DownloadAttachmentAsync(Credentials(), currentMessage.Id, attachment, lifetime.Token);
                Directory.CreateDirectory(previewDirectory);
                string name = Path.ChangeExtension(SafeFileName(file.FileName, extension), extension);
                // A new GUID prefix per download means opening the same attachment twice writes
                // two files instead of overwriting one that may still be open.
                string path = Path.Combine(previewDirectory, Guid.NewGuid().ToString("N") + "-" + name);
                await File.WriteAllBytesAsync(path, file.Bytes, lifetime.Token);
                // The downloaded bytes are zeroed once written, so the array no longer holds the
                // content.
                Array.Clear(file.Bytes, 0, file.Bytes.Length);
                previewFiles.Add(path);
                // UseShellExecute hands the path to the shell, which picks the application
                // registered for the extension.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { ShowError("Не удалось открыть вложение", ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Keeps only the final path segment, so directory parts in the name are dropped. A blank
        /// result becomes "attachment" plus the fallback extension, invalid file-name characters
        /// become underscores, and names over 120 characters keep their last 120, which preserves
        /// the extension; a 150-character name loses its first 30.
        /// </summary>
        private static string SafeFileName(string value, string fallbackExtension)
        {
            string result = Path.GetFileName(value ?? "");
            if (string.IsNullOrWhiteSpace(result))
                result = "attachment" + fallbackExtension;
            foreach (char c in Path.GetInvalidFileNameChars())
                result = result.Replace(c, '_');
            return result.Length <= 120 ? result : result[^120..];
        }

        /// <summary>
        /// A null or blank message leaves the previous busy text in place. Only the sync and
        /// connection buttons are disabled directly.
        /// </summary>
        private void SetBusy(bool value, string message = null)
        {
            busy = value;
            BusyOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(message))
                BusyText.Text = message;
            SyncButton.IsEnabled = ConfigureButton.IsEnabled = !value;
        }

        /// <summary>
        /// Cancellations caused by Dispose are silent; everything else is logged with the full
        /// exception and shown to the user in short form.
        /// </summary>
        private void ShowError(string title, Exception error)
        {
            if (error is OperationCanceledException && lifetime.IsCancellationRequested)
                return;
            AppLog.Warning(title, error);
            AppDialogWindow.ShowMessage(Window.GetWindow(this), title, FriendlyError(error), AppDialogKind.Warning);
        }

        /// <summary>
        /// Exceptions raised in this control for the user, unauthorized and invalid operation, show
        /// their own text; HTTP errors show their text when it is not blank; anything else shows a
        /// generic server message.
        /// </summary>
        private static string FriendlyError(Exception error)
        {
            if (error is UnauthorizedAccessException || error is InvalidOperationException)
                return error.Message;
            if (error is HttpRequestException)
                return string.IsNullOrWhiteSpace(error.Message) ? "Компас оценка Server временно недоступен. Повторите позже." : error.Message;
            return "Компас оценка Server временно не может выполнить действие. Повторите позже.";
        }

        /// <summary>
        /// Picks the Russian plural from the last two digits: 11–14 use "писем", otherwise ending 1
        /// uses "письмо", ending 2–4 uses "письма", the rest "писем". For example, 1 → письмо, 3 →
        /// письма, 12 → писем, 21 → письмо, 105 → писем.
        /// </summary>
        private static string MailCount(int count)
        {
            int mod100 = Math.Abs(count) % 100;
            int mod10 = Math.Abs(count) % 10;
            string noun = mod100 is >= 11 and <= 14 ? "писем"
                : mod10 == 1 ? "письмо"
                : mod10 is >= 2 and <= 4 ? "письма"
                : "писем";
            return count + " " + noun;
        }

        /// <summary>
        /// Cancels the token first so pending calls stop and their handlers skip error dialogs.
        /// Each preview file is deleted on its own and failures are ignored, for example a file
        /// still held open by a viewer, and the folder is removed only if nothing is left in it.
        /// </summary>
        public void Dispose()
        {
            lifetime.Cancel();
            lifetime.Dispose();
            foreach (var file in previewFiles.ToArray())
                try { if (File.Exists(file)) File.Delete(file); } catch { }
            try { if (Directory.Exists(previewDirectory) && !Directory.EnumerateFileSystemEntries(previewDirectory).Any()) Directory.Delete(previewDirectory); }
            catch { }
        }
    }
}
