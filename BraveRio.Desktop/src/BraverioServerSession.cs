/*
 * Holds the signed-in server session and the small data shapes exchanged with the server, and
 * keeps the session and a remembered login on disk. ProtectedJsonFile serialises a value to JSON
 * and encrypts it with DPAPI under the current Windows user, so only that user can read it back.
 * Each of the two credential stores wraps one such file, kept in the local application data folder
 * unless a path is given. StoredSession is how the rest of the program gets a usable session or
 * null. NormalizeUrl produces the base URL that request paths are appended to.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braverio.Core;
using Braverio.Infrastructure;

namespace BraveRio.Desktop;

/// <summary>
/// A signed-in session with Компас оценка Server: where it is, who signed in and the Bearer token
/// with its expiry.
/// </summary>
internal sealed class BraverioServerCredentials
{
    public string? BaseUrl { get; set; }
    public string? Login { get; set; }
    public string? UserId { get; set; }
    public string? AccessToken { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? FullName { get; set; }
    public string? Role { get; set; }
    public string? Department { get; set; }
    public DateTime? VerifiedAt { get; set; }
    /// <summary>
    /// A connection needs both a base URL and a token. IsUsable also demands an expiry in the
    /// future, compared in UTC, so a session whose ExpiresAt was never set is never usable.
    /// </summary>
    [JsonIgnore] public bool HasConnection => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(AccessToken);
    [JsonIgnore] public bool IsUsable => HasConnection && ExpiresAt > DateTimeOffset.UtcNow;
}

internal enum BraverioServerConnectionState { Connected, NotConfigured, Unauthorized, Forbidden, LimitExceeded, ServiceUnavailable, NetworkError }

internal sealed class BraverioServerConnectionResult
{
    public BraverioServerConnectionState State { get; set; }
    public string Message { get; set; } = "";
    public BraverioServerCredentials? Credentials { get; set; }
    /// <summary>
    /// Only Connected counts as success. Every other state carries a message for the user.
    /// </summary>
    public bool IsSuccess => State == BraverioServerConnectionState.Connected;
}

internal sealed class ServerClientConfiguration { public bool ServerManaged { get; set; } public bool RestAppReady { get; set; } }
internal sealed class ServerMapTile { public byte[] Bytes { get; set; } = []; public string ContentType { get; set; } = "image/png"; }
internal sealed class ServerMarketListingPage { public List<MarketProperty>? Items { get; set; } public long Total { get; set; } public bool HasMore { get; set; } public DateTimeOffset? UpdatedAt { get; set; } }
internal sealed class ServerMarketImportError { public int Index { get; set; } public string? Message { get; set; } }
internal sealed class ServerMarketImportResponse { public int Received { get; set; } public int Inserted { get; set; } public int Updated { get; set; } public int Unchanged { get; set; } public int Rejected { get; set; } public List<ServerMarketImportError>? Errors { get; set; } }

/// <summary>
/// One changed record exchanged with the server: a request case, with its card when the server
/// created both.
/// </summary>
internal sealed class ServerSyncChange
{
    /// <summary>
    /// Defaults to a valuation case. Case and Assessment are null when the change does not carry
    /// them.
    /// </summary>
    public string EntityType { get; set; } = "valuation_case";
    public string EntityId { get; set; } = "";
    public long Version { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public ValuationCase? Case { get; set; }
    public Assessment? Assessment { get; set; }
}
internal sealed class ServerPushResponse { public int Accepted { get; set; } public int Conflicts { get; set; } }
internal sealed class ServerPullResponse { public List<ServerSyncChange>? Changes { get; set; } public DateTimeOffset ServerTime { get; set; } public bool HasMore { get; set; } }
/// <summary>
/// The contact list shows the full name, or the id when there is none, plus the unread count in
/// parentheses when above zero, e.g. 3 unread gives "Name (3)".
/// </summary>
internal sealed class ServerChatContact { public string Id { get; set; } = ""; public string? FullName { get; set; } public int UnreadCount { get; set; } public override string ToString() => (FullName ?? Id) + (UnreadCount > 0 ? " (" + UnreadCount + ")" : ""); }
internal sealed class ServerChatMessage { public long Id { get; set; } public string? SenderId { get; set; } public string? SenderName { get; set; } public string Body { get; set; } = ""; public DateTimeOffset SentAt { get; set; } }
internal sealed class ServerNotification { public long Id { get; set; } public string? Kind { get; set; } public string? Title { get; set; } public string? Message { get; set; } public DateTimeOffset CreatedAt { get; set; } public bool IsRead { get; set; } }
internal sealed class ServerAccessKeyInfo { public string KeyId { get; set; } = ""; public string Token { get; set; } = ""; public string? Login { get; set; } public string? FullName { get; set; } public DateTimeOffset IssuedAt { get; set; } public DateTimeOffset ExpiresAt { get; set; } }
internal sealed class ServerChatRestriction
{
    public string SenderUserId { get; set; } = "";
    public string? SenderName { get; set; }
    public string RecipientUserId { get; set; } = "";
    public string? RecipientName { get; set; }
    public bool Blocked { get; set; }
    /// <summary>
    /// Shown as sender → recipient with the blocked or allowed state appended. Ids stand in where
    /// names are missing.
    /// </summary>
    public override string ToString() => (SenderName ?? SenderUserId) + " → " + (RecipientName ?? RecipientUserId) + (Blocked ? " · запрещено" : " · разрешено");
}
internal sealed class ServerUserInfo { public string Id { get; set; } = ""; public string? Login { get; set; } public string? FullName { get; set; } public string? Role { get; set; } public bool Active { get; set; } }

/// <summary>
/// A small JSON file protected with Windows DPAPI for the current user, so nothing in it stands
/// readable on disk.
/// </summary>
internal sealed class ProtectedJsonFile(string path)
{
    public string Path { get; } = path;
    public bool Exists => File.Exists(Path);
    /// <summary>
    /// Returns null when the file is absent. A file that cannot be decrypted or parsed throws;
    /// StoredSession turns that into null.
    /// </summary>
    public T? Load<T>() where T : class => File.Exists(Path) ? JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(Path), null, DataProtectionScope.CurrentUser)) : null;
    public void Save<T>(T value)
    {
        // The full path is resolved first so that a bare relative file name still yields a
        // directory to create.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        // Overwrites the whole file on every save. No extra entropy is passed, so the current-user
        // scope alone protects the file.
        File.WriteAllBytes(Path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser));
    }
    public void Delete() { if (File.Exists(Path)) File.Delete(Path); }
    /// <summary>
    /// A blank path means the file name under a BraveRio folder in the per-user local application
    /// data folder.
    /// </summary>
    public static string Default(string fileName, string? path) => string.IsNullOrWhiteSpace(path) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", fileName) : path;
}

internal sealed class WindowsDpapiBraverioServerCredentialStore
{
    private readonly ProtectedJsonFile file;
    public WindowsDpapiBraverioServerCredentialStore() : this(null) { }
    public WindowsDpapiBraverioServerCredentialStore(string? path) => file = new ProtectedJsonFile(ProtectedJsonFile.Default("server.dat", path));
    public BraverioServerCredentials? Load() => file.Load<BraverioServerCredentials>();
    /// <summary>
    /// Null credentials throw instead of writing a file that holds null.
    /// </summary>
    public void Save(BraverioServerCredentials credentials) => file.Save(credentials ?? throw new ArgumentNullException(nameof(credentials)));
    public void Delete() => file.Delete();

    /// <summary>
    /// The stored session when it is still usable, else null; a damaged store counts as none.
    /// </summary>
    public static BraverioServerCredentials? StoredSession()
    {
        // Expired sessions come back as null, just like missing ones, so callers never receive an
        // expired token. Any read failure is logged as a warning and also yields null.
        try { return new WindowsDpapiBraverioServerCredentialStore().Load() is { IsUsable: true } credentials ? credentials : null; }
        catch (Exception exception) { AppLog.Warning("The server session could not be read", exception); return null; }
    }

    /// <summary>
    /// The server the program signs in to: BRAVERIO_SERVER_URL, which App fills from the
    /// configuration unless the environment already set it.
    /// </summary>
    public static string? ConfiguredUrl => Environment.GetEnvironmentVariable("BRAVERIO_SERVER_URL") is { Length: > 0 } url ? url : BraverioConfiguration.Current.Server?.BaseUrl;

    /// <summary>
    /// The canonical base URL: http or https, no query, no trailing slash.
    /// </summary>
    public static string NormalizeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) throw new ArgumentException("Адрес Компас оценка Server не указан.");
        // Rejects relative addresses, schemes other than http and https, and any query or
        // fragment.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Некорректный адрес Компас оценка Server: " + url.Trim());
        return (uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath).TrimEnd('/');
    }
}

internal sealed class RememberedLogin { public string UserName { get; set; } = ""; public string? Password { get; set; } }

internal sealed class WindowsDpapiLoginCredentialStore
{
    private readonly ProtectedJsonFile file;
    public WindowsDpapiLoginCredentialStore() : this(null) { }
    public WindowsDpapiLoginCredentialStore(string? path) => file = new ProtectedJsonFile(ProtectedJsonFile.Default("login.dat", path));
    public RememberedLogin? Load() => file.Load<RememberedLogin>();
    /// <summary>
    /// The password is stored together with the user name, and Load returns both as saved.
    /// </summary>
    public void Save(string userName, string password) => file.Save(new RememberedLogin { UserName = userName, Password = password });
    public void Delete() => file.Delete();
}
