/*
 * Starts the WPF desktop application: it loads configuration and logging, opens the identity and
 * assessment repositories, and then either runs a command-line check or shows the first-run or
 * login dialog before opening the main window. OnStartup branches on command-line flags. A set of
 * "-test" flags selects self-check paths that create users, credentials and tasks in temporary
 * files, throw InvalidOperationException when a result differs from what is expected, and may
 * capture one window as a PNG through the private render helpers. The users and assessments fields
 * are shared by OnStartup, RenderDashboardAsync and OnExit, and OnExit disposes them. The exit
 * code reports the outcome: 0 for success or a cancelled login, 1 for a cancelled first run, 2 for
 * a startup failure, and 3 to 5 for failed tile, map or market-sync checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Braverio.Identity;
using Braverio.Infrastructure;
using Braverio.Reports;
using Braverio.Sources;

namespace BraveRio.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup and read again by RenderDashboardAsync to build a second
    /// IdentityService, then disposed in OnExit. It stays null on the market-sync path and when
    /// startup fails before it is assigned, which is why OnExit disposes it with a null-conditional
    /// call.
    /// </summary>
    private SqliteUserRepository? users;
    /// <summary>
    /// Has the same lifetime as users. In test mode it points at a new temporary database, and
    /// otherwise at the configured one. RenderDashboardAsync reads it with the null-forgiving
    /// operator, so it must be assigned before any dashboard render.
    /// </summary>
    private Braverio.Database.AssessmentRepository? assessments;

    /// <summary>
    /// Because this method is async void, the awaited checks keep running after the Startup event
    /// has returned. Every failure therefore has to be caught by the local try/catch to turn into
    /// exit code 2. An exception that escaped here would be posted to the dispatcher and reach
    /// OnDispatcherUnhandledException instead.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The handlers are attached before the try block, so exceptions raised later by windows,
        // the dispatcher or background tasks still reach the log.
        RegisterGlobalExceptionHandlers();
        try
        {
            // Logging is initialised from the loaded configuration, so a failure in Load happens
            // before AppLog.Initialize and goes straight to the catch block below.
            var configuration = BraverioConfiguration.Load();
            AppLog.Initialize(configuration);
            AppLog.Information("Компас оценка " + configuration.Product.Version + " started");
            // A value already present in the environment takes priority, and the configured URL is
            // copied in only when the variable is unset or blank. These are process-level
            // variables, so any code in this process that reads them afterwards sees the resolved
            // value.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRAVERIO_RESTAPP_BASE_URL")))
                Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_BASE_URL", configuration.Sources.RestAppBaseUrl);
            // The server URL is copied only when the variable is blank and the configuration has a
            // non-blank Server.BaseUrl. A missing Server section leaves the variable unset.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRAVERIO_SERVER_URL")) &&
                !string.IsNullOrWhiteSpace(configuration.Server?.BaseUrl))
                Environment.SetEnvironmentVariable("BRAVERIO_SERVER_URL", configuration.Server.BaseUrl);
            // The market synchronization check runs before themes, branding and the repositories
            // are set up, and it opens its own repository. Its integer result becomes the process
            // exit code.
            if (e.Args.Contains("--market-sync-test"))
            {
                // Shutdown receives the awaited 0 or 5 from RunMarketSyncTestAsync, and the return
                // keeps the rest of startup from running.
                Shutdown(await RunMarketSyncTestAsync(configuration, e.Args));
                return;
            }
            // Theme and brand selection are initialised before any window below is created,
            // including the windows built by the render checks.
            ThemeManager.Initialize();
            BrandSelectionManager.Initialize();
            // Only these exact flags enable test mode. Any one of them sends the assessment
            // database to a temporary file, and the identity database too unless
            // BRAVERIO_IDENTITY_DB is set. The branch below then runs checks and exits instead of
            // opening the login window.
            var testMode = e.Args.Contains("--smoke-test") || e.Args.Contains("--map-smoke-test") ||
                e.Args.Contains("--map-runtime-test") || e.Args.Contains("--yandex-smoke-test") ||
                e.Args.Contains("--calendar-render-test") || e.Args.Contains("--chat-render-test") ||
                e.Args.Contains("--mail-render-test") || e.Args.Contains("--vasilisa-render-test") ||
                e.Args.Contains("--report-render-test") ||
                e.Args.Contains("--render-test") || e.Args.Contains("--first-run-render-test") ||
                e.Args.Contains("--login-render-test") ||
                e.Args.Contains("--login-visible-render-test") ||
                e.Args.Contains("--dialog-render-test") ||
                e.Args.Contains("--interface-render-test") ||
                e.Args.Contains("--create-user-render-test") ||
                e.Args.Contains("--wizard-render-test") ||
                e.Args.Contains("--logo-persistence-test");
            // An explicit BRAVERIO_IDENTITY_DB path takes priority over the configured path in
            // every mode.
            var identityDatabase = Environment.GetEnvironmentVariable("BRAVERIO_IDENTITY_DB");
            // In test mode without an explicit BRAVERIO_IDENTITY_DB, each run gets a fresh identity
            // file named by a new GUID. The checks below then always start from an empty store
            // that requires an initial administrator.
            if (testMode && string.IsNullOrWhiteSpace(identityDatabase))
                identityDatabase = Path.Combine(Path.GetTempPath(), "BraveRio-tests",
                    "identity-" + Guid.NewGuid().ToString("N") + ".db");
            // Outside test mode, and in test mode with the variable set, the path comes from here
            // or from the variable. The temporary GUID name is only used when both are missing in
            // test mode.
            if (string.IsNullOrWhiteSpace(identityDatabase))
                identityDatabase = configuration.Paths.IdentityDatabase;
            // users owns the identity store for the whole run. IdentityService, the dashboard
            // service and RenderDashboardAsync all work through this one instance.
            users = new SqliteUserRepository(identityDatabase);
            var identity = new IdentityService(users);
            var authorization = new AuthorizationService();
            // The assessment database is always a fresh temporary file in test mode, even when
            // BRAVERIO_IDENTITY_DB is set. Test tasks and deletions therefore never touch the
            // configured database.
            var assessmentDatabase = testMode
                ? Path.Combine(Path.GetTempPath(), "BraveRio-tests", "assessments-" + Guid.NewGuid().ToString("N") + ".db")
                : configuration.Paths.AssessmentDatabase;
            assessments = new Braverio.Database.AssessmentRepository(assessmentDatabase);
            // Initialize runs before the dashboard service is built over the repository, so the
            // repository is ready before any Save, Get or dashboard load below.
            assessments.Initialize();
            var dashboard = new Braverio.Application.EmployeeDashboardService(assessments, users);
            // Assigned only on the two interactive branches. Every test-mode branch returns before
            // MainWindow is created, so the compiler's definite-assignment rule is met.
            UserSession session;
            if (testMode)
            {
                // Test mode requires ShutdownMode.OnExplicitShutdown. With it, closing the
                // temporary windows the checks create does not end the application before Shutdown
                // is called with the intended exit code.
                if (ShutdownMode != ShutdownMode.OnExplicitShutdown)
                    throw new InvalidOperationException("Неверный режим жизненного цикла окон входа.");
                // The calendar and chat renders run before any identity or settings check and exit
                // at once, so they need no users.
                if (e.Args.Contains("--calendar-render-test"))
                {
                    // This is the output-path rule used by every render flag: the argument right
                    // after the flag is the PNG path, otherwise a fixed file in the temp folder is
                    // used. For "--calendar-render-test out.png" the index is 0 and 0 + 1 < 2, so
                    // out.png is used. When the flag is the last argument, the default applies.
                    // Whatever follows the flag is taken as the path.
                    var calendarIndex = Array.IndexOf(e.Args, "--calendar-render-test");
                    await RenderCalendarAsync(calendarIndex >= 0 && calendarIndex + 1 < e.Args.Length
                        ? e.Args[calendarIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-calendar.png"));
                    Shutdown(0);
                    return;
                }
                if (e.Args.Contains("--chat-render-test"))
                {
                    var chatIndex = Array.IndexOf(e.Args, "--chat-render-test");
                    await RenderChatAsync(chatIndex >= 0 && chatIndex + 1 < e.Args.Length
                        ? e.Args[chatIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-chat.png"));
                    Shutdown(0);
                    return;
                }
                // Checks the generated map HTML as text only, without showing a window. It must
                // contain the listed tile URL template, the attribution text, the three window
                // script entry points, the default centre and zoom, and the address binding. Any
                // occurrence of the api-maps.yandex host, in any letter case, fails the check.
                if (e.Args.Contains("--map-smoke-test"))
                {
                    var html = NativeMapView.BuildHtml();
                    if (!html.Contains("https://tile.openstreetmap.org/${zoom}/${wrapped}/${y}.png", StringComparison.Ordinal) ||
                        !html.Contains("OpenStreetMap contributors", StringComparison.Ordinal) ||
                        !html.Contains("window.setItems", StringComparison.Ordinal) ||
                        !html.Contains("window.fitItems", StringComparison.Ordinal) ||
                        !html.Contains("window.setView", StringComparison.Ordinal) ||
                        !html.Contains("center={lat:55.7558,lon:37.6176},zoom=10", StringComparison.Ordinal) ||
                        !html.Contains("textContent=row.address", StringComparison.Ordinal) ||
                        html.Contains("api-maps.yandex", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Не пройдена проверка встроенной карты OpenStreetMap.");
                    Shutdown(0);
                    return;
                }
                if (e.Args.Contains("--yandex-smoke-test"))
                {
                    // The tile credential store is constructed with a null path and loaded, and
                    // the connection check then runs against the live service. Its state and
                    // message are logged before the exit code is chosen.
                    var tilesCredentials = new WindowsDpapiYandexTilesCredentialStore(null).Load();
                    var tilesResult = await new YandexTilesApiClient().CheckConnectionAsync(tilesCredentials, CancellationToken.None);
                    AppLog.Information("Yandex Tiles smoke test: " + tilesResult.State + "; " + tilesResult.Message);
                    // A successful tile check exits with 0 and any other result with 3, so a
                    // caller can tell this failure apart from a startup error (2).
                    Shutdown(tilesResult.IsSuccess ? 0 : 3);
                    return;
                }
                // Hosts the map control in a borderless 1100 × 720 window kept off the taskbar,
                // then waits up to 20 seconds for it to report ready.
                if (e.Args.Contains("--map-runtime-test"))
                {
                    var mapView = new NativeMapView();
                    var host = new Window
                    {
                        Width = 1100,
                        Height = 720,
                        Content = mapView,
                        ShowInTaskbar = false,
                        WindowStyle = WindowStyle.None
                    };
                    host.Show();
                    var mapReady = await mapView.WaitForReadyAsync(TimeSpan.FromSeconds(20));
                    AppLog.Information("Map runtime smoke test: " + (mapReady ? "ready" : "failed"));
                    host.Close();
                    // The host window is closed before Shutdown. A ready map exits with 0, and a
                    // timeout or failure exits with 4.
                    Shutdown(mapReady ? 0 : 4);
                    return;
                }
                // BRAVERIO_INTERFACE_SETTINGS_PATH is pointed at a per-process file under the temp
                // folder for the Save/Load round trip below, and the earlier value is put back
                // afterwards.
                var interfaceSettingsPath = Environment.GetEnvironmentVariable("BRAVERIO_INTERFACE_SETTINGS_PATH");
                var interfaceSettingsTest = Path.Combine(Path.GetTempPath(), "BraveRio-tests",
                    "interface-" + Environment.ProcessId + ".json");
                Environment.SetEnvironmentVariable("BRAVERIO_INTERFACE_SETTINGS_PATH", interfaceSettingsTest);
                // The saved values are distinct and include negative offsets, so a reload that
                // drops a field or loses a sign fails the comparison below.
                InterfaceSettingsManager.Save("smoke-user", new InterfaceSettingsState
                {
                    ScalePercent = 150,
                    TextSize = "Large",
                    ChatButtonOffsetX = -120,
                    ChatButtonOffsetY = -80,
                    VasilisaPanelOffsetX = -320,
                    VasilisaPanelOffsetY = -140
                });
                var savedInterface = InterfaceSettingsManager.Load("smoke-user");
                // Besides the reloaded fields, NextScale(150, true) must return 175, so stepping
                // up from 150 percent has to land exactly on 175.
                if (savedInterface.ScalePercent != 150 || savedInterface.TextSize != "Large" ||
                    savedInterface.ChatButtonOffsetX != -120 || savedInterface.ChatButtonOffsetY != -80 ||
                    savedInterface.VasilisaPanelOffsetX != -320 || savedInterface.VasilisaPanelOffsetY != -140 ||
                    InterfaceSettingsManager.NextScale(150, true) != 175)
                    throw new InvalidOperationException("Настройки интерфейса и плавающих элементов не сохраняются.");
                // When the saved value was null, setting it back removes the variable again,
                // because SetEnvironmentVariable with a null value deletes it.
                Environment.SetEnvironmentVariable("BRAVERIO_INTERFACE_SETTINGS_PATH", interfaceSettingsPath);
                // Failure to delete the temporary settings file is ignored, since the settings
                // check has already passed by this point.
                try
                {
                    if (File.Exists(interfaceSettingsTest)) File.Delete(interfaceSettingsTest);
                }
                catch
                {
                }
                if (e.Args.Contains("--logo-persistence-test"))
                {
                    // Initialize is called a second time, and Mode and ResourceName are then read,
                    // to check the brand selection after a repeated initialisation.
                    BrandSelectionManager.Initialize();
                    if (BrandSelectionManager.Mode != "current" ||
                        BrandSelectionManager.ResourceName != "BraveRio.Logo.Current")
                        throw new InvalidOperationException("Единый фирменный логотип не выбран.");
                    Shutdown(0);
                    return;
                }
                // The dialog and interface-settings renders need no users and exit with 0 as soon
                // as the PNG is written.
                if (e.Args.Contains("--dialog-render-test"))
                {
                    var dialogIndex = Array.IndexOf(e.Args, "--dialog-render-test");
                    await RenderDialogAsync(dialogIndex >= 0 && dialogIndex + 1 < e.Args.Length
                        ? e.Args[dialogIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-dialog.png"));
                    Shutdown(0);
                    return;
                }
                if (e.Args.Contains("--interface-render-test"))
                {
                    var interfaceIndex = Array.IndexOf(e.Args, "--interface-render-test");
                    await RenderInterfaceSettingsAsync(interfaceIndex >= 0 && interfaceIndex + 1 < e.Args.Length
                        ? e.Args[interfaceIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-interface.png"));
                    Shutdown(0);
                    return;
                }
                // The first-run and wizard renders happen before the initial administrator is
                // created below, so they capture the store in the state it had when opened.
                if (e.Args.Contains("--first-run-render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--first-run-render-test");
                    var output = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-first-run.png");
                    await RenderFirstRunAsync(identity, output);
                    Shutdown(0);
                    return;
                }
                if (e.Args.Contains("--wizard-render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--wizard-render-test");
                    var output = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-wizard.png");
                    // No session is passed here, so RenderWizardAsync falls back to its literal
                    // user id and display name.
                    await RenderWizardAsync(assessments, null, output);
                    Shutdown(0);
                    return;
                }
                // Before the first administrator is created, signing in as admin/admin must throw
                // UnauthorizedAccessException, and a successful sign-in fails the run. Any other
                // exception type propagates to the outer catch and ends with exit code 2.
                if (identity.RequiresInitialAdministrator)
                {
                    var defaultCredentialRejected = false;
                    try
                    {
                        identity.SignIn("admin", "admin");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        defaultCredentialRejected = true;
                    }
                    if (!defaultCredentialRejected)
                        throw new InvalidOperationException("Обнаружены недопустимые стандартные учётные данные.");
                    // When the store already has users, for example because BRAVERIO_IDENTITY_DB
                    // points at an existing file, this block is skipped. The sign-in below then
                    // needs an existing Admin account with this password.
                    identity.CreateInitialAdministrator("Проверка Компас оценка", "Admin", "Smoke!2345");
                }
                // testSession is the chief account used for every privileged call that follows:
                // creating, updating, blocking, resetting and deleting users, and owning tasks.
                var testSession = identity.SignIn("Admin", "Smoke!2345");
                // Role migration check: a user with RoleId Administrator is written straight into
                // a separate temporary repository, bypassing IdentityService. A new repository and
                // IdentityService over the same file must then report ChiefAdministrator after
                // sign-in.
                var legacyPath = Path.Combine(Path.GetTempPath(), "BraveRio-tests", "legacy-role-" + Guid.NewGuid().ToString("N") + ".db");
                var legacyPassword = PasswordSecurity.Hash("Legacy!2345");
                // The first using block disposes the writing repository before the second one
                // opens the file, so the sign-in sees the stored user through a separate
                // repository instance.
                using (var legacyRepository = new SqliteUserRepository(legacyPath))
                {
                    legacyRepository.Initialize();
                    legacyRepository.CreateUser(new User
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        FullName = "Старый администратор",
                        UserName = "Admin",
                        RoleId = "Administrator",
                        Status = UserStatus.Active,
                        CreatedAt = DateTime.Now,
                        PasswordHash = legacyPassword.Hash,
                        PasswordSalt = legacyPassword.Salt,
                        PasswordIterations = legacyPassword.Iterations
                    });
                }
                // IdentityService is built over the reopened repository, and sign-in is the step
                // expected to return the migrated role.
                using (var migratedRepository = new SqliteUserRepository(legacyPath))
                {
                    var migratedIdentity = new IdentityService(migratedRepository);
                    var migratedSession = migratedIdentity.SignIn("Admin", "Legacy!2345");
                    if (migratedSession.User.RoleId != "ChiefAdministrator")
                        throw new InvalidOperationException("Не пройдена миграция главного администратора.");
                }
                // Removes the database file and the -wal and -shm companion files SQLite may keep
                // beside it. Both repositories are disposed by this point.
                foreach (string suffix in new[] { "", "-wal", "-shm" })
                {
                    var file = legacyPath + suffix;
                    if (File.Exists(file)) File.Delete(file);
                }
                // For a user with every field filled in, the birth date must come back unchanged,
                // and signing in with the given password must return the same Id.
                var createdUser = identity.CreateUser(new CreateUserRequest
                {
                    LastName = "Тестов",
                    FirstName = "Сотрудник",
                    MiddleName = "КомпАСович",
                    BirthDate = new DateTime(1990, 5, 14),
                    Phone = "+7 900 000-00-01",
                    JobTitle = "Оценщик",
                    Email = "employee@example.invalid",
                    UserName = "employee",
                    RoleId = "Appraiser",
                    Password = "Employee!2345"
                }, testSession.User);
                if (createdUser.BirthDate != new DateTime(1990, 5, 14) ||
                    identity.SignIn("employee", "Employee!2345").User.Id != createdUser.Id)
                    throw new InvalidOperationException("Не пройдена проверка создания пользователя.");
                // Only the required fields are given. The optional fields must come back as a null
                // BirthDate and as empty Phone and Email strings, not null ones.
                var minimalUser = identity.CreateUser(new CreateUserRequest
                {
                    LastName = "Минимум",
                    FirstName = "Полей",
                    UserName = "minimal",
                    RoleId = "Appraiser",
                    Password = "Minimal!2345"
                }, testSession.User);
                if (minimalUser.BirthDate.HasValue || minimalUser.Phone != "" || minimalUser.Email != "" ||
                    identity.SignIn("minimal", "Minimal!2345").User.Id != minimalUser.Id)
                    throw new InvalidOperationException("Не пройдено создание пользователя без дополнительных полей.");
                // The minimal account is deleted right after its check, so it does not appear in
                // the dashboards or user lists used later.
                identity.DeleteUser(minimalUser.Id, testSession.User);
                // The update passes an empty Password. The new phone must be stored and the old
                // password must still sign in, so an empty password in an update leaves the stored
                // one unchanged.
                createdUser = identity.UpdateUser(createdUser.Id, new CreateUserRequest
                {
                    LastName = "Тестов",
                    FirstName = "Сотрудник",
                    MiddleName = "КомпАСович",
                    BirthDate = new DateTime(1990, 5, 14),
                    Phone = "+7 900 111-22-33",
                    JobTitle = "Оценщик",
                    Email = "employee@example.invalid",
                    UserName = "employee",
                    RoleId = "Appraiser",
                    Password = ""
                }, testSession.User);
                if (createdUser.Phone != "+7 900 111-22-33" ||
                    identity.SignIn("employee", "Employee!2345").User.Id != createdUser.Id)
                    throw new InvalidOperationException("Не пройдено редактирование пользователя.");
                // The director and the limited administrator are created by the chief account and
                // are used later for permission and task-visibility checks.
                var director = identity.CreateUser(new CreateUserRequest
                {
                    LastName = "Директоров",
                    FirstName = "Тест",
                    MiddleName = "КомпАСович",
                    BirthDate = new DateTime(1980, 3, 10),
                    Phone = "+7 900 000-00-02",
                    JobTitle = "Директор",
                    Email = "director@example.invalid",
                    UserName = "director",
                    RoleId = "Director",
                    Password = "Director!2345"
                }, testSession.User);
                var limitedAdmin = identity.CreateUser(new CreateUserRequest
                {
                    LastName = "Администраторов",
                    FirstName = "Обычный",
                    MiddleName = "КомпАСович",
                    BirthDate = new DateTime(1985, 6, 12),
                    Phone = "+7 900 000-00-03",
                    JobTitle = "Администратор",
                    Email = "admin2@example.invalid",
                    UserName = "admin2",
                    RoleId = "Administrator",
                    Password = "AdminTwo!2345"
                }, testSession.User);
                // An Administrator role must be able to create users but must neither edit them
                // nor view all valuations. The chief account is later required to have Users.Edit.
                if (!authorization.HasPermission(limitedAdmin, "Users.Create") ||
                    authorization.HasPermission(limitedAdmin, "Users.Edit") ||
                    authorization.HasPermission(limitedAdmin, "Valuations.ViewAll"))
                    throw new InvalidOperationException("Неверно настроены права обычного администратора.");
                // Created by the limited administrator, which shows an Administrator may assign
                // the Appraiser role. This account is later blocked, reset and deleted.
                var limitedCreated = identity.CreateUser(new CreateUserRequest
                {
                    LastName = "Создан",
                    FirstName = "Администратором",
                    MiddleName = "Тест",
                    BirthDate = new DateTime(1992, 4, 20),
                    Phone = "+7 900 000-00-04",
                    JobTitle = "Оценщик",
                    Email = "createdbyadmin@example.invalid",
                    UserName = "createdbyadmin",
                    RoleId = "Appraiser",
                    Password = "Created!2345"
                }, limitedAdmin);
                // The mail render runs once the full set of users exists and uses the chief
                // session.
                if (e.Args.Contains("--mail-render-test"))
                {
                    var mailRenderIndex = Array.IndexOf(e.Args, "--mail-render-test");
                    var mailOutput = mailRenderIndex >= 0 && mailRenderIndex + 1 < e.Args.Length
                        ? e.Args[mailRenderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-mail.png");
                    await RenderMailAsync(identity, testSession, mailOutput);
                    Shutdown(0);
                    return;
                }
                // A limited administrator assigning the Director role must be refused with
                // UnauthorizedAccessException. Any other exception propagates to the outer catch.
                var deniedDirector = false;
                try
                {
                    identity.CreateUser(new CreateUserRequest
                    {
                        LastName = "Запрещён",
                        FirstName = "Директор",
                        BirthDate = new DateTime(1991, 1, 1),
                        Phone = "+7 900 000-00-05",
                        JobTitle = "Директор",
                        Email = "denied@example.invalid",
                        UserName = "denied",
                        RoleId = "Director",
                        Password = "Denied!2345"
                    }, limitedAdmin);
                }
                catch (UnauthorizedAccessException)
                {
                    deniedDirector = true;
                }
                if (!deniedDirector)
                    throw new InvalidOperationException("Обычный администратор смог назначить роль директора.");
                // The create-user render opens the window for the chief account, after all
                // accounts used by the permission checks exist.
                if (e.Args.Contains("--create-user-render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--create-user-render-test");
                    var output = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-create-user.png");
                    await RenderCreateUserAsync(identity, testSession.User, output);
                    Shutdown(0);
                    return;
                }
                // Saves a login to a per-process temp file, then reads the raw bytes as UTF-8
                // text. If the password appears verbatim, the run fails. The only plaintext check
                // made is this ordinal UTF-8 search.
                var loginPath = Path.Combine(Path.GetTempPath(), "BraveRio-tests",
                    "login-" + Environment.ProcessId + ".dat");
                var credentialStore = new WindowsDpapiLoginCredentialStore(loginPath);
                credentialStore.Save("employee", "Employee!2345");
                var storedText = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(loginPath));
                if (storedText.Contains("Employee!2345", StringComparison.Ordinal))
                    throw new InvalidOperationException("Запомненный пароль записан без защиты.");
                // Load must return the same user name and password, and Delete removes the stored
                // entry before the next check.
                var restored = credentialStore.Load();
                if (restored == null || restored.UserName != "employee" || restored.Password != "Employee!2345")
                    throw new InvalidOperationException("Не пройдена проверка запоминания пароля.");
                credentialStore.Delete();
                // Blocking must make sign-in fail with UnauthorizedAccessException. The account is
                // then reactivated so that the password reset and the sign-in with the new
                // password can succeed.
                identity.SetUserStatus(limitedCreated.Id, UserStatus.Blocked, testSession.User);
                var blockedWasRejected = false;
                try
                {
                    identity.SignIn(limitedCreated.UserName, "Created!2345");
                }
                catch (UnauthorizedAccessException)
                {
                    blockedWasRejected = true;
                }
                if (!blockedWasRejected)
                    throw new InvalidOperationException("Заблокированный пользователь смог войти.");
                identity.SetUserStatus(limitedCreated.Id, UserStatus.Active, testSession.User);
                // After ResetPassword, the new password must sign in and return the same Id.
                identity.ResetPassword(limitedCreated.Id, "Changed!2345", testSession.User);
                if (identity.SignIn(limitedCreated.UserName, "Changed!2345").User.Id != limitedCreated.Id)
                    throw new InvalidOperationException("Не пройден сброс пароля пользователя.");
                // After DeleteUser, ListUsers must no longer contain that Id.
                identity.DeleteUser(limitedCreated.Id, testSession.User);
                if (identity.ListUsers().Any(x => x.Id == limitedCreated.Id))
                    throw new InvalidOperationException("Не пройдено удаление пользователя.");
                // The login renders run after the account checks. The visible variant passes
                // revealPassword, so RevealPasswordForTest is called before the window is shown.
                if (e.Args.Contains("--login-render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--login-render-test");
                    var output = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-login.png");
                    await RenderLoginAsync(identity, output);
                    Shutdown(0);
                    return;
                }
                if (e.Args.Contains("--login-visible-render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--login-visible-render-test");
                    var output = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-login-visible.png");
                    await RenderLoginAsync(identity, output, true);
                    Shutdown(0);
                    return;
                }
                // The chief account must hold Users.Edit, the permission the limited administrator
                // was required to lack.
                if (!authorization.HasPermission(testSession.User, "Users.Edit"))
                    throw new InvalidOperationException("Не применены права администратора.");
                // Server credentials follow the same pattern. The access token must not appear in
                // the file as UTF-8 text, and Load must return the token, base URL, user id and
                // department unchanged before the file is deleted.
                var serverCredentialPath = Path.Combine(Path.GetTempPath(), "BraveRio-tests",
                    "server-" + Environment.ProcessId + ".dat");
                var serverCredentialStore = new WindowsDpapiBraverioServerCredentialStore(serverCredentialPath);
                var serverCredentials = new BraverioServerCredentials
                {
                    BaseUrl = "https://api.example.invalid",
                    Login = "smoke",
                    UserId = "server-smoke-id",
                    AccessToken = "SERVER_TEST_ONLY_A7F2",
                    ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
                    FullName = "Проверка",
                    Role = "manager",
                    Department = "Оценка",
                    VerifiedAt = DateTime.Now
                };
                serverCredentialStore.Save(serverCredentials);
                var protectedServerText = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(serverCredentialPath));
                if (protectedServerText.Contains(serverCredentials.AccessToken, StringComparison.Ordinal))
                    throw new InvalidOperationException("Токен Компас оценка Server записан без защиты.");
                var restoredServer = serverCredentialStore.Load();
                if (restoredServer == null ||
                    restoredServer.AccessToken != serverCredentials.AccessToken ||
                    restoredServer.BaseUrl != serverCredentials.BaseUrl ||
                    restoredServer.UserId != serverCredentials.UserId ||
                    restoredServer.Department != serverCredentials.Department)
                    throw new InvalidOperationException("Не пройдена проверка защищённого подключения Компас оценка Server.");
                serverCredentialStore.Delete();
                // The Rest-App credential store gets the same plaintext and round-trip checks. The
                // restored credentials are then reused for the connection and provider checks, and
                // the store is deleted only after them.
                var restAppPath = Path.Combine(Path.GetTempPath(), "BraveRio-tests",
                    "restapp-" + Environment.ProcessId + ".dat");
                var secretStore = new WindowsDpapiRestAppCredentialStore(restAppPath);
                var credentials = new RestAppCredentials
                {
                    Login = "test@example.invalid",
                    Token = "TEST_ONLY_A7F2",
                    VerifiedAt = DateTime.Now
                };
                secretStore.Save(credentials);
                var storedRestAppText = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(restAppPath));
                if (storedRestAppText.Contains(credentials.Token, StringComparison.Ordinal))
                    throw new InvalidOperationException("Токен Rest-App записан без защиты.");
                var restoredRestApp = secretStore.Load();
                if (restoredRestApp is null || restoredRestApp.Login != credentials.Login ||
                    restoredRestApp.Token != credentials.Token)
                    throw new InvalidOperationException("Не пройдена проверка защищённого хранилища Rest-App.");
                // The HttpClient is built on RestAppTestHandler, so these calls receive the
                // handler's fixed JSON and never send a network request. CheckConnectionAsync must
                // succeed against the /api/info body.
                var testApi = new RestAppApiClient(new HttpClient(new RestAppTestHandler()), null);
                var info = await testApi.CheckConnectionAsync(restoredRestApp, CancellationToken.None);
                if (!info.IsSuccess) throw new InvalidOperationException("Не пройден тест проверки подключения Rest-App.");
                var sourceRequest = new Braverio.Core.PropertySearchRequest { PropertyType = "Квартира", Location = "Москва" };
                // Both providers are given secretStore and testApi, and secretStore is deleted
                // only after both searches finish. Each search must return exactly one offer
                // carrying its own Source label.
                var avitoProvider = new RestAppAvitoProvider(secretStore, testApi);
                var cianProvider = new RestAppCianProvider(secretStore, testApi);
                var avitoTest = await avitoProvider.SearchAsync(sourceRequest, null, CancellationToken.None);
                var cianTest = await cianProvider.SearchAsync(sourceRequest, null, CancellationToken.None);
                if (avitoTest.Offers.Count != 1 || cianTest.Offers.Count != 1 ||
                    avitoTest.Offers[0].Source != "Авито" || cianTest.Offers[0].Source != "ЦИАН")
                    throw new InvalidOperationException("Не пройден тест провайдеров Rest-App.");
                secretStore.Delete();
                // Without --report-render-test the output is null. AutomaticValuationSmoke runs in
                // both cases, and only a run with the flag exits right after it.
                var reportTestIndex = Array.IndexOf(e.Args, "--report-render-test");
                var reportTestOutput = reportTestIndex >= 0 && reportTestIndex + 1 < e.Args.Length
                    ? e.Args[reportTestIndex + 1]
                    : null;
                await AutomaticValuationSmoke.RunAsync(assessments, testSession.User.Id,
                    reportTestOutput);
                if (reportTestIndex >= 0)
                {
                    Shutdown(0);
                    return;
                }
                // Task isolation: one draft owned by the employee and one owned by the chief are
                // saved. The employee's dashboard must list only its own task, the director's must
                // list both, and the chief's load must return a snapshot.
                var ownedEmployeeTask = new Braverio.Core.Assessment
                {
                    Number = "OWNER-TEST",
                    PropertyType = "Квартира",
                    Address = "Личная задача сотрудника",
                    Status = "Черновик",
                    OwnerUserId = createdUser.Id
                };
                var ownedChiefTask = new Braverio.Core.Assessment
                {
                    Number = "CHIEF-TEST",
                    PropertyType = "Квартира",
                    Address = "Задача главного администратора",
                    Status = "Черновик",
                    OwnerUserId = testSession.User.Id
                };
                assessments.Save(ownedEmployeeTask);
                assessments.Save(ownedChiefTask);
                // The dashboard is loaded separately for each user, so the visibility rules are
                // applied by the dashboard service and not by the repository calls above.
                var employeeSnapshot = await dashboard.LoadAsync(createdUser, CancellationToken.None);
                var directorSnapshot = await dashboard.LoadAsync(director, CancellationToken.None);
                if (!employeeSnapshot.Items.Any(x => x.Id == ownedEmployeeTask.Id) ||
                    employeeSnapshot.Items.Any(x => x.Id == ownedChiefTask.Id))
                    throw new InvalidOperationException("Нарушена изоляция задач сотрудников.");
                if (!directorSnapshot.Items.Any(x => x.Id == ownedEmployeeTask.Id) ||
                    !directorSnapshot.Items.Any(x => x.Id == ownedChiefTask.Id))
                    throw new InvalidOperationException("Директор не видит работы сотрудников.");
                if (await dashboard.LoadAsync(testSession.User, CancellationToken.None) is null)
                    throw new InvalidOperationException("Не удалось загрузить кабинет сотрудника.");
                // Deleting through the dashboard service as the chief must remove the record from
                // the repository, which is checked by Get returning null.
                var deletionTest = new Braverio.Core.Assessment
                {
                    Number = "DELETE-TEST",
                    PropertyType = "Квартира",
                    Address = "Тест удаления",
                    Status = "Черновик",
                    OwnerUserId = testSession.User.Id
                };
                assessments.Save(deletionTest);
                await dashboard.DeleteTaskAsync(deletionTest.Id, testSession.User, CancellationToken.None);
                if (assessments.Get(deletionTest.Id) is not null)
                    throw new InvalidOperationException("Не пройдена проверка удаления задачи.");
                // Dashboard renders: the vasilisa flag renders the dashboard-vasilisa page, and
                // otherwise --render-test takes an optional page name from the argument two places
                // after the flag.
                if (e.Args.Contains("--vasilisa-render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--vasilisa-render-test");
                    var outputPath = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-vasilisa.png");
                    await RenderDashboardAsync(testSession, dashboard, authorization, outputPath,
                        "dashboard-vasilisa");
                }
                else if (e.Args.Contains("--render-test"))
                {
                    var renderIndex = Array.IndexOf(e.Args, "--render-test");
                    var outputPath = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? e.Args[renderIndex + 1]
                        : Path.Combine(Path.GetTempPath(), "braverio-dashboard.png");
                    // For "--render-test shot.png workspace-map" the index is 0, so the output is
                    // shot.png and the page is workspace-map. With only "--render-test shot.png"
                    // the page defaults to dashboard.
                    var requestedPage = renderIndex >= 0 && renderIndex + 2 < e.Args.Length
                        ? e.Args[renderIndex + 2] : "dashboard";
                    // The page name admin-limited signs in as admin2 and renders the admin page
                    // with that account's reduced rights.
                    var renderSession = requestedPage == "admin-limited"
                        ? identity.SignIn("admin2", "AdminTwo!2345")
                        : testSession;
                    await RenderDashboardAsync(renderSession, dashboard, authorization, outputPath,
                        requestedPage == "admin-limited" ? "admin" : requestedPage);
                }
                // Any other test flag, such as --smoke-test, arrives here after all checks have
                // passed and exits with 0.
                Shutdown(0);
                return;
            }
            else if (identity.RequiresInitialAdministrator)
            {
                // On an interactive first run, cancelling the dialog ends the process with code 1,
                // and a confirmed dialog supplies the session.
                var firstRunWindow = new FirstRunWindow(identity);
                if (firstRunWindow.ShowDialog() != true)
                {
                    Shutdown(1);
                    return;
                }
                session = firstRunWindow.Session;
            }
            else
            {
                // A cancelled login exits with 0, not with an error code.
                var loginWindow = new LoginWindow(identity);
                if (loginWindow.ShowDialog() != true)
                {
                    Shutdown(0);
                    return;
                }
                session = loginWindow.Session;
            }
            // The main window gets the same dashboard, authorization, identity and assessments
            // objects built above.
            var window = new MainWindow(session, dashboard, authorization, identity, assessments);
            MainWindow = window;
            window.Show();
            // ShutdownMode is switched only after the main window is shown. From now on closing
            // this window ends the process. Before this point the explicit mode kept the closing
            // login or first-run dialog from ending it.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        catch (Exception ex)
        {
            // Startup failures from every branch above end up here, and the exception is logged
            // before either the test handling or the interactive handling.
            AppLog.Error("Application startup failed", ex);
            // Any argument ending in "-test", not just the flags listed above, counts as a test
            // run. The full exception is written to braverio-test-error.txt instead of showing a
            // dialog, so an unattended run is never blocked.
            if (Environment.GetCommandLineArgs().Any(x =>
                x.EndsWith("-test", StringComparison.OrdinalIgnoreCase)))
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "braverio-test-error.txt"), ex.ToString()); }
                catch { }
                Shutdown(2);
                return;
            }
            // Interactive runs show the exception message in an error dialog and then exit with
            // code 2.
            AppDialogWindow.ShowMessage(null, "Компас оценка не запущен",
                "Во время запуска произошла ошибка.\n\n" + ex.Message, AppDialogKind.Error);
            Shutdown(2);
        }
    }

    /// <summary>
    /// The window size comes from BRAVERIO_TEST_WIDTH and BRAVERIO_TEST_HEIGHT, limited to 1100–3840 by
    /// 700–2160 with a default of 1440×900. A new IdentityService is built over the shared user
    /// repository, so OnStartup must have set it first.
    /// </summary>
    private async System.Threading.Tasks.Task RenderDashboardAsync(
        Braverio.Identity.UserSession session,
        Braverio.Application.IEmployeeDashboardService dashboard,
        Braverio.Identity.IAuthorizationService authorization,
        string output,
        string page)
    {
        // The same two numbers size the window, the layout pass and the bitmap, so the captured
        // image has exactly the requested pixel size.
        var renderWidth = TestDimension("BRAVERIO_TEST_WIDTH", 1440, 1100, 3840);
        var renderHeight = TestDimension("BRAVERIO_TEST_HEIGHT", 900, 700, 2160);
        var window = new MainWindow(session, dashboard, authorization,
            new IdentityService(users!), assessments!)
        {
            WindowState = WindowState.Normal,
            Width = renderWidth,
            Height = renderHeight,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None
        };
        // Page names map as follows: admin-settings shows the admin page with system settings
        // selected, and workspace or workspace-<name> shows the workspace. dashboard-collapsed,
        // chat-badge and dashboard-vasilisa show the dashboard with one extra state applied, and
        // any other name is used as the page directly.
        bool workspacePage = page == "workspace" ||
            page.StartsWith("workspace-", StringComparison.OrdinalIgnoreCase);
        bool collapsedSidebar = page.Equals("dashboard-collapsed", StringComparison.OrdinalIgnoreCase);
        bool chatBadge = page.Equals("chat-badge", StringComparison.OrdinalIgnoreCase);
        bool vasilisaOpen = page.Equals("dashboard-vasilisa", StringComparison.OrdinalIgnoreCase);
        window.Show();
        // The view model is refreshed and awaited before the page and the extra test states are
        // applied.
        await window.ViewModel.RefreshAsync();
        window.ViewModel.CurrentPage = page == "admin-settings" ? "admin" :
            workspacePage ? "workspace" :
            collapsedSidebar || chatBadge || vasilisaOpen ? "dashboard" : page;
        if (page == "admin-settings")
            window.SelectSystemSettingsForTest();
        if (collapsedSidebar) window.CollapseSidebarForTest();
        // An unread count of 12 is set so that the chat badge shows a number in the capture.
        if (chatBadge) window.SetChatUnreadCountForTest(12);
        if (vasilisaOpen) window.OpenVasilisaForTest();
        // The workspace tab is taken from the page name: workspace-reports passes reports, and
        // plain workspace passes map. Workspace pages wait 900 ms before and after switching the
        // tab, while other pages wait once.
        if (workspacePage)
        {
            await System.Threading.Tasks.Task.Delay(900);
            window.ShowWorkspacePageForTest(page == "workspace" ? "map" : page.Substring("workspace-".Length));
            await System.Threading.Tasks.Task.Delay(900);
        }
        else await System.Threading.Tasks.Task.Delay(900);
        // Measure and Arrange at the exact size force the layout to the requested dimensions. At
        // 96 DPI one device-independent unit equals one pixel, so the bitmap is renderWidth ×
        // renderHeight pixels.
        window.Measure(new System.Windows.Size(renderWidth, renderHeight));
        window.Arrange(new System.Windows.Rect(0, 0, renderWidth, renderHeight));
        window.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            renderWidth, renderHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        // GetDirectoryName returns null for a root path, so the folder is created only when there
        // is one. A relative output path is first resolved against the current directory.
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create replaces an existing PNG, and the stream is closed before the window closes.
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    private static async System.Threading.Tasks.Task RenderMailAsync(
        Braverio.Identity.IIdentityService identity,
        Braverio.Identity.UserSession session,
        string output)
    {
        // The mail render uses the same default and maximum sizes as the dashboard but lower
        // minimums: 1000 × 680 instead of 1100 × 700.
        int width = TestDimension("BRAVERIO_TEST_WIDTH", 1440, 1000, 3840);
        int height = TestDimension("BRAVERIO_TEST_HEIGHT", 900, 680, 2160);
        // The first constructor argument is a delegate that returns null. LoadPreviewForTest is
        // called before the view is placed in a window.
        var content = new MailboxView(
            () => null,
            identity,
            session) { Margin = new Thickness(28, 24, 28, 22) };
        content.LoadPreviewForTest();
        var window = new Window
        {
            Width = width,
            Height = height,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            Content = content
        };
        // AppWindowStyle is a keyed resource, so a plain Window must be given it explicitly.
        // SetResourceReference binds both style and background to the resources instead of copying
        // fixed values.
        window.SetResourceReference(FrameworkElement.StyleProperty, "AppWindowStyle");
        window.SetResourceReference(Control.BackgroundProperty, "AppBrush");
        window.Show();
        await System.Threading.Tasks.Task.Delay(500);
        window.Measure(new Size(width, height));
        window.Arrange(new Rect(0, 0, width, height));
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        // The mailbox view is disposed before its window closes.
        content.Dispose();
        window.Close();
    }

    /// <summary>
    /// Shows the window at its own size, waits for layout, and captures ActualWidth × ActualHeight
    /// rounded to whole pixels. Math.Max(1, …) keeps both sizes at least 1, because
    /// RenderTargetBitmap rejects zero dimensions. The login, dialog, interface-settings,
    /// create-user, calendar, chat and wizard renders repeat this sequence with a different window
    /// and delay.
    /// </summary>
    private static async System.Threading.Tasks.Task RenderFirstRunAsync(
        Braverio.Identity.IIdentityService identity, string output)
    {
        var window = new FirstRunWindow(identity) { ShowInTaskbar = false };
        window.Show();
        await System.Threading.Tasks.Task.Delay(500);
        window.UpdateLayout();
        var width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        var height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    /// <summary>
    /// revealPassword is applied before Show, so the window is already in the revealed state when
    /// it is first laid out.
    /// </summary>
    private static async System.Threading.Tasks.Task RenderLoginAsync(
        Braverio.Identity.IIdentityService identity, string output, bool revealPassword = false)
    {
        var window = new LoginWindow(identity) { ShowInTaskbar = false };
        if (revealPassword)
        {
            window.RevealPasswordForTest();
        }
        window.Show();
        await System.Threading.Tasks.Task.Delay(500);
        window.UpdateLayout();
        var width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        var height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    /// <summary>
    /// The dialog is built with a sample destructive-action text and two buttons. It is shown with
    /// Show rather than ShowDialog, so the capture code keeps running and closes it itself.
    /// </summary>
    private static async System.Threading.Tasks.Task RenderDialogAsync(string output)
    {
        var window = new AppDialogWindow(null,
            "Удалить задачу «ОЦ-20260808-1730»?",
            "Объект: ул. Примерная, 15\n\nЗадача, карточка объекта и связанные данные оценки будут удалены без возможности восстановления.",
            AppDialogKind.Danger,
            "Удалить задачу",
            "Отмена",
            true)
        {
            ShowInTaskbar = false
        };
        window.Show();
        await System.Threading.Tasks.Task.Delay(350);
        window.UpdateLayout();
        var width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        var height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    private static async System.Threading.Tasks.Task RenderInterfaceSettingsAsync(string output)
    {
        // The window starts from a new InterfaceSettingsState, so it shows that type's initial
        // values and not the settings of any user.
        var window = new InterfaceSettingsWindow(new InterfaceSettingsState(), null) { ShowInTaskbar = false };
        window.Show();
        await System.Threading.Tasks.Task.Delay(350);
        window.UpdateLayout();
        int width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    private static async System.Threading.Tasks.Task RenderCreateUserAsync(
        Braverio.Identity.IIdentityService identity, Braverio.Identity.User administrator, string output)
    {
        var window = new CreateUserWindow(identity, administrator, null) { ShowInTaskbar = false };
        window.Show();
        // The role selector is opened after Show and before the delay, so the capture shows it
        // open.
        window.OpenRoleSelectorForTest();
        await System.Threading.Tasks.Task.Delay(500);
        window.UpdateLayout();
        var width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        var height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    private static async System.Threading.Tasks.Task RenderCalendarAsync(string output)
    {
        // The calendar is centred in a fixed 430 × 410 borderless window, with today's date
        // displayed and selected.
        var calendar = new System.Windows.Controls.Calendar
        {
            DisplayDateStart = new DateTime(1900, 1, 1),
            DisplayDate = DateTime.Today,
            SelectedDate = DateTime.Today,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var window = new Window { Title = "Проверка календаря · Компас оценка", Width = 430, Height = 410,
            ShowInTaskbar = false, WindowStyle = WindowStyle.None, Content = calendar };
        window.Show();
        await System.Threading.Tasks.Task.Delay(350);
        window.UpdateLayout();
        int width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    private static async System.Threading.Tasks.Task RenderChatAsync(string output)
    {
        // The chat window gets a delegate that returns null and a fixed 1040 × 720 size.
        var window = new EmployeeChatWindow(() => null)
        {
            Width = 1040, Height = 720, ShowInTaskbar = false, WindowStyle = WindowStyle.None
        };
        window.Show();
        await System.Threading.Tasks.Task.Delay(500);
        window.UpdateLayout();
        int width = Math.Max(1, (int)Math.Round(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Round(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        window.Close();
    }

    private static async System.Threading.Tasks.Task RenderWizardAsync(
        Braverio.Database.AssessmentRepository repository,
        Braverio.Identity.UserSession? testSession,
        string output)
    {
        // A null session falls back to the literal user id render-user and a fixed display name.
        // The single call in this class passes null.
        var wizard = new AssessmentEditorWindow(repository, testSession?.User?.Id ?? "render-user",
            testSession?.User?.FullName ?? "Проверка Компас оценка")
        {
            ShowInTaskbar = false
        };
        wizard.Show();
        await System.Threading.Tasks.Task.Delay(450);
        wizard.UpdateLayout();
        var width = Math.Max(1, (int)Math.Round(wizard.ActualWidth));
        var height = Math.Max(1, (int)Math.Round(wizard.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(wizard);
        var parent = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
        wizard.Close();
    }

    /// <summary>
    /// Reads an integer from the named variable and clamps it to [minimum, maximum]. A missing or
    /// non-numeric value returns fallback unclamped. For width (1440, 1100, 3840), 5000 gives 3840,
    /// 800 gives 1100, and "wide" gives 1440.
    /// </summary>
    private static int TestDimension(string name, int fallback, int minimum, int maximum)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(name), out var value)
            ? Math.Max(minimum, Math.Min(maximum, value))
            : fallback;
    }

    /// <summary>
    /// Returns 0 after writing a success summary or 5 after writing a failure summary, so in both
    /// cases a JSON file is written to the output path.
    /// </summary>
    private static async System.Threading.Tasks.Task<int> RunMarketSyncTestAsync(
        BraverioConfiguration configuration, string[] arguments)
    {
        var index = Array.IndexOf(arguments, "--market-sync-test");
        // The next argument is used as the output path only if it does not start with "--". For
        // "--market-sync-test --verbose" the default temp file is used.
        var output = index >= 0 && index + 1 < arguments.Length && !arguments[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? arguments[index + 1]
            : Path.Combine(Path.GetTempPath(), "braverio-market-sync-summary.json");
        try
        {
            var dataDirectory = Environment.GetEnvironmentVariable("BRAVERIO_DATA_DIR");
            // BRAVERIO_DATA_DIR overrides the configured database with braverio.db inside that folder,
            // resolved to a full path.
            var databasePath = string.IsNullOrWhiteSpace(dataDirectory)
                ? configuration.Paths.AssessmentDatabase
                : Path.Combine(Path.GetFullPath(dataDirectory), "braverio.db");
            // The server credential store is constructed with a null path and must load usable
            // credentials. A null result and IsUsable being false both raise
            // ServerCredentialsUnavailable.
            var credentials = new WindowsDpapiBraverioServerCredentialStore(null).Load();
            if (credentials?.IsUsable != true)
                throw new InvalidOperationException("ServerCredentialsUnavailable");
            MarketServerSyncSummary summary;
            // The repository is disposed when the using block ends, before the summary is written,
            // and only the returned summary is used after that.
            using (var repository = new Braverio.Database.AssessmentRepository(databasePath))
            {
                repository.Initialize();
                var service = new MarketServerSyncService(repository, null);
                summary = await service.SynchronizeAsync(credentials, CancellationToken.None, true);
            }
            // On success, the summary holds ok = true plus each counter from
            // MarketServerSyncSummary under a camel-case name.
            WriteMarketSyncSummary(output, new
            {
                ok = true,
                uploaded = summary.Uploaded,
                inserted = summary.Inserted,
                updated = summary.Updated,
                unchanged = summary.Unchanged,
                rejected = summary.Rejected,
                skippedTest = summary.SkippedTest,
                serverReceived = summary.ServerReceived,
                serverTotal = summary.ServerTotal,
                localCached = summary.LocalCached,
                withCoordinates = summary.WithCoordinates,
                uploadSkipped = summary.UploadSkipped
            });
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error("Market synchronization smoke test failed", ex);
            // Only the exception type name goes into the failure summary, while the full exception
            // is sent to the log.
            WriteMarketSyncSummary(output, new { ok = false, error = ex.GetType().Name });
            return 5;
        }
    }

    /// <summary>
    /// Creates any missing parent directories, then writes indented JSON as UTF-8 without a byte
    /// order mark to path + ".new". That file is moved over the target with overwrite enabled, so
    /// the target is replaced only once the full text has been written.
    /// </summary>
    private static void WriteMarketSyncSummary(string path, object value)
    {
        var output = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(output);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = output + ".new";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(value,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            new System.Text.UTF8Encoding(false));
        File.Move(temporary, output, true);
    }

    /// <summary>
    /// Logs the exit code, then disposes the two repositories if they were created.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Information("Компас оценка stopped with exit code " + e.ApplicationExitCode);
        assessments?.Dispose();
        users?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// There are three sinks: UI-thread exceptions go to OnDispatcherUnhandledException, app-domain
    /// exceptions are only logged, and unobserved task exceptions are logged and marked observed.
    /// </summary>
    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // ExceptionObject is cast with as, so a thrown object that is not an Exception is logged
        // with a null exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Error("Unhandled application-domain exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved background-task exception", args.Exception);
            // SetObserved marks the task exception as observed, so the runtime's
            // unobserved-exception policy does not escalate it.
            args.SetObserved();
        };
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled UI exception", e.Exception);
        // Setting Handled to true keeps the dispatcher running, so the application carries on
        // after the error.
        e.Handled = true;
        // If the custom dialog itself throws, a plain MessageBox without the exception text is
        // shown instead.
        try
        {
            AppDialogWindow.ShowMessage(MainWindow, "Не удалось выполнить действие",
                "Компас оценка продолжит работу. Подробности записаны в журнал.\n\n" +
                FriendlyMessage(e.Exception), AppDialogKind.Error);
        }
        catch
        {
            MessageBox.Show("Не удалось выполнить действие. Подробности записаны в журнал Компас оценка.",
                "Компас оценка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Maps an exception to user-facing text. UnauthorizedAccessException and every IOException
    /// subtype, such as FileNotFoundException, get fixed messages. Anything else shows its own
    /// message, or a generic one when the message is blank. A null error fails both type checks and
    /// gets the generic text.
    /// </summary>
    private static string FriendlyMessage(Exception error)
    {
        if (error is UnauthorizedAccessException) return "Недостаточно прав для выполнения операции.";
        if (error is IOException) return "Файл занят другим приложением или недоступен.";
        return string.IsNullOrWhiteSpace(error?.Message) ? "Произошла непредвиденная ошибка." : error.Message;
    }

    /// <summary>
    /// An HttpMessageHandler used only by the Rest-App check. It answers every request
    /// synchronously with 200 OK and a JSON body chosen from the request path.
    /// </summary>
    private sealed class RestAppTestHandler : HttpMessageHandler
    {
        protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            // A path ending in /api/info, ignoring case, gets the account info body. Otherwise a
            // path containing api-cian, matched with case, gets the single C1 listing, and every
            // other path gets the single A1 listing. For example, /api-cian/search yields C1 and
            // /search yields A1.
            var body = path.EndsWith("/api/info", StringComparison.OrdinalIgnoreCase)
                ? "{\"status\":\"ok\",\"data\":{\"user\":\"test@example.invalid\",\"limit\":100}}"
                : path.Contains("api-cian")
                    ? "{\"status\":\"ok\",\"data\":[{\"Id\":\"C1\",\"url\":\"https://example.invalid/cian\",\"price\":10000000,\"city\":\"Москва\",\"address\":\"Тест\",\"area\":50}]}"
                    : "{\"status\":\"ok\",\"data\":[{\"avito_id\":\"A1\",\"url\":\"https://example.invalid/avito\",\"title\":\"Тест\",\"price\":9000000,\"city\":\"Москва\",\"address\":\"Тест\"}]}";
            // Task.FromResult returns the response already completed, and the body is sent as
            // UTF-8 application/json.
            return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
            });
        }
    }
}
