/*
 * Backs the first-run form that creates the initial administrator and then signs in with the new
 * account, exposing the resulting session and any error text.
 */
using Braverio.Identity;

namespace BraveRio.Desktop;

internal sealed class FirstRunViewModel : ViewModelBase
{
    private readonly IIdentityService identity;
    private string fullName = "Администратор";
    private string userName = "Admin";
    private string? error;

    public FirstRunViewModel(IIdentityService service)
    {
        identity = service;
    }

    public string FullName
    {
        get => fullName;
        set => Set(ref fullName, value);
    }

    public string UserName
    {
        get => userName;
        set => Set(ref userName, value);
    }

    public string? Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    public UserSession? Session { get; private set; }

    public bool Create(string password, string confirmation)
    {
        try
        {
            // The previous error is cleared before each attempt. Mismatched passwords, creation
            // failures and sign-in failures all end in the catch, which shows the message and
            // returns false.
            Error = "";
            if (password != confirmation)
            {
                throw new ArgumentException("Пароли не совпадают.");
            }

            // The account is created under the entered name and login, and the sign-in below
            // uses that same login.
            identity.CreateInitialAdministrator(FullName, UserName, password);
            // Session is set only when sign-in succeeds.
            Session = identity.SignIn(UserName, password);
            return true;
        }
        catch (Exception exception)
        {
            Error = exception.Message;
            return false;
        }
    }
}
