/*
 * Connects the market search to the Rest-App service for Avito and CIAN listings. A provider loads
 * credentials from its store, and when the provider is disabled or not set up it returns a status
 * without sending any request. Otherwise it asks RestAppApiClient for offers. The client builds a
 * GET URL that carries the login and token, maps HTTP codes and the JSON envelope to a
 * RestAppApiException with a RestAppConnectionState, and turns each listing into a MarketProperty.
 * The provider converts those exceptions into a ProviderStatus and an error message, while
 * WindowsDpapiRestAppCredentialStore lets environment variables override a per-user encrypted
 * file.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using Braverio.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
namespace Braverio.Sources
{
    /// <summary>
    /// Outcomes of a connection check, from a working connection to the different kinds of failure.
    /// </summary>
    public enum RestAppConnectionState { Connected, NotConfigured, InvalidCredentials, AccessDenied, LimitExceeded, ServiceUnavailable, NetworkError, InvalidResponse }
    /// <summary>
    /// Credential storage: load, save and delete, plus whether protected credentials are present.
    /// </summary>
    public interface IRestAppCredentialStore { RestAppCredentials Load(); void Save(RestAppCredentials credentials); void Delete(); bool HasProtectedCredentials { get; } }
    public sealed class RestAppCredentials
    {
        public string? Login { get; set; }
        public string? Token { get; set; }
        public DateTime? VerifiedAt { get; set; }
        public string? AccountSummary { get; set; }
        /// <summary>
        /// The JsonIgnore flags keep FromEnvironment and the computed members out of the JSON that
        /// the store encrypts and writes.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public bool FromEnvironment { get; set; }
        /// <summary>
        /// Complete means both login and token hold non-blank text; every request path checks this
        /// first.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public bool IsComplete => !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrWhiteSpace(Token);
        /// <summary>
        /// Tells only whether a token is there and how long it is; no character of it is shown.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public string MaskedToken => string.IsNullOrWhiteSpace(Token) ? "API Token не задан" : "API Token: " + new string('•', 8) + " (" + Token.Length + " симв.)";
    }
    public sealed class RestAppConnectionResult { public RestAppConnectionState State { get; set; } public string Message { get; set; } = ""; public string? AccountSummary { get; set; } public bool IsSuccess => State == RestAppConnectionState.Connected; }
    public sealed class RestAppApiException : Exception { public RestAppApiException(RestAppConnectionState state, string message) : base(message) { State = state; } public RestAppConnectionState State { get; } }
    /// <summary>
    /// Rest-App HTTP API: GET requests that carry the login and token as query parameters and
    /// answer {"status":"ok","data":…}. Avito offers are under /api/ads, CIAN offers under
    /// /api-cian/ads, the account under /api/info.
    /// </summary>
    public sealed class RestAppApiClient
    {
        /// <summary>
        /// One HttpClient is shared by every client made with the parameterless constructor; its
        /// 60-second timeout surfaces as a TaskCanceledException that GetAsync reports as a network
        /// error.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly HttpClient http; private readonly string baseUrl;
        public RestAppApiClient() : this(SharedClient, null) { }
        public RestAppApiClient(HttpClient httpClient, string? baseUrl)
        {
            http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // The base address comes from the argument, then from BRAVERIO_RESTAPP_BASE_URL, then
            // from the built-in default; trailing slashes are removed so that paths starting with
            // / join with exactly one slash.
            var configured = string.IsNullOrWhiteSpace(baseUrl) ? Environment.GetEnvironmentVariable("BRAVERIO_RESTAPP_BASE_URL") : baseUrl;
            this.baseUrl = (string.IsNullOrWhiteSpace(configured) ? "https://rest-app.net" : configured.Trim()).TrimEnd('/');
        }
        public async Task<RestAppConnectionResult> CheckConnectionAsync(RestAppCredentials credentials, CancellationToken cancellationToken = default)
        {
            if (credentials == null || !credentials.IsComplete) return new RestAppConnectionResult { State = RestAppConnectionState.NotConfigured, Message = "Rest-App не настроен" };
            // Only API failures are turned into a result; cancellation and other exception types
            // still throw to the caller.
            try
            {
                // /api/info is called with no extra parameters, because GetAsync adds the login
                // and token itself.
                var data = await GetAsync("/api/info", credentials, new Dictionary<string, string?>(), cancellationToken).ConfigureAwait(false);
                var user = Text(data, "user"); var limit = Text(data, "limit");
                // The summary is the user value, followed by " · лимит " and the limit when one is
                // given, so user "demo" with limit 500 gives "demo · лимит 500"; without a user
                // there is no summary even if a limit is present.
                return new RestAppConnectionResult { State = RestAppConnectionState.Connected, Message = "Rest-App подключён", AccountSummary = string.IsNullOrWhiteSpace(user) ? null : user + (string.IsNullOrWhiteSpace(limit) ? "" : " · лимит " + limit) };
            }
            catch (RestAppApiException exception) { return new RestAppConnectionResult { State = exception.State, Message = exception.Message }; }
        }
        public Task<IList<MarketProperty>> SearchAvitoAsync(RestAppCredentials credentials, PropertySearchRequest request, CancellationToken cancellationToken = default) => SearchAsync("/api/ads", "Авито", credentials, request, cancellationToken);
        public Task<IList<MarketProperty>> SearchCianAsync(RestAppCredentials credentials, PropertySearchRequest request, CancellationToken cancellationToken = default) => SearchAsync("/api-cian/ads", "ЦИАН", credentials, request, cancellationToken);
        private async Task<IList<MarketProperty>> SearchAsync(string path, string source, RestAppCredentials credentials, PropertySearchRequest request, CancellationToken cancellationToken)
        {
            // Blank values are dropped when GetAsync builds the URL, so unset filters send no
            // parameter. Numbers use the invariant culture with at most two decimals, so a
            // longitude of 37.6173 is sent as 37.62, and radius is sent only when it is above
            // zero.
            var query = new Dictionary<string, string?>
            {
                ["q"] = request.Location, ["region"] = request.Region, ["category"] = request.PropertyType, ["deal"] = request.DealType,
                ["area_min"] = Number(request.MinimumArea), ["area_max"] = Number(request.MaximumArea), ["price_max"] = request.MaximumPrice?.ToString(CultureInfo.InvariantCulture),
                ["lat"] = Number(request.Latitude), ["lng"] = Number(request.Longitude), ["radius"] = request.RadiusKm > 0 ? Number(request.RadiusKm) : null
            };
            var data = await GetAsync(path, credentials, query, cancellationToken).ConfigureAwait(false);
            // data must be an array here; an object or scalar under data is reported as an unknown
            // format.
            if (data.ValueKind != JsonValueKind.Array) throw new RestAppApiException(RestAppConnectionState.InvalidResponse, "Rest-App вернул ответ неизвестного формата.");
            var offers = new List<MarketProperty>();
            foreach (var item in data.EnumerateArray())
            {
                // Array entries that are not objects are skipped without error.
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Each offer gets the source name passed in, and its id prefers avito_id with a
                // fallback to id. PropertyType comes from the request rather than the answer. The
                // price is rounded to a whole number, so 1499999.6 becomes 1500000 and a missing
                // price becomes 0. A missing or unparsable time becomes today's date, and
                // RawPayload keeps the listing's JSON as received.
                offers.Add(new MarketProperty
                {
                    Source = source, SourceId = Text(item, "avito_id") ?? Text(item, "id"), Url = Text(item, "url"), Title = Text(item, "title"),
                    PropertyType = request.PropertyType, OfferPrice = (long)Math.Round(Double(item, "price")), City = Text(item, "city"), Address = Text(item, "address"),
                    Area = Double(item, "area"), Description = Text(item, "description"), Latitude = Double(item, "lat"), Longitude = Double(item, "lng"),
                    PublishedAt = DateTime.TryParse(Text(item, "time"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var published) ? published : DateTime.Today,
                    CollectedAt = DateTime.Now, RawPayload = item.GetRawText()
                });
            }
            return offers;
        }
        private async Task<JsonElement> GetAsync(string path, RestAppCredentials credentials, IDictionary<string, string?> query, CancellationToken cancellationToken)
        {
            // Checked again here because the search methods reach this point without the check
            // that CheckConnectionAsync makes.
            if (credentials == null || !credentials.IsComplete) throw new RestAppApiException(RestAppConnectionState.NotConfigured, "Rest-App не настроен: укажите Login и API Token.");
            // The login and token, trimmed, are written into the caller's dictionary, so each call
            // passes a fresh one.
            query["login"] = credentials.Login!.Trim(); query["token"] = credentials.Token!.Trim();
            // Values are URL-encoded with UrlEncoder.Default and keys are written as they are;
            // entries with null or blank values are left out of the query.
            var url = baseUrl + path + "?" + string.Join("&", query.Where(x => !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Key + "=" + UrlEncoder.Default.Encode(x.Value!)));
            using var message = new HttpRequestMessage(HttpMethod.Get, url);
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            HttpResponseMessage response;
            // A connection failure becomes NetworkError. A TaskCanceledException while the
            // caller's token is not cancelled comes from the HttpClient timeout and also becomes
            // NetworkError, while a cancelled token lets the exception pass unchanged.
            try { response = await http.SendAsync(message, cancellationToken).ConfigureAwait(false); }
            catch (HttpRequestException exception) { throw new RestAppApiException(RestAppConnectionState.NetworkError, "Нет связи с Rest-App: " + exception.Message); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new RestAppApiException(RestAppConnectionState.NetworkError, "Rest-App не ответил вовремя."); }
            using (response)
            {
                // Status codes are checked from most specific to most general: 401, 403 and 429
                // get their own states, every 5xx is ServiceUnavailable, and any other non-success
                // code, such as 404, is InvalidResponse.
                var code = (int)response.StatusCode;
                if (code == 401) throw new RestAppApiException(RestAppConnectionState.InvalidCredentials, "Неверный Login или API Token Rest-App.");
                if (code == 403) throw new RestAppApiException(RestAppConnectionState.AccessDenied, "Rest-App отказал в доступе к этому разделу API.");
                if (code == 429) throw new RestAppApiException(RestAppConnectionState.LimitExceeded, "Исчерпан лимит запросов Rest-App.");
                if (code >= 500) throw new RestAppApiException(RestAppConnectionState.ServiceUnavailable, "Сервис Rest-App временно недоступен (HTTP " + code + ").");
                if (!response.IsSuccessStatusCode) throw new RestAppApiException(RestAppConnectionState.InvalidResponse, "Rest-App ответил HTTP " + code + ".");
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                JsonElement root;
                // The root is cloned because the JsonDocument is disposed when this statement
                // ends, and an uncloned element would refer to released memory.
                try { using var document = JsonDocument.Parse(body); root = document.RootElement.Clone(); }
                catch (JsonException) { throw new RestAppApiException(RestAppConnectionState.InvalidResponse, "Rest-App вернул некорректный JSON."); }
                if (root.ValueKind != JsonValueKind.Object) throw new RestAppApiException(RestAppConnectionState.InvalidResponse, "Rest-App вернул ответ неизвестного формата.");
                // The envelope must be an object whose status is "ok" in any letter case;
                // otherwise the message comes from error, then message, then a generic text.
                if (!string.Equals(Text(root, "status"), "ok", StringComparison.OrdinalIgnoreCase))
                    throw new RestAppApiException(RestAppConnectionState.InvalidResponse, "Rest-App: " + (Text(root, "error") ?? Text(root, "message") ?? "запрос не выполнен."));
                return Find(root, "data", out var data) ? data : throw new RestAppApiException(RestAppConnectionState.InvalidResponse, "В ответе Rest-App нет данных.");
            }
        }
        /// <summary>
        /// Formats with up to two decimals and no group separator in the invariant culture: 50
        /// gives "50" and 0.126 gives "0.13"; null stays null, so the parameter is dropped.
        /// </summary>
        private static string? Number(double? value) => value?.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Field names are matched without regard to case, as the two APIs spell "id" differently.
        /// </summary>
        private static bool Find(JsonElement item, string name, out JsonElement value)
        {
            value = default;
            if (item.ValueKind != JsonValueKind.Object) return false;
            // Linear scan in which the first property whose name matches ignoring case wins, so
            // names differing only in case resolve to the earlier one.
            foreach (var property in item.EnumerateObject()) if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) { value = property.Value; return true; }
            return false;
        }
        /// <summary>
        /// Missing and JSON null give null, a string gives its text without quotes, and any other
        /// kind gives its raw JSON, so the number 1500 becomes "1500" and true becomes "true".
        /// </summary>
        private static string? Text(JsonElement item, string name) => !Find(item, name, out var value) || value.ValueKind == JsonValueKind.Null ? null : value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        private static double Double(JsonElement item, string name)
        {
            if (!Find(item, name, out var value)) return 0;
            if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
            // Strings are accepted after removing spaces and turning a comma into a dot, so "1
            // 250,5" gives 1250.5; anything missing, unparsable or of another kind gives 0.
            return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString()!.Replace(" ", "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }
    }
    /// <summary>
    /// A Rest-App listing source; missing credentials or a failed request come back as the
    /// result's status and error message, not as an exception.
    /// </summary>
    public abstract class RestAppMarketProvider : IMarketDataProvider
    {
        private readonly IRestAppCredentialStore credentialStore; protected readonly RestAppApiClient Client;
        /// <summary>
        /// Every provider starts enabled, and the credential store and client are both required.
        /// </summary>
        protected RestAppMarketProvider(string name, IRestAppCredentialStore credentialStore, RestAppApiClient client) { Name = name; this.credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore)); Client = client ?? throw new ArgumentNullException(nameof(client)); IsEnabled = true; }
        public string Name { get; }
        public bool IsEnabled { get; set; }
        protected abstract Task<IList<MarketProperty>> SearchOffersAsync(RestAppCredentials credentials, PropertySearchRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// A store that throws while loading is reported as an Error status instead of an
        /// exception.
        /// </summary>
        public Task<ProviderStatus> CheckStatusAsync() { RestAppCredentials? credentials; try { credentials = credentialStore.Load(); } catch (Exception exception) { return Task.FromResult(Status(ProviderState.Error, exception.Message)); } return Task.FromResult(StatusFor(credentials)); }
        public async Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress>? progress, CancellationToken cancellationToken)
        {
            RestAppCredentials? credentials;
            // Credentials are loaded on every search, so changes to the store or the environment
            // take effect without recreating the provider.
            try { credentials = credentialStore.Load(); } catch (Exception exception) { return new SearchResult { ProviderName = Name, Status = Status(ProviderState.Error, exception.Message), ErrorMessage = exception.Message }; }
            var status = StatusFor(credentials);
            // A disabled provider or incomplete credentials return here, before any progress
            // report or request, with the status message as the error.
            if (status.State != ProviderState.Ready) return new SearchResult { ProviderName = Name, Status = status, ErrorMessage = status.Message };
            progress?.Report(new SourceProgress { Source = Name, Status = "Запрос к Rest-App" });
            try
            {
                var offers = await SearchOffersAsync(credentials!, request, cancellationToken).ConfigureAwait(false);
                progress?.Report(new SourceProgress { Source = Name, Processed = offers.Count, Total = offers.Count, Status = "Готово" });
                return new SearchResult { ProviderName = Name, Status = status, Offers = offers };
            }
            catch (RestAppApiException exception)
            {
                // LimitExceeded maps to Limited, ServiceUnavailable and NetworkError map to
                // Unavailable, and every other API state, including InvalidCredentials and
                // InvalidResponse, maps to Error. Exceptions of other types are not caught here
                // and reach the caller.
                var state = exception.State == RestAppConnectionState.LimitExceeded ? ProviderState.Limited : exception.State == RestAppConnectionState.ServiceUnavailable || exception.State == RestAppConnectionState.NetworkError ? ProviderState.Unavailable : ProviderState.Error;
                return new SearchResult { ProviderName = Name, Status = Status(state, exception.Message), ErrorMessage = exception.Message };
            }
        }
        /// <summary>
        /// Disabled is checked before the credentials, so a disabled provider reports Disabled even
        /// when it is not configured.
        /// </summary>
        private ProviderStatus StatusFor(RestAppCredentials? credentials) => !IsEnabled ? Status(ProviderState.Disabled, "Источник выключен") : credentials == null || !credentials.IsComplete ? Status(ProviderState.Unavailable, "Rest-App не настроен: укажите Login и API Token.") : Status(ProviderState.Ready, "Rest-App подключён");
        /// <summary>
        /// SupportsMarketSearch is true only for Ready, and CheckedAt is local time.
        /// </summary>
        private ProviderStatus Status(ProviderState state, string message) => new ProviderStatus { ProviderName = Name, State = state, Message = message, SupportsMarketSearch = state == ProviderState.Ready, CheckedAt = DateTime.Now };
    }
    public sealed class RestAppAvitoProvider : RestAppMarketProvider
    {
        public RestAppAvitoProvider(IRestAppCredentialStore credentialStore, RestAppApiClient client) : base("Авито", credentialStore, client) { }
        /// <summary>
        /// Uses the client's /api/ads endpoint; the provider name equals the Source that the client
        /// stamps on each Avito offer.
        /// </summary>
        protected override Task<IList<MarketProperty>> SearchOffersAsync(RestAppCredentials credentials, PropertySearchRequest request, CancellationToken cancellationToken) => Client.SearchAvitoAsync(credentials, request, cancellationToken);
    }
    public sealed class RestAppCianProvider : RestAppMarketProvider
    {
        public RestAppCianProvider(IRestAppCredentialStore credentialStore, RestAppApiClient client) : base("ЦИАН", credentialStore, client) { }
        protected override Task<IList<MarketProperty>> SearchOffersAsync(RestAppCredentials credentials, PropertySearchRequest request, CancellationToken cancellationToken) => Client.SearchCianAsync(credentials, request, cancellationToken);
    }
    /// <summary>
    /// Keeps the credentials in a file protected with Windows DPAPI for the current user.
    /// Credentials given in BRAVERIO_RESTAPP_LOGIN and BRAVERIO_RESTAPP_TOKEN win and leave the
    /// file untouched.
    /// </summary>
    public sealed class WindowsDpapiRestAppCredentialStore : IRestAppCredentialStore
    {
        private readonly string path;
        public WindowsDpapiRestAppCredentialStore() : this(null) { }
        /// <summary>
        /// Without a path, the file lives under the user's local application data folder, in
        /// BraveRio/restapp.dat.
        /// </summary>
        public WindowsDpapiRestAppCredentialStore(string? path) { this.path = string.IsNullOrWhiteSpace(path) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", "restapp.dat") : path; }
        /// <summary>
        /// Reports only whether the file exists; credentials from the environment do not count.
        /// </summary>
        public bool HasProtectedCredentials => System.IO.File.Exists(path);
        public RestAppCredentials? Load()
        {
            var login = Environment.GetEnvironmentVariable("BRAVERIO_RESTAPP_LOGIN"); var token = Environment.GetEnvironmentVariable("BRAVERIO_RESTAPP_TOKEN");
            // Both variables must be non-blank to win; with only one of them set, the file is used
            // instead.
            if (!string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(token)) return new RestAppCredentials { Login = login.Trim(), Token = token.Trim(), FromEnvironment = true };
            // No file and no environment credentials give null, which the providers report as not
            // configured.
            if (!System.IO.File.Exists(path)) return null;
            // Decryption uses the current user's scope with no extra entropy, as Save does; a file
            // written by another user or a damaged file throws, and the providers report that as
            // an Error status.
            return JsonSerializer.Deserialize<RestAppCredentials>(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        }
        public void Save(RestAppCredentials credentials)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
            // The folder is created first so the first save on a machine succeeds; the file is
            // then replaced whole.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
            System.IO.File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(credentials), null, DataProtectionScope.CurrentUser));
        }
        public void Delete() { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
    }
}
