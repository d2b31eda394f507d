/*
 * Code-behind for the main shell window. It hosts a view model and swaps page views in and out of
 * a content host whenever the view model's current page changes. It runs the administration
 * actions, each of which changes the local identity store and, where the action has a server
 * counterpart and a server session is stored, the server too. It also runs the automatic
 * valuation, the system and interface settings, the unread-chat badge polled every thirty seconds,
 * and the draggable chat button and assistant panel. On load it synchronises server cases first,
 * then refreshes the dashboard and the badge. On close it stops the timer, disposes the cached
 * views and shuts down the wake-word listener. Most handlers are async void and catch their own
 * exceptions, reporting them in a status line or a dialog.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Braverio.Application;
using Braverio.Core;
using Braverio.Database;
using Braverio.Identity;
using Braverio.Infrastructure;
using Braverio.Sources;
using Microsoft.Win32;

namespace BraveRio.Desktop;

/// <summary>
/// The program's main window: the sidebar and its pages, the dashboard and administration, and the
/// floating chat button and assistant.
/// </summary>
internal partial class MainWindow : Window
{
    private readonly UserSession session;
    private readonly IAuthorizationService authorization;
    private readonly IIdentityService identity;
    private readonly AssessmentRepository assessments;
    /// <summary>
    /// Page views created on first use, keyed by page name and kept until the window closes.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> views = new();
    /// <summary>
    /// The original content of each navigation button, restored when the sidebar expands again.
    /// </summary>
    private readonly Dictionary<Button, object> navigationLabels = new();
    private readonly VasilisaWakeWordListener wakeWordListener = new();
    private readonly BraverioServerClient serverClient = new();
    /// <summary>
    /// Polls the total unread chat count every thirty seconds once the window has loaded.
    /// </summary>
    private readonly DispatcherTimer chatTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly InterfaceSettingsState interfaceSettings;
    private readonly TranslateTransform vasilisaOffset = new();
    private bool sidebarCollapsed;

    internal MainWindow(UserSession session, IEmployeeDashboardService dashboard, IAuthorizationService authorization, IIdentityService identity, AssessmentRepository assessments)
    {
        InitializeComponent();
        this.session = session;
        this.authorization = authorization;
        this.identity = identity;
        this.assessments = assessments;
        ViewModel = new MainShellViewModel(session, dashboard, authorization, identity);
        DataContext = ViewModel;
        // Page changes made anywhere through the view model reach ShowPage through this handler.
        ViewModel.PropertyChanged += ViewModelChanged;
        BrandLogo.Source = BrandImageLoader.Load();
        ThemeManager.UseProfile(session.User.UserName);
        // Captured before any collapse, because collapsing replaces each button's content with its
        // first word.
        foreach (var button in Navigation.Children.OfType<Button>()) navigationLabels[button] = button.Content;

        // The settings are per user and are applied here, so scale and typography are in place
        // before the window first shows.
        interfaceSettings = InterfaceSettingsManager.Load(session.User.Id);
        ApplyInterfaceSettings();
        ChatOffset.X = interfaceSettings.ChatButtonOffsetX;
        ChatOffset.Y = interfaceSettings.ChatButtonOffsetY;
        Vasilisa.RenderTransform = vasilisaOffset;
        vasilisaOffset.X = interfaceSettings.VasilisaPanelOffsetX;
        vasilisaOffset.Y = interfaceSettings.VasilisaPanelOffsetY;
        MakeDraggable(FloatingGrip, ChatOffset, (x, y) => { interfaceSettings.ChatButtonOffsetX = x; interfaceSettings.ChatButtonOffsetY = y; });
        MakeDraggable(Vasilisa.DragHandle, vasilisaOffset, (x, y) => { interfaceSettings.VasilisaPanelOffsetX = x; interfaceSettings.VasilisaPanelOffsetY = y; });

        // The assistant panel gets a way to read the current session, and a callback that starts a
        // comparables search by address without awaiting it. FindComparablesAsync logs its own
        // failures.
        Vasilisa.Configure(() => WindowsDpapiBraverioServerCredentialStore.StoredSession()!, address => _ = FindComparablesAsync(address));
        // The panel and, later, the workspace share this one listener.
        Vasilisa.AttachWakeWordListener(wakeWordListener);
        Vasilisa.CloseRequested += (_, _) => Vasilisa.Visibility = Visibility.Collapsed;
        Vasilisa.WakePhraseToggleRequested += async (_, _) =>
        {
            if (wakeWordListener.IsRunning) await wakeWordListener.StopAsync();
            else await wakeWordListener.StartAsync();
        };
        // Listener events can arrive on another thread, so they are moved onto the dispatcher
        // before the panel is touched.
        wakeWordListener.WakeDetected += (_, _) => Dispatcher.InvokeAsync(async () => { OpenVasilisa(); await Vasilisa.HandleWakePhraseAsync(); });
        wakeWordListener.AvailabilityChanged += (_, e) => Dispatcher.InvokeAsync(() => Vasilisa.UpdateWakePhraseStatus(e.IsListening, e.Message));
        wakeWordListener.Error += (_, e) => Dispatcher.InvokeAsync(() => Vasilisa.UpdateWakePhraseStatus(false, e.Message));

        LoadSystemSettings();
        TasksEmpty.Visibility = Visibility.Collapsed;
        chatTimer.Tick += async (_, _) => await RefreshChatBadgeAsync();
        // Order matters here. Cases are synchronised from the server before the dashboard reads
        // the local store, so newly assigned tasks appear on the first view.
        Loaded += async (_, _) =>
        {
            await SynchronizeCasesAsync();
            await RefreshDashboardAsync();
            await RefreshChatBadgeAsync();
            chatTimer.Start();
        };
    }

    internal MainShellViewModel ViewModel { get; }

    private User CurrentUser => session.User;

    private void ViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainShellViewModel.CurrentPage)) ShowPage(ViewModel.CurrentPage);
        if (e.PropertyName == nameof(MainShellViewModel.HasItems)) TasksEmpty.Visibility = ViewModel.HasItems ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// «Рынок» always leads to the listings: the market's notifications page hides their tabs.
    /// </summary>
    private void NavigateClick(object sender, RoutedEventArgs e)
    {
        var page = (string)((Button)sender).Tag;
        ViewModel.CurrentPage = page;
        // If the market workspace was last left on its notifications page, it is switched back to
        // the listings.
        if (page == "workspace" && Workspace().ViewModel.CurrentPage == "notifications") Workspace().ShowPage("objects");
    }

    /// <summary>
    /// The dashboard, team and administration pages are part of this window; every other page is
    /// a view made on first use and kept until the window closes. Names the shell has no page for
    /// (the market's notifications, unknown ones) lead to the nearest page.
    /// </summary>
    private void ShowPage(string page)
    {
        // Notifications is not a page of the shell. It opens the workspace and shows the
        // notifications page there.
        if (page == "notifications") { Workspace().ShowPage("notifications"); return; }
        var view = page is "dashboard" or "team" or "admin" ? null : View(page);
        // A name with no view, such as mail without mail permission or an unknown page, redirects
        // to the dashboard. That property change runs ShowPage again.
        if (view == null && page is not ("dashboard" or "team" or "admin")) { ViewModel.CurrentPage = "dashboard"; return; }
        ViewHost.Content = view;
        // Dashboard, team and admin are built into the window itself, so the content host is
        // hidden for them.
        ViewHost.Visibility = view == null ? Visibility.Collapsed : Visibility.Visible;
        // The user list is reloaded every time the admin page is shown.
        if (page == "admin") ViewModel.RefreshUsers();
    }

    private FrameworkElement? View(string page)
    {
        if (views.TryGetValue(page, out var existing)) return existing;
        // The mail view is created only when the user may use mail. Otherwise the result is null
        // and ShowPage redirects.
        FrameworkElement? created = page switch
        {
            "workspace" => CreateWorkspace(),
            "mail" when ViewModel.CanUseMail => CreateMailbox(),
            "reports" => new ReportsView(CurrentUser.Id, CurrentUser.FullName, ViewModel.CanViewAllTasks, assessments),
            "history" => new HistoryView(CurrentUser.Id, ViewModel.CanViewAllTasks, assessments),
            "effectiveness" => new EmployeeEffectivenessView(CurrentUser, new EmployeeEffectivenessService(identity, assessments, assessments, authorization)),
            "settings" => new PersonalSettingsView(CurrentUser.Id, OpenInterfaceSettings, OpenRestAppSettings),
            _ => null
        };
        // Only views that were actually created are cached, so a denied mail page is checked again
        // on the next visit.
        if (created != null) views[page] = created;
        return created;
    }

    private NativeWorkspaceView CreateWorkspace()
    {
        var workspace = new NativeWorkspaceView(CurrentUser.Id, assessments);
        workspace.AttachWakeWordListener(wakeWordListener);
        return workspace;
    }

    private MailboxView CreateMailbox()
    {
        var mailbox = new MailboxView(() => WindowsDpapiBraverioServerCredentialStore.StoredSession()!, identity, session);
        // A request made from mail exists on the server first, so cases are synchronised before
        // the pages re-read local data.
        mailbox.RequestCreated += async (_, _) =>
        {
            await SynchronizeCasesAsync();
            await AfterDataChangedAsync();
        };
        return mailbox;
    }

    /// <summary>
    /// With a stored server session, the server's request cases (requests made from mail, tasks
    /// assigned on another computer) come into the local store; a failed exchange is logged and
    /// the window goes on with the local data.
    /// </summary>
    private async Task SynchronizeCasesAsync()
    {
        var credentials = WindowsDpapiBraverioServerCredentialStore.StoredSession();
        if (credentials == null) return;
        try { await new BraverioServerSyncService(assessments, CurrentUser.Id, CurrentUser.FullName, serverClient).SynchronizeAsync(credentials); }
        catch (Exception exception) { AppLog.Warning("Case synchronization failed", exception); }
    }

    private NativeWorkspaceView Workspace()
    {
        // Setting the page first makes the shell show the workspace; View then returns the cached
        // workspace or creates it, so the cast always finds one.
        ViewModel.CurrentPage = "workspace";
        return (NativeWorkspaceView)View("workspace")!;
    }

    private async Task FindComparablesAsync(string address)
    {
        // The voice-triggered search is started without being awaited, so its failures can only be
        // logged.
        try { await Workspace().SearchComparablesByAddressAsync(address); }
        catch (Exception exception) { AppLog.Warning("Voice search failed", exception); }
    }

    private void ToggleSidebarClick(object sender, RoutedEventArgs e) => SetSidebar(!sidebarCollapsed);

    private void SetSidebar(bool collapsed)
    {
        sidebarCollapsed = collapsed;
        // The sidebar is 64 wide when collapsed and 248 when expanded.
        Sidebar.Width = collapsed ? 64 : 248;
        ProductName.Visibility = UserCard.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // A collapsed sidebar keeps only the symbol in front of each label.
        foreach (var (button, label) in navigationLabels) button.Content = collapsed ? Convert.ToString(label)!.Split(' ')[0] : label;
        CollapseButton.Content = collapsed ? "»" : "«  Свернуть";
    }

    private async Task RefreshDashboardAsync()
    {
        // Dashboard failures go to the status text rather than a dialog.
        try { await ViewModel.RefreshAsync(); }
        catch (Exception exception) { DashboardStatus.Text = "Кабинет не загружен: " + exception.Message; }
    }

    /// <summary>
    /// After a dialog that changes requests or cards, every page that shows them reads them again.
    /// </summary>
    private async Task AfterDataChangedAsync()
    {
        // Reports and history are refreshed only if they have already been created.
        await RefreshDashboardAsync();
        (views.GetValueOrDefault("reports") as ReportsView)?.Refresh();
        (views.GetValueOrDefault("history") as HistoryView)?.Refresh();
    }

    private DashboardItem? SelectedTask()
    {
        if (TasksGrid.SelectedItem is DashboardItem item) return item;
        // With no row selected, shows a prompt and returns null, and the callers simply return.
        AppDialogWindow.ShowMessage(this, "Выберите задачу", "Сначала выберите задачу в списке.", AppDialogKind.Information);
        return null;
    }

    private async void NewAssessmentClick(object sender, RoutedEventArgs e)
    {
        // The editor is modal, and the pages are refreshed after it closes whether or not anything
        // was saved.
        new AssessmentEditorWindow(assessments, CurrentUser.Id, CurrentUser.FullName) { Owner = this }.ShowDialog();
        await AfterDataChangedAsync();
    }

    private async void OpenTaskClick(object sender, RoutedEventArgs e)
    {
        var item = SelectedTask();
        if (item == null) return;
        // A task created without an incoming request has no case, so the user gets a notice
        // instead of the case window.
        var value = assessments.GetCaseByAssessment(item.Id!);
        if (value == null)
        {
            AppDialogWindow.ShowMessage(this, "Заявки нет", "У этой задачи нет заявки: она создана без входящего запроса.", AppDialogKind.Information);
            return;
        }
        // The case window receives the approval permission, the right to assign tasks and the user
        // list to assign from.
        new WorkflowCaseWindow(assessments, value.Id, CurrentUser.Id, CurrentUser.FullName, authorization.HasPermission(CurrentUser, "Valuations.Approve"), ViewModel.CanAssignTasks, identity.ListUsers()) { Owner = this }.ShowDialog();
        await AfterDataChangedAsync();
    }

    private async void DeleteTaskClick(object sender, RoutedEventArgs e)
    {
        var item = SelectedTask();
        if (item == null) return;
        var dialog = new AppDialogWindow(this, "Удалить задачу «" + item.Number + "»?",
            "Объект: " + item.Address + "\n\nЗадача, карточка объекта и связанные данные оценки будут удалены без возможности восстановления.",
            AppDialogKind.Danger, "Удалить задачу", "Отмена", true);
        dialog.ShowDialog();
        // Closing the dialog any way other than the primary button leaves Confirmed false, and
        // nothing is deleted.
        if (!dialog.Confirmed) return;
        try
        {
            await ViewModel.DeleteTaskAsync(item);
            await AfterDataChangedAsync();
        }
        catch (Exception exception) { AppDialogWindow.ShowMessage(this, "Задача не удалена", exception.Message, AppDialogKind.Error); }
    }

    /// <summary>
    /// Comparables from Avito and CIAN through Rest-App, with the local market base as history,
    /// within the organisation's radius and area difference; the result is kept for the report.
    /// </summary>
    private async void AutomaticValuationClick(object sender, RoutedEventArgs e)
    {
        var item = SelectedTask();
        var subject = item == null ? null : assessments.Get(item.Id!);
        // Returns without a message beyond the selection prompt when no task is selected or its
        // assessment is missing.
        if (subject == null) return;
        var settings = SystemSettingsManager.Load();
        var radius = settings.ComparableRadiusKm;
        // The percentage becomes a fraction, e.g. 20 gives 0.2 and so an accepted area from 0.8 to
        // 1.2 times the subject's area.
        var difference = settings.MaximumAreaDifferencePercent / 100.0;
        // Radius steps start at the configured radius and continue with only those default steps
        // that are larger. For instance, with default steps of 1, 2, 5 and 10 and a radius of 3,
        // the steps are 3, 5 and 10.
        var options = new AutomaticSearchOptions
        {
            MinimumAreaFactor = 1 - difference,
            MaximumAreaFactor = 1 + difference,
            RadiusStepsKm = new double[] { radius }.Concat(new AutomaticSearchOptions().RadiusStepsKm.Where(x => x > radius)).ToArray()
        };
        // The whole window is disabled during the search so no other action runs meanwhile; the
        // finally block re-enables it.
        IsEnabled = false;
        try
        {
            var store = new WindowsDpapiRestAppCredentialStore();
            var client = new RestAppApiClient();
            // Up to 5000 local listings of the same property type are read off the UI thread to
            // serve as price history.
            var history = await Task.Run(() => assessments.SearchListings(subject.PropertyType, null, null, 5000, 0));
            // Progress is created on the UI thread, so its callback updates the status text there.
            var progress = new Progress<AutomaticSearchProgress>(x => DashboardStatus.Text = x.Stage + " · " + x.Message);
            var result = await new AutomaticComparableSearchService(new IMarketDataProvider[] { new RestAppAvitoProvider(store, client), new RestAppCianProvider(store, client) }, options)
                .EvaluateAsync(subject, history, progress);
            // No valuation means the subject could not be priced. The warnings explain why, and
            // nothing is saved.
            if (result.Valuation == null)
            {
                AppDialogWindow.ShowMessage(this, "Стоимость не рассчитана", string.Join("\n", result.Warnings), AppDialogKind.Warning);
                return;
            }
            var snapshot = AutomaticValuationSmoke.ToSnapshot(subject, CurrentUser.Id, result);
            // Records the radius actually used (7.5 shows as "7.5" and 5 as "5"), the area
            // tolerance in whole percent and how many results each provider gave.
            snapshot.SearchParametersSummary = "Радиус до " + result.SelectedRadiusKm.ToString("0.#") + " км · площадь ±" + Math.Round(difference * 100) + "% · Авито: " + result.AvitoCount + " · ЦИАН: " + result.CianCount;
            snapshot.Warnings.AddRange(result.Warnings);
            // The snapshot is saved before the reports view refreshes, so the report shows the new
            // result.
            assessments.SaveValuationResult(snapshot);
            (views.GetValueOrDefault("reports") as ReportsView)?.Refresh();
            AppDialogWindow.ShowMessage(this, "Оценка рассчитана",
                "Рыночная стоимость: " + MarketListingViewModel.Money(snapshot.MarketValue) + "\nДиапазон: " + MarketListingViewModel.Money(snapshot.LowerBound) + " – " + MarketListingViewModel.Money(snapshot.UpperBound) +
                "\nАналогов: " + snapshot.RecommendedCount + " · уверенность " + snapshot.ConfidenceScore + "%", AppDialogKind.Success);
        }
        catch (Exception exception) { AppDialogWindow.ShowMessage(this, "Оценка не выполнена", exception.Message, AppDialogKind.Error); }
        finally { IsEnabled = true; }
    }

    private User? SelectedUser()
    {
        if (UsersGrid.SelectedItem is User user) return user;
        AppDialogWindow.ShowMessage(this, "Выберите сотрудника", "Сначала выберите сотрудника в списке.", AppDialogKind.Information);
        return null;
    }

    /// <summary>
    /// Joins last, first and middle names, skipping blanks and trimming each, e.g. " Last", "First"
    /// and an empty middle name give "Last First".
    /// </summary>
    private static string FullName(CreateUserRequest request) => string.Join(" ", new[] { request.LastName, request.FirstName, request.MiddleName }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));

    /// <summary>
    /// The server knows an account by its own id; a local account is found there by its login.
    /// </summary>
    private async Task<string> ServerUserIdAsync(BraverioServerCredentials credentials, User user) =>
        (await serverClient.GetUsersAsync(credentials, CancellationToken.None)).FirstOrDefault(x => string.Equals(x.Login, user.UserName, StringComparison.OrdinalIgnoreCase))?.Id ?? user.Id;

    /// <summary>
    /// Runs a local change, then its server twin when a server session is stored, and says which
    /// of them took place.
    /// </summary>
    private async Task AdministerAsync(string done, Action local, Func<BraverioServerCredentials, Task>? server = null)
    {
        try
        {
            // The local change runs first. If it throws, the server is never called and the error
            // is shown in a dialog.
            local();
            // The stored session is read only when the action has a server counterpart.
            var credentials = server == null ? null : WindowsDpapiBraverioServerCredentialStore.StoredSession();
            if (credentials != null) await server!(credentials);
            // The status ends with "." when there is no server action. Otherwise it says whether
            // the change also ran on the server or stayed local because no session was stored.
            AdminStatus.Text = done + (server == null ? "." : credentials != null ? " (и на сервере)." : " (локально; сервер не подключён).");
        }
        catch (Exception exception) { AppDialogWindow.ShowMessage(this, "Действие не выполнено", exception.Message, AppDialogKind.Error); }
        // The user list and dashboard are refreshed whether the action succeeded or failed.
        ViewModel.RefreshUsers();
        await RefreshDashboardAsync();
    }

    private async void CreateUserClick(object sender, RoutedEventArgs e)
    {
        var window = new CreateUserWindow(identity, CurrentUser) { Owner = this };
        // Nothing happens unless the dialog returns true.
        if (window.ShowDialog() != true) return;
        var request = window.PendingRequest;
        // The server receives the joined full name and the role translated by ServerRole.
        await AdministerAsync("Пользователь создан", () => identity.CreateUser(request, CurrentUser),
            credentials => serverClient.CreateUserAsync(credentials, request.UserName, request.Password!, FullName(request), LoginViewModel.ServerRole(request.RoleId), request.Email, request.Phone, request.JobTitle, request.Department, CancellationToken.None));
    }

    private async void EditUserClick(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user == null) return;
        var window = new CreateUserWindow(identity, CurrentUser, user) { Owner = this };
        if (window.ShowDialog() != true) return;
        var request = window.PendingRequest;
        // The server account is looked up by login before its profile is updated.
        await AdministerAsync("Данные сотрудника сохранены", () => identity.UpdateUser(user.Id, request, CurrentUser),
            async credentials => await serverClient.UpdateUserProfileAsync(credentials, await ServerUserIdAsync(credentials, user), FullName(request), LoginViewModel.ServerRole(request.RoleId), request.Email, request.Phone, request.JobTitle, request.Department, CancellationToken.None));
    }

    private async void ToggleBlockClick(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user == null) return;
        var blocked = user.Status == UserStatus.Blocked;
        // Blocking switches between Active and Blocked. It has no server counterpart, so the
        // status ends with a plain period.
        await AdministerAsync(blocked ? "Сотрудник разблокирован" : "Сотрудник заблокирован", () => identity.SetUserStatus(user.Id, blocked ? UserStatus.Active : UserStatus.Blocked, CurrentUser));
    }

    private async void ResetPasswordClick(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user == null) return;
        var window = new ResetPasswordWindow(user.FullName) { Owner = this };
        if (window.ShowDialog() != true) return;
        var password = window.NewPassword!;
        await AdministerAsync("Пароль изменён", () => identity.ResetPassword(user.Id, password, CurrentUser),
            async credentials => await serverClient.ResetUserPasswordAsync(credentials, await ServerUserIdAsync(credentials, user), password, CancellationToken.None));
    }

    private async void DeleteUserClick(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        // Deletion needs a Confirm dialog and changes only the local account.
        if (user == null || !AppDialogWindow.Confirm(this, "Удалить сотрудника?", user.FullName + " больше не сможет войти в Компас оценка.", "Удалить")) return;
        await AdministerAsync("Сотрудник удалён", () => identity.DeleteUser(user.Id, CurrentUser));
    }

    private BraverioServerCredentials? RequireServer()
    {
        // Warns and returns null when there is no usable stored session.
        var credentials = WindowsDpapiBraverioServerCredentialStore.StoredSession();
        if (credentials == null)
            AppDialogWindow.ShowMessage(this, "Нужен вход на сервер", "Это действие выполняет Компас оценка Server. Войдите в приложение под серверной учётной записью.", AppDialogKind.Warning);
        return credentials;
    }

    private void ChatAccessClick(object sender, RoutedEventArgs e)
    {
        var credentials = RequireServer();
        if (credentials != null) new ChatAccessWindow(credentials) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The server issues a personal key; it is written to the first removable drive, or where the
    /// administrator chooses when there is none.
    /// </summary>
    private async void IssueAccessKeyClick(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        // RequireServer runs only when a user is selected, so the user sees at most one prompt.
        var credentials = user == null ? null : RequireServer();
        if (credentials == null) return;
        try
        {
            // The server account is resolved by login, and the key's label carries the employee's
            // name.
            var info = await serverClient.IssueAccessKeyAsync(credentials, await ServerUserIdAsync(credentials, user!), "Ключ доступа: " + user!.FullName, CancellationToken.None);
            var file = new BraverioAccessKeyFile
            {
                ServerBaseUrl = credentials.BaseUrl, KeyId = info.KeyId, Token = info.Token, Login = info.Login ?? user.UserName,
                FullName = info.FullName ?? user.FullName, IssuedAt = info.IssuedAt, ExpiresAt = info.ExpiresAt
            };
            // Characters not allowed in file names are replaced in the login by underscores, e.g.
            // "a/b" becomes "a_b.braverio-key".
            var name = string.Concat(file.Login.Select(x => System.IO.Path.GetInvalidFileNameChars().Contains(x) ? '_' : x)) + ".braverio-key";
            var root = BraverioAccessKeyFile.FirstRemovableRoot();
            // The key goes into a Braverio folder on the first removable drive. Without such a
            // drive a save dialog asks for a location; the server call has already run by then.
            var path = root == null ? null : System.IO.Path.Combine(root, "Braverio", name);
            if (path == null)
            {
                var dialog = new SaveFileDialog { Title = "Сохранить ключ доступа", FileName = name, Filter = "Ключ доступа Компас оценка (*.braverio-key)|*.braverio-key" };
                if (dialog.ShowDialog(this) != true) return;
                path = dialog.FileName;
            }
            file.Save(path);
            // The expiry is shown as a local date.
            AdminStatus.Text = "Ключ доступа для " + user.FullName + " записан: " + path + ". Действует до " + file.ExpiresAt.LocalDateTime.ToString("dd.MM.yyyy") + ".";
        }
        catch (Exception exception) { AppDialogWindow.ShowMessage(this, "Ключ не выдан", exception.Message, AppDialogKind.Error); }
    }

    private void LoadSystemSettings()
    {
        var settings = SystemSettingsManager.Load();
        RadiusBox.Text = settings.ComparableRadiusKm.ToString();
        AreaDifferenceBox.Text = settings.MaximumAreaDifferencePercent.ToString();
        ProfitableBox.IsChecked = settings.ProfitableObjectsNotifications;
        PriceDropBox.IsChecked = settings.PriceDropNotifications;
    }

    private void SaveSystemSettingsClick(object sender, RoutedEventArgs e)
    {
        // The radius must be a whole number from 1 to 50 and the area difference from 1 to 90.
        // Otherwise nothing is saved and the allowed ranges are shown.
        if (!int.TryParse(RadiusBox.Text.Trim(), out var radius) || radius < 1 || radius > 50 || !int.TryParse(AreaDifferenceBox.Text.Trim(), out var difference) || difference < 1 || difference > 90)
        {
            SystemSettingsStatus.Text = "Радиус — от 1 до 50 км, разница площади — от 1 до 90 %.";
            return;
        }
        try
        {
            // Each notification switch is saved as true only when it is checked.
            SystemSettingsManager.Save(new SystemSettingsState { ComparableRadiusKm = radius, MaximumAreaDifferencePercent = difference, ProfitableObjectsNotifications = ProfitableBox.IsChecked == true, PriceDropNotifications = PriceDropBox.IsChecked == true });
            SystemSettingsStatus.Text = "Настройки сохранены.";
        }
        catch (Exception exception) { SystemSettingsStatus.Text = "Настройки не сохранены: " + exception.Message; }
    }

    private void YandexTilesClick(object sender, RoutedEventArgs e)
    {
        // After the map settings dialog closes, an already created workspace reloads its map
        // provider.
        new YandexTilesSettingsWindow(new WindowsDpapiYandexTilesCredentialStore()) { Owner = this }.ShowDialog();
        (views.GetValueOrDefault("workspace") as NativeWorkspaceView)?.ReloadMapProvider();
    }

    private void RestAppClick(object sender, RoutedEventArgs e) => OpenRestAppSettings();

    private void OpenRestAppSettings()
    {
        new RestAppSettingsWindow(new WindowsDpapiRestAppCredentialStore()) { Owner = this }.ShowDialog();
        (views.GetValueOrDefault("settings") as PersonalSettingsView)?.Refresh();
    }

    private void OpenInterfaceSettings()
    {
        var window = new InterfaceSettingsWindow(interfaceSettings, this) { Owner = this };
        // Settings are saved only when the dialog returns true. The dialog works on the same
        // settings object the window uses.
        if (window.ShowDialog() != true) return;
        SaveInterfaceSettings();
        (views.GetValueOrDefault("settings") as PersonalSettingsView)?.Refresh();
    }

    private void ApplyInterfaceSettings()
    {
        InterfaceSettingsManager.ApplyTypography(interfaceSettings);
        var scale = InterfaceSettingsManager.InterfaceScale(interfaceSettings);
        // Scaling through the layout transform resizes the layout itself, not just the rendering.
        Root.LayoutTransform = new ScaleTransform(scale, scale);
    }

    private void SaveInterfaceSettings()
    {
        ApplyInterfaceSettings();
        // A save failure is only logged; the applied settings still take effect for this session.
        try { InterfaceSettingsManager.Save(CurrentUser.Id, interfaceSettings); }
        catch (Exception exception) { AppLog.Warning("Interface settings were not saved", exception); }
    }

    /// <summary>
    /// Ctrl+Plus and Ctrl+Minus step the interface scale, Ctrl+0 returns it to automatic.
    /// </summary>
    private void WindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl combinations are handled; every other key passes through.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (e.Key is Key.OemPlus or Key.Add) interfaceSettings.ScalePercent = InterfaceSettingsManager.NextScale(interfaceSettings.ScalePercent, true);
        else if (e.Key is Key.OemMinus or Key.Subtract) interfaceSettings.ScalePercent = InterfaceSettingsManager.NextScale(interfaceSettings.ScalePercent, false);
        else if (e.Key is Key.D0 or Key.NumPad0) interfaceSettings.ScalePercent = 0;
        else return;
        // Marking the key handled keeps it from reaching the focused control. Unrelated Ctrl keys
        // have already returned above and stay unhandled.
        e.Handled = true;
        SaveInterfaceSettings();
    }

    private void ChatClick(object sender, RoutedEventArgs e)
    {
        // The method group is passed, so the non-modal chat window reads the stored session afresh
        // on every call.
        new EmployeeChatWindow(WindowsDpapiBraverioServerCredentialStore.StoredSession) { Owner = this }.Show();
        // Opening the chat clears the badge. The next poll sets it again from the server's unread
        // counts.
        SetChatUnreadCount(0);
    }

    private async Task RefreshChatBadgeAsync()
    {
        var credentials = WindowsDpapiBraverioServerCredentialStore.StoredSession();
        if (credentials == null) return;
        // The badge shows the sum of unread counts across all contacts.
        try { SetChatUnreadCount((await serverClient.GetChatContactsAsync(credentials, CancellationToken.None)).Sum(x => x.UnreadCount)); }
        catch (Exception exception) { AppLog.Warning("Chat contacts were not loaded", exception); }
    }

    private void SetChatUnreadCount(int count)
    {
        ChatBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 show as "99+", and zero hides the badge.
        ChatBadgeText.Text = count > 99 ? "99+" : count.ToString();
    }

    private void VasilisaClick(object sender, RoutedEventArgs e)
    {
        if (Vasilisa.Visibility == Visibility.Visible) Vasilisa.Visibility = Visibility.Collapsed;
        else OpenVasilisa();
    }

    private void OpenVasilisa()
    {
        Vasilisa.Visibility = Visibility.Visible;
        Vasilisa.FocusInput();
    }

    /// <summary>
    /// Dragging the handle moves the element; where it is let go is kept in the user's interface
    /// settings.
    /// </summary>
    private void MakeDraggable(FrameworkElement handle, TranslateTransform offset, Action<double, double> keep)
    {
        // start is null while no drag is running. x and y hold the offset as it was when the
        // button was pressed.
        Point? start = null;
        double x = 0, y = 0;
        // Capturing the mouse keeps move and release events coming even when the pointer leaves
        // the handle.
        handle.MouseLeftButtonDown += (_, e) => { start = e.GetPosition(this); x = offset.X; y = offset.Y; handle.CaptureMouse(); e.Handled = true; };
        handle.MouseMove += (_, e) =>
        {
            if (start == null) return;
            var now = e.GetPosition(this);
            // The new offset is the offset at press time plus the pointer's travel, e.g. offset 10
            // and a move from 100 to 140 gives 50.
            offset.X = x + now.X - start.Value.X;
            offset.Y = y + now.Y - start.Value.Y;
        };
        handle.MouseLeftButtonUp += (_, _) =>
        {
            if (start == null) return;
            start = null;
            handle.ReleaseMouseCapture();
            // Only the final position is kept and saved, not each intermediate move.
            keep(offset.X, offset.Y);
            SaveInterfaceSettings();
        };
    }

    /// <summary>
    /// These hooks let tests reach private behaviour directly.
    /// </summary>
    internal void SelectSystemSettingsForTest() => AdminTabs.SelectedItem = SystemSettingsTab;

    internal void CollapseSidebarForTest() => SetSidebar(true);

    internal void SetChatUnreadCountForTest(int count) => SetChatUnreadCount(count);

    internal void OpenVasilisaForTest() => OpenVasilisa();

    internal void ShowWorkspacePageForTest(string page) => Workspace().ShowPage(page);

    private async void WindowClosed(object? sender, EventArgs e)
    {
        chatTimer.Stop();
        ViewModel.PropertyChanged -= ViewModelChanged;
        // Only cached views that implement IDisposable are disposed.
        foreach (var view in views.Values.OfType<IDisposable>()) view.Dispose();
        Vasilisa.Dispose();
        // The wake-word listener is shut down last and awaited inside this async void handler.
        await wakeWordListener.ShutdownAsync();
    }
}
