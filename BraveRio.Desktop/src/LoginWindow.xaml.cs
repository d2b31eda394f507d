/*
 * Runs the sign-in window. On open it restores a remembered password that Windows DPAPI protects.
 * The user then signs in with a user name and password, or with an access-key file found on a
 * removable drive. Password sign-in asks the server first, with a 12-second timeout. It falls back
 * to the view model's local check when the server times out, throws, or fails for reasons other
 * than Unauthorized or Forbidden; those two answers end the attempt. Both paths share the
 * loginInProgress flag, save the server credentials on success and set DialogResult to true before
 * closing. The other handlers switch the theme, run the custom title bar and draw the pointer glow
 * and click ripple.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Braverio.Identity;
using Braverio.Infrastructure;

namespace BraveRio.Desktop
{
    public partial class LoginWindow:Window
    {
        /// <summary>
        /// Holds the user name, the Remember password flag, the error text and the session. It is
        /// created in the constructor once the remembered login is known.
        /// </summary>
        private readonly LoginViewModel viewModel;
        /// <summary>
        /// Stores the remembered user name and password for the password form. A successful
        /// password sign-in saves or deletes the entry, and an access-key sign-in deletes it.
        /// </summary>
        private readonly WindowsDpapiLoginCredentialStore credentialStore;
        /// <summary>
        /// Receives the credentials the server returns after either sign-in path succeeds.
        /// </summary>
        private readonly WindowsDpapiBraverioServerCredentialStore serverCredentialStore=new WindowsDpapiBraverioServerCredentialStore();
        private readonly BraverioServerClient serverClient=new BraverioServerClient();
        /// <summary>
        /// True while the plain-text VisiblePassword box replaces the masked PasswordBox.
        /// TryLoginAsync reads whichever of the two is showing.
        /// </summary>
        private bool passwordShown;
        /// <summary>
        /// Set while a password or access-key attempt is running. Both entry points return at once
        /// while it is set, and their finally blocks clear it.
        /// </summary>
        private bool loginInProgress;
        /// <summary>
        /// UTC time of the last glow move. It starts at MinValue so the first mouse move is never
        /// throttled.
        /// </summary>
        private DateTime lastPointerUpdate=DateTime.MinValue;

        /// <summary>
        /// Passes the view model's session through so the caller can read it after the window
        /// closes.
        /// </summary>
        public UserSession Session{get{return viewModel.Session;}}

        public LoginWindow(IIdentityService identity)
        {
            InitializeComponent();
            credentialStore=new WindowsDpapiLoginCredentialStore();
            RememberedLogin saved=null;
            // An unreadable stored login must not block the window. A load failure is swallowed
            // and the stored entry is deleted, any failure of that delete is ignored too, and
            // saved stays null.
            try
            {
                saved=credentialStore.Load();
            }
            catch
            {
                try
                {
                    credentialStore.Delete();
                }
                catch
                {
                }
            }

            // The remembered user name, if any, seeds the view model. The check below handles the
            // case where the view model's UserName does not match it.
            viewModel=new LoginViewModel(identity,saved!=null?saved.UserName:null);
            DataContext=viewModel;
            // The theme is chosen for the user name before RefreshDisplayMode reads
            // ThemeManager.IsContrast to set the caption.
            ThemeManager.UseProfile(viewModel.UserName);
            RefreshDisplayMode();

            // The saved password is restored only when the view model's user matches the saved
            // one, ignoring case. It also ticks Remember password, so the next successful sign-in
            // keeps the password stored.
            if(saved!=null && string.Equals(viewModel.UserName,saved.UserName,StringComparison.OrdinalIgnoreCase))
            {
                viewModel.RememberPassword=true;
                Password.Password=saved.Password ?? string.Empty;
            }
            else if(saved!=null)
            {
                // The selected account was removed or renamed — forget the stored secret.
                credentialStore.Delete();
            }
        }

        /// <summary>
        /// Click and Enter both route to TryLoginAsync, which ignores calls made while an attempt
        /// is running.
        /// </summary>
        private async void LoginClick(object sender,RoutedEventArgs e)
        {
            await TryLoginAsync();
        }

        /// <summary>
        /// Test-only hook: places a test password in the control and triggers the same
        /// eye toggle path used by the user.
        /// </summary>
        internal void RevealPasswordForTest()
        {
            Password.Password="TestPassword";
            // The toggle runs only when the password is hidden, so the password ends up shown; a
            // second toggle would hide it again.
            if(!passwordShown)
            {
                TogglePasswordClick(null,null);
            }
        }

        private async void PasswordKeyDown(object sender,KeyEventArgs e)
        {
            if(e.Key==Key.Enter)
            {
                // Marking Enter as handled stops the key event from routing any further.
                e.Handled=true;
                await TryLoginAsync();
            }
        }

        private void UserChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection events raised during initialization, before the window is loaded, would
            // otherwise wipe the password the constructor restored.
            if(!IsLoaded)
            {
                return;
            }

            // Switching user empties both password boxes and unticks Remember password, so a
            // password restored for one account does not carry over to another.
            Password.Clear();
            VisiblePassword.Clear();
            viewModel.RememberPassword=false;

            // ComboBox.SelectionChanged is raised before ComboBox.Text has been synchronized
            // with the selected item. Defer until WPF has completed binding.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                ThemeManager.UseProfile(viewModel.UserName);
                RefreshDisplayMode();
            }));
        }

        private void DisplayModeClick(object sender,RoutedEventArgs e)
        {
            // Toggle flips the theme, and the refresh then reloads the logo and the caption for
            // the new mode.
            ThemeManager.Toggle();
            RefreshDisplayMode();
        }

        /// <summary>
        /// Called after every theme or profile change. It reloads the logo and picks the caption
        /// from ThemeManager.IsContrast.
        /// </summary>
        private void RefreshDisplayMode()
        {
            RefreshBrandImage();
            DisplayModeButton.Content=ThemeManager.IsContrast
                ? "Режим: Контрастный"
                : "Режим: Стандартный";
        }

        private void RefreshBrandImage()
        {
            BrandImage.Source=BrandImageLoader.Load();
            // Keep the brand logo at the designed vertical anchor. Width remains
            // automatic, so the source image's native horizontal geometry is preserved.
            BrandImage.Height=210d;
        }

        private void ForgotPasswordClick(object sender,RoutedEventArgs e)
        {
            AppDialogWindow.ShowMessage(
                this,
                "Восстановление доступа",
                "Обратитесь к администратору Компас оценка. Администратор назначит временный пароль",
                AppDialogKind.Information);
        }

        private void SystemInfoClick(object sender,RoutedEventArgs e)
        {
            // When the entry assembly or its version is unavailable, a fixed 3.4.2 is shown
            // instead.
            var version=System.Reflection.Assembly.GetEntryAssembly()?
                .GetName().Version ?? new Version(3,4,2);
            // Version.Build is -1 when only major and minor are set, so Math.Max shows 0 instead;
            // for example, version 3.4 is shown as "3.4.0".
            string build=$"{version.Major}.{version.Minor}.{Math.Max(0,version.Build)}";
            string mode=ThemeManager.IsContrast?"Контрастный":"Стандартный";
            // With no server configured, the dialog shows a placeholder text in place of a URL.
            string serverUrl=WindowsDpapiBraverioServerCredentialStore.ConfiguredUrl
                ?? "корпоративный сервер не указан";

            AppDialogWindow.ShowMessage(
                this,
                "О системе Компас оценка",
                "Компас оценка — автоматизированная система оценки недвижимости.\n\n"+
                "Версия: "+build+
                "\nРежим отображения: "+mode+
                "\nСервер: "+serverUrl+
                "\n\nКарта, поиск аналогов, оценка, отчёты, рабочие процессы и защищённый чат сотрудников объединены в одном приложении.\n\nАвтор и разработчик: Петров Андрей Викторович",
                AppDialogKind.Information);
        }

        private void LoginRootMouseEnter(object sender,MouseEventArgs e)
        {
            // Fades the glow in to 0.22 opacity over 180 ms, and leaving fades it to 0 over 220
            // ms. Each BeginAnimation replaces the animation already running, so quick enter and
            // leave events do not stack.
            PointerGlow.BeginAnimation(OpacityProperty,new DoubleAnimation(0.22,TimeSpan.FromMilliseconds(180)));
        }

        private void LoginRootMouseLeave(object sender,MouseEventArgs e)
        {
            PointerGlow.BeginAnimation(OpacityProperty,new DoubleAnimation(0.0,TimeSpan.FromMilliseconds(220)));
        }

        private void LoginRootMouseMove(object sender,MouseEventArgs e)
        {
            DateTime now=DateTime.UtcNow;
            // Throttles updates to about one every 16 ms, roughly 60 per second; moves that arrive
            // sooner are dropped.
            if((now-lastPointerUpdate).TotalMilliseconds<16)
            {
                return;
            }
            lastPointerUpdate=now;

            // Both axes are offset by 180. For example, a pointer at (400, 300) targets a
            // translation of (220, 120). Each 90 ms eased animation starts from the current
            // position, so the glow trails the pointer.
            var point=e.GetPosition(LoginRoot);
            var easing=new QuadraticEase{EasingMode=EasingMode.EaseOut};
            PointerGlowTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new DoubleAnimation(point.X-180.0,TimeSpan.FromMilliseconds(90)){EasingFunction=easing});
            PointerGlowTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(point.Y-180.0,TimeSpan.FromMilliseconds(90)){EasingFunction=easing});
        }

        private void LoginRootMouseLeftButtonDown(object sender,MouseButtonEventArgs e)
        {
            var point=e.GetPosition(LoginRoot);
            // The ripple's top-left corner is placed 21 units up and left of the click; for
            // example, a click at (100, 50) puts it at (79, 29).
            Canvas.SetLeft(PointerRipple,point.X-21);
            Canvas.SetTop(PointerRipple,point.Y-21);

            var scale=PointerRipple.RenderTransform as System.Windows.Media.ScaleTransform;
            // Without a ScaleTransform in RenderTransform there is nothing to animate, so the
            // ripple is only repositioned.
            if(scale==null)
            {
                return;
            }
            // The scale is set back to 1.0. The animations below also start explicitly from 1.0
            // and grow to 5.2 over 430 ms while opacity fades from 0.48 to 0, so every click
            // restarts the ripple from the start.
            scale.ScaleX=1.0;
            scale.ScaleY=1.0;

            var easing=new QuadraticEase{EasingMode=EasingMode.EaseOut};
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1.0,5.2,TimeSpan.FromMilliseconds(430)){EasingFunction=easing});
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1.0,5.2,TimeSpan.FromMilliseconds(430)){EasingFunction=easing});
            PointerRipple.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.48,0.0,TimeSpan.FromMilliseconds(430)){EasingFunction=easing});
        }

        private void TitleBarMouseLeftButtonDown(object sender,MouseButtonEventArgs e)
        {
            // A double click toggles maximize and returns without starting a drag.
            if(e.ClickCount==2)
            {
                MaximizeClick(sender,e);
                return;
            }

            // DragMove throws unless the left button is down at the time of the call, hence this
            // check.
            if(e.LeftButton==MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeClick(object sender,RoutedEventArgs e)
        {
            WindowState=WindowState.Minimized;
        }

        private void MaximizeClick(object sender,RoutedEventArgs e)
        {
            WindowState=WindowState==WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void CloseClick(object sender,RoutedEventArgs e)
        {
            Close();
        }

        private async void AccessKeyClick(object sender,RoutedEventArgs e)
        {
            if(loginInProgress)
            {
                return;
            }

            try
            {
                // When exactly one key file is found on the removable drives, it is used directly.
                // With none or several, a file dialog opens whose title asks the user either to
                // choose a key or to plug in the drive.
                string[] keys=BraverioAccessKeyFile.FindOnRemovableDrives().ToArray();
                string selected=keys.Length==1?keys[0]:null;
                if(selected==null)
                {
                    var dialog=new OpenFileDialog
                    {
                        Title=keys.Length>1
                            ? "Выберите ключ доступа Компас оценка"
                            : "Подключите флешку и выберите ключ доступа Компас оценка",
                        Filter="Ключ доступа Компас оценка (*.braverio-key)|*.braverio-key",
                        CheckFileExists=true,
                        Multiselect=false,
                        InitialDirectory=BraverioAccessKeyFile.FirstRemovableRoot()
                    };
                    // Cancelling the dialog ends the click here, before the busy state is set;
                    // finally only restores the button.
                    if(dialog.ShowDialog(this)!=true)
                    {
                        return;
                    }
                    selected=dialog.FileName;
                }

                // The busy flag, the disabled button and the progress text are set only after a
                // file is chosen, and finally restores all three whatever the outcome.
                loginInProgress=true;
                AccessKeyButton.IsEnabled=false;
                AccessKeyButtonText.Text="Проверка ключа…";

                BraverioAccessKeyFile loaded=BraverioAccessKeyFile.Load(selected);
                // The key must name the same server as the configured one after normalization,
                // compared without regard to case. Otherwise the exception thrown below is
                // reported by the catch like any other key error.
                string serverBaseUrl=WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(WindowsDpapiBraverioServerCredentialStore.ConfiguredUrl);
                if(!string.Equals(serverBaseUrl,loaded.ServerBaseUrl,StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("Этот ключ выпущен для другого сервера Компас оценка.");
                }

                // The server call is cancelled after 12 seconds. The cancellation lands in the
                // general catch below, so the key path has no offline fallback.
                using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    BraverioServerConnectionResult result=
                        await serverClient.LoginWithAccessKeyAsync(serverBaseUrl,loaded.KeyId,loaded.Token,timeout.Token);
                    // A failed result, or one without credentials, shows the server's message and
                    // leaves the window open.
                    if(!result.IsSuccess || result.Credentials==null)
                    {
                        viewModel.SetError(result.Message);
                        return;
                    }

                    // When the view model rejects the profile, nothing is saved and the window
                    // stays open.
                    if(!viewModel.SignInFromServerProfile(result.Credentials))
                    {
                        return;
                    }

                    serverCredentialStore.Save(result.Credentials);
                    // A short-lived access key must never become the saved password
                    // used by the regular password form.
                    try
                    {
                        credentialStore.Delete();
                    }
                    catch
                    {
                    }
                    DialogResult=true;
                    Close();
                }
            }
            catch(Exception exception)
            {
                // Failures while loading the key, checking the server, calling it or saving are
                // all shown here, with the exception text after a fixed prefix.
                viewModel.SetError("Вход по ключу не выполнен: "+exception.Message);
            }
            finally
            {
                loginInProgress=false;
                if(AccessKeyButton!=null)
                {
                    AccessKeyButton.IsEnabled=true;
                }
                if(AccessKeyButtonText!=null)
                {
                    AccessKeyButtonText.Text="Войти по ключу доступа";
                }
            }
        }

        private void TogglePasswordClick(object sender,RoutedEventArgs e)
        {
            // The text is copied across at each toggle, so whichever box becomes visible holds
            // what was typed in the other.
            passwordShown=!passwordShown;

            if(passwordShown)
            {
                VisiblePassword.Text=Password.Password;
                Password.Visibility=Visibility.Collapsed;
                VisiblePassword.Visibility=Visibility.Visible;
                VisiblePassword.Focus();
                // Puts the caret at the end so typing continues after the revealed text.
                VisiblePassword.CaretIndex=VisiblePassword.Text.Length;

                ShowPassword.ToolTip="Скрыть пароль";
                // Resource references let the eye colours follow a theme switch. The revealed
                // state uses WarningBrush and the hidden state uses AccentHoverBrush.
                EyeOutline.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,"WarningBrush");
                EyePupil.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,"WarningBrush");
                EyeSlash.Visibility=Visibility.Visible;
                return;
            }

            Password.Password=VisiblePassword.Text;
            VisiblePassword.Visibility=Visibility.Collapsed;
            Password.Visibility=Visibility.Visible;
            Password.Focus();

            ShowPassword.ToolTip="Показать пароль";
            EyeOutline.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,"AccentHoverBrush");
            EyePupil.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,"AccentHoverBrush");
            EyeSlash.Visibility=Visibility.Collapsed;
        }

        private async Task TryLoginAsync()
        {
            if(loginInProgress)
            {
                return;
            }

            // The password is read from the visible box, because the hidden one is only brought up
            // to date at the next toggle.
            string password=passwordShown ? VisiblePassword.Text : Password.Password;
            // Text typed into the editable selector wins over the bound name, and the result is
            // trimmed; for example, " user1 " becomes "user1".
            viewModel.UserName=(UserSelector.Text ?? viewModel.UserName ?? string.Empty).Trim();
            if(string.IsNullOrWhiteSpace(viewModel.UserName))
            {
                viewModel.SetError("Введите логин.");
                return;
            }

            if(string.IsNullOrWhiteSpace(password))
            {
                viewModel.SetError("Введите пароль.");
                return;
            }

            loginInProgress=true;
            LoginButton.IsEnabled=false;
            LoginButton.Content="Подключение…";
            try
            {
                string serverBaseUrl=WindowsDpapiBraverioServerCredentialStore.ConfiguredUrl;

                using(var timeout=new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    BraverioServerConnectionResult result=
                        await serverClient.LoginAsync(serverBaseUrl,viewModel.UserName,password,timeout.Token);

                    // A server success signs in with the server's credentials plus the typed
                    // password, then saves those credentials. Unauthorized or Forbidden clears the
                    // session and stops with no local fallback, so the server's rejection cannot
                    // be bypassed offline. Any other failure logs a warning and tries the local
                    // check.
                    if(result.IsSuccess && result.Credentials!=null)
                    {
                        // If the view model refuses the server credentials, the window stays open
                        // and finally re-enables the button.
                        if(!viewModel.SignInFromServer(result.Credentials,password))
                        {
                            return;
                        }
                        serverCredentialStore.Save(result.Credentials);
                    }
                    else if(result.State==BraverioServerConnectionState.Unauthorized ||
                            result.State==BraverioServerConnectionState.Forbidden)
                    {
                        viewModel.ClearSession();
                        viewModel.SetError("Сервер не подтвердил эту учётную запись. Проверьте пароль или обратитесь к главному администратору.");
                        return;
                    }
                    else
                    {
                        AppLog.Warning("Server sign-in is temporarily unavailable: "+result.Message);
                        // Keep fieldwork possible on machines whose enrollment was
                        // completed earlier, but still verify that this is that account.
                        if(!viewModel.SignIn(password))
                        {
                            viewModel.SetError(result.Message+". Локальный вход также не выполнен.");
                            return;
                        }
                    }
                }

                // Store the password only after a successful sign-in. Windows also
                // scopes the encrypted blob to the current account.
                try
                {
                    // With Remember password unticked, any password stored earlier is deleted, so
                    // unticking takes effect at the next successful sign-in.
                    if(viewModel.RememberPassword)
                    {
                        credentialStore.Save(viewModel.UserName,password);
                    }
                    else
                    {
                        credentialStore.Delete();
                    }
                }
                catch(Exception credentialException)
                {
                    // A failure to store the password is reported, but it does not undo the
                    // sign-in, and the window still closes.
                    AppDialogWindow.ShowMessage(
                        this,
                        "Пароль не сохранён",
                        "Вход выполнен, но Windows не позволила сохранить пароль.\n\n"+credentialException.Message,
                        AppDialogKind.Warning);
                }

                // Both boxes are cleared before closing so the typed password does not stay in the
                // controls.
                Password.Clear();
                VisiblePassword.Clear();
                password=null;
                // DialogResult true is what the caller of ShowDialog receives on success.
                DialogResult=true;
                Close();
            }
            catch(OperationCanceledException)
            {
                // After the 12-second timeout, the local check decides the outcome. Unlike the
                // success path, this path neither saves nor deletes the remembered password.
                AppLog.Warning("Server sign-in timed out; continuing in offline mode");
                if(!viewModel.SignIn(password))
                {
                    viewModel.SetError("Сервер не ответил, а локальная копия этой учётной записи отсутствует.");
                    return;
                }
                DialogResult=true;
                Close();
            }
            catch(Exception exception)
            {
                // Any other exception raised inside the try block, such as a network failure, gets
                // the same local fallback with a different message.
                AppLog.Warning("Automatic server sign-in failed; continuing in offline mode",exception);
                if(!viewModel.SignIn(password))
                {
                    viewModel.SetError("Нет связи с сервером, а локальный вход не выполнен.");
                    return;
                }
                DialogResult=true;
                Close();
            }
            finally
            {
                // Finally also runs after the early returns, so every failed attempt re-enables
                // the button and restores its caption.
                loginInProgress=false;
                if(LoginButton!=null)
                {
                    LoginButton.IsEnabled=true;
                    LoginButton.Content="⇥  Войти";
                }
            }
        }
    }
}
