using Braverio.Identity;

namespace BraveRio.Desktop;

internal sealed class LoginViewModel : ViewModelBase
{
    private readonly IIdentityService identity;
    private string userName;
    private bool rememberPassword;
    private string? error;

    public LoginViewModel(IIdentityService service, string? rememberedUserName)
    {
        identity = service;
        userName = rememberedUserName ?? "";
    }

    public string UserName
    {
        get => userName;
        set => Set(ref userName, value ?? "");
    }

    public bool RememberPassword
    {
        get => rememberPassword;
        set => Set(ref rememberPassword, value);
    }

    public string? Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    public UserSession? Session { get; private set; }

    public void SetError(string message) => Error = message;

    public void ClearSession() => Session = null;

    public bool SignIn(string password) => Try(() => identity.SignIn(UserName, password));

    /// <summary>
    /// Caches the server account with the password, so the same login works later offline.
    /// </summary>
    public bool SignInFromServer(BraverioServerCredentials credentials, string password) =>
        Try(() => identity.SignInFromServer(credentials.UserId!, credentials.Login ?? UserName, credentials.FullName!, LocalRole(credentials.Role), password, credentials.Department));

    public bool SignInFromServerProfile(BraverioServerCredentials credentials) =>
        Try(() => identity.SignInFromServerProfile(credentials.UserId!, credentials.Login!, credentials.FullName!, LocalRole(credentials.Role), credentials.Department));

    /// <summary>
    /// The server names roles in snake_case ("senior_appraiser"); the local store knows only the
    /// SystemRoles ids, and an unknown role stays the least privileged one.
    /// </summary>
    internal static string LocalRole(string? serverRole) => (serverRole ?? "").Replace("_", "").Trim().ToLowerInvariant() switch
    {
        "chiefadministrator" => SystemRoles.ChiefAdministrator,
        "administrator" => SystemRoles.Administrator,
        "director" => SystemRoles.Director,
        "manager" => SystemRoles.Manager,
        "seniorappraiser" => SystemRoles.SeniorAppraiser,
        _ => SystemRoles.Appraiser
    };

    /// <summary>
    /// The server's name of a local role, for accounts created or edited here.
    /// </summary>
    internal static string ServerRole(string? localRole) => LocalRole(localRole) switch
    {
        SystemRoles.ChiefAdministrator => "chief_administrator",
        SystemRoles.SeniorAppraiser => "senior_appraiser",
        var role => role.ToLowerInvariant()
    };

    private bool Try(Func<UserSession> signIn)
    {
        try
        {
            Error = "";
            Session = signIn();
            return true;
        }
        catch (Exception exception)
        {
            // A refused sign-in becomes the bound Error text and leaves no session behind.
            Session = null;
            Error = exception.Message;
            return false;
        }
    }
}
