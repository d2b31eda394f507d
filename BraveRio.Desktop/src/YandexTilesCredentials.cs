using System.Text.Json.Serialization;

namespace BraveRio.Desktop;

internal sealed class YandexTilesCredentials
{
    public string? ApiKey { get; set; }
    public DateTime? VerifiedAt { get; set; }
    [JsonIgnore] public bool FromEnvironment { get; set; }
    [JsonIgnore] public bool IsComplete => !string.IsNullOrWhiteSpace(ApiKey);
    /// <summary>
    /// Tells only whether a key is there and how long it is; no character of it is shown.
    /// </summary>
    [JsonIgnore] public string MaskedKey => string.IsNullOrWhiteSpace(ApiKey) ? "Ключ не задан" : "Ключ: " + new string('•', 8) + " (" + ApiKey.Length + " симв.)";
}

/// <summary>
/// Key storage: load, save and delete, plus whether a protected key is present.
/// </summary>
internal interface IYandexTilesCredentialStore { YandexTilesCredentials? Load(); void Save(YandexTilesCredentials credentials); void Delete(); bool HasProtectedCredentials { get; } }

internal enum YandexTilesConnectionState { Connected, NotConfigured, InvalidKey, LimitExceeded, ServiceUnavailable, NetworkError }

internal sealed class YandexTilesConnectionResult
{
    public YandexTilesConnectionState State { get; set; }
    public string Message { get; set; } = "";
    public bool IsSuccess => State == YandexTilesConnectionState.Connected;
}

/// <summary>
/// Keeps the Tiles API key protected with Windows DPAPI for the current user; a key given in
/// BRAVERIO_YANDEX_TILES_API_KEY wins and leaves the file untouched.
/// </summary>
internal sealed class WindowsDpapiYandexTilesCredentialStore : IYandexTilesCredentialStore
{
    private readonly ProtectedJsonFile file;
    public WindowsDpapiYandexTilesCredentialStore() : this(null) { }
    public WindowsDpapiYandexTilesCredentialStore(string? path) => file = new ProtectedJsonFile(ProtectedJsonFile.Default("yandex-tiles.dat", path));
    public bool HasProtectedCredentials => file.Exists;
    public YandexTilesCredentials? Load() =>
        Environment.GetEnvironmentVariable("BRAVERIO_YANDEX_TILES_API_KEY") is { Length: > 0 } key && !string.IsNullOrWhiteSpace(key)
            ? new YandexTilesCredentials { ApiKey = key.Trim(), FromEnvironment = true }
            : file.Load<YandexTilesCredentials>();
    public void Save(YandexTilesCredentials credentials) => file.Save(credentials ?? throw new ArgumentNullException(nameof(credentials)));
    public void Delete() => file.Delete();
}
