/*
 * Wraps the server's HTTP JSON API for the desktop app. The two sign-in methods and the session
 * check turn every handled outcome into a BraverioServerConnectionResult holding a state and a
 * user-facing message, and they do not throw for those cases. The remaining calls cover
 * configuration, map tiles, market data, sync, chat, notifications and user administration, and
 * they throw on failure. Every call shares one static HttpClient and one set of JSON options.
 * Credentials produced by a sign-in carry the base URL and bearer token. Later calls pass them
 * through Authorized, which builds the request, and then EnsureSuccessAsync, which turns non-2xx
 * statuses into exceptions.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braverio.Core;
using Braverio.Sources;

namespace BraveRio.Desktop;

/// <summary>Клиент сервера Braverio.</summary>
internal sealed class BraverioServerClient
{
    /// <summary>
    /// Shared for the whole process, so every request reuses one connection pool and the same
    /// timeout and User-Agent. The Authorization header is set on each HttpRequestMessage rather
    /// than on this client. That lets calls with different credentials run on it at the same time.
    /// </summary>
    internal static readonly HttpClient Client = CreateClient();

    /// <summary>
    /// Case-insensitive matching lets camelCase server properties bind to the PascalCase classes
    /// used here. Populate fills members that a target object already initializes instead of
    /// replacing them. Neither setting affects writing, and no naming policy is set. Typed payloads
    /// such as PropertySearchRequest therefore go out with their C# property names exactly as
    /// declared.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    /// <summary>
    /// Signs in with a login and password. Every HTTP status and every caught exception becomes a
    /// connection state plus a message. Only a 2xx body that contains both a user object and a
    /// non-blank token yields Connected credentials. Cancellation requested through the caller's
    /// token is not caught and still propagates as TaskCanceledException.
    /// </summary>
    public async Task<BraverioServerConnectionResult> LoginAsync(
        string baseUrl,
        string login,
        string password,
        CancellationToken cancellationToken)
    {
        try
        {
            // Runs inside the try block, so an ArgumentException raised while normalizing is
            // reported as NotConfigured with its own message. The normalized value is the one
            // later stored in the credentials.
            baseUrl = WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(baseUrl);
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                baseUrl + "/api/v1/auth/login");
            // The anonymous object serializes with its member names as written, giving a body like
            // {"login":"…","password":"…"}.
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { login, password }),
                Encoding.UTF8,
                "application/json");

            // Without ResponseHeadersRead, the whole body is buffered before SendAsync returns, so
            // the client's 15-second timeout covers the download too. A timeout surfaces as
            // TaskCanceledException while the caller's token is still not cancelled.
            using var response = await Client
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // Status checks run from most specific to most general. 401, 403 and 429 each get
            // their own state. Any code of 500 or above is ServiceUnavailable. Whatever else is
            // not 2xx, for example 400 or 404, falls to the last branch, which has the same state
            // but a different message.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return Result(BraverioServerConnectionState.Unauthorized, "Неверный логин или пароль");
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return Result(BraverioServerConnectionState.Forbidden, "Доступ к серверу запрещён");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return Result(BraverioServerConnectionState.LimitExceeded, "Слишком много попыток. Повторите позже");
            if ((int)response.StatusCode >= 500)
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Компас оценка Server временно недоступен");
            if (!response.IsSuccessStatusCode)
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер отклонил запрос");

            await using var stream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            // A body of literal JSON null deserializes to null and is caught by the check below.
            // Malformed JSON throws JsonException, which is handled by the last catch.
            var envelope = await JsonSerializer.DeserializeAsync<LoginEnvelope>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);

            // A 2xx body is accepted only if it has a user object and a non-blank token. ExpiresAt
            // is not inspected here, so an omitted value binds as default(DateTimeOffset).
            if (envelope?.User == null || string.IsNullOrWhiteSpace(envelope.AccessToken))
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер вернул неполный ответ");

            // Profile fields are taken from the server's answer, not from the typed login, so
            // Login holds whatever form the server returns. VerifiedAt records local time.
            var credentials = new BraverioServerCredentials
            {
                BaseUrl = baseUrl,
                Login = envelope.User.Login,
                UserId = envelope.User.Id,
                AccessToken = envelope.AccessToken,
                ExpiresAt = envelope.ExpiresAt,
                FullName = envelope.User.FullName,
                Role = envelope.User.Role,
                Department = envelope.User.Department,
                VerifiedAt = DateTime.Now
            };
            return new BraverioServerConnectionResult
            {
                State = BraverioServerConnectionState.Connected,
                Message = "Компас оценка Server подключён",
                Credentials = credentials
            };
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, which for HttpClient means the client
            // Timeout elapsed. A real cancellation fails this filter and propagates to the caller.
            return Result(BraverioServerConnectionState.NetworkError, "Превышено время ожидания сервера");
        }
        catch (HttpRequestException)
        {
            // Status codes are inspected above without EnsureSuccessStatusCode, so this branch
            // catches only transport failures such as an unresolvable host or a refused
            // connection.
            return Result(BraverioServerConnectionState.NetworkError, "Ошибка сети при подключении к серверу");
        }
        catch (ArgumentException ex)
        {
            // The exception's own message is shown as-is, so the text of whatever
            // ArgumentException arose reaches the user.
            return Result(BraverioServerConnectionState.NotConfigured, ex.Message);
        }
        catch (JsonException)
        {
            // Raised while reading the stream when the body is not valid JSON for LoginEnvelope.
            return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер вернул повреждённый ответ");
        }
    }


    /// <summary>Signs in with a personally assigned access key.
    /// Success does not imply administration; server roles remain authoritative.</summary>
    public async Task<BraverioServerConnectionResult> LoginWithAccessKeyAsync(
        string baseUrl,
        string keyId,
        string token,
        CancellationToken cancellationToken)
    {
        try
        {
            baseUrl = WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(baseUrl);
            // Follows the same flow as LoginAsync against the access-key endpoint. The body
            // carries keyId and token under exactly those names.
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/auth/access-key");
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { keyId, token }),
                Encoding.UTF8,
                "application/json");
            using var response = await Client
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return Result(BraverioServerConnectionState.Unauthorized, "Ключ доступа недействителен, отозван или просрочен");
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return Result(BraverioServerConnectionState.Forbidden, "Доступ по этому ключу запрещён");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return Result(BraverioServerConnectionState.LimitExceeded, "Слишком много попыток. Повторите позже");
            // There is no separate branch for 500 and above here. Any non-2xx status other than
            // 401, 403 and 429, including 500, gets the single message that the key was not
            // confirmed.
            if (!response.IsSuccessStatusCode)
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер не подтвердил ключ доступа");

            await using var stream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            var envelope = await JsonSerializer.DeserializeAsync<LoginEnvelope>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            // Uses the same completeness rule as the password sign-in, so both paths produce
            // credentials of identical shape.
            if (envelope?.User == null || string.IsNullOrWhiteSpace(envelope.AccessToken))
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер вернул неполный ответ");
            return new BraverioServerConnectionResult
            {
                State = BraverioServerConnectionState.Connected,
                Message = "Вход по ключу выполнен",
                Credentials = new BraverioServerCredentials
                {
                    BaseUrl = baseUrl,
                    Login = envelope.User.Login,
                    UserId = envelope.User.Id,
                    AccessToken = envelope.AccessToken,
                    ExpiresAt = envelope.ExpiresAt,
                    FullName = envelope.User.FullName,
                    Role = envelope.User.Role,
                    Department = envelope.User.Department,
                    VerifiedAt = DateTime.Now
                }
            };
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The same filter as in LoginAsync: only a client timeout lands here, not the caller's
            // own cancellation.
            return Result(BraverioServerConnectionState.NetworkError, "Превышено время ожидания сервера");
        }
        catch (HttpRequestException)
        {
            // Only the message differs from LoginAsync, naming the key check instead of the
            // connection.
            return Result(BraverioServerConnectionState.NetworkError, "Ошибка сети при проверке ключа доступа");
        }
        catch (ArgumentException ex)
        {
            return Result(BraverioServerConnectionState.NotConfigured, ex.Message);
        }
        catch (JsonException)
        {
            return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер вернул повреждённый ответ");
        }
    }

    /// <summary>
    /// Revalidates stored credentials against the users/me endpoint. On success it refreshes the
    /// profile fields and VerifiedAt on the credentials object it was given. The caller's instance
    /// is therefore changed in place and is also returned inside the result.
    /// </summary>
    public async Task<BraverioServerConnectionResult> CheckAsync(
        BraverioServerCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Both checks run before any network call. Missing connection data gives NotConfigured.
        // Credentials that have a connection but are not usable are reported as Unauthorized
        // without contacting the server.
        if (credentials == null || !credentials.HasConnection)
            return Result(BraverioServerConnectionState.NotConfigured, "Компас оценка Server не настроен");
        if (!credentials.IsUsable)
            return Result(BraverioServerConnectionState.Unauthorized, "Срок серверной сессии истёк. Выполните вход снова");

        try
        {
            // The request is built here rather than through Authorized. IsUsable was already
            // checked above, and the UnauthorizedAccessException that Authorized throws is not
            // among the exceptions this method catches.
            var baseUrl = WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(credentials.BaseUrl);
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                baseUrl + "/api/v1/users/me");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                credentials.AccessToken);

            using var response = await Client
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // Statuses are mapped as in LoginAsync, except that 429 has no branch of its own. A
            // 429 falls to the final "could not check" message.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return Result(
                    BraverioServerConnectionState.Unauthorized,
                    "Серверная сессия завершена. Выполните вход снова");
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return Result(BraverioServerConnectionState.Forbidden, "Учётная запись заблокирована");
            if ((int)response.StatusCode >= 500)
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Компас оценка Server временно недоступен");
            if (!response.IsSuccessStatusCode)
                return Result(BraverioServerConnectionState.ServiceUnavailable, "Не удалось проверить сервер");

            await using var stream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            var envelope = await JsonSerializer.DeserializeAsync<ServerUserEnvelope>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            // A literal JSON null body leaves the stored profile untouched but still counts as
            // Connected. A non-null body overwrites every profile field, writing null for any
            // property the server omitted.
            if (envelope != null)
            {
                credentials.UserId = envelope.Id;
                credentials.Login = envelope.Login;
                credentials.FullName = envelope.FullName;
                credentials.Role = envelope.Role;
                credentials.Department = envelope.Department;
            }

            credentials.VerifiedAt = DateTime.Now;
            return new BraverioServerConnectionResult
            {
                State = BraverioServerConnectionState.Connected,
                Message = "Компас оценка Server подключён",
                Credentials = credentials
            };
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result(BraverioServerConnectionState.NetworkError, "Превышено время ожидания сервера");
        }
        catch (HttpRequestException)
        {
            // Unlike the sign-in methods, the message here tells the user the app keeps working
            // locally. The stored credentials are left unchanged.
            return Result(
                BraverioServerConnectionState.NetworkError,
                "Сервер недоступен — приложение продолжает работать локально");
        }
        catch (ArgumentException ex)
        {
            return Result(BraverioServerConnectionState.NotConfigured, ex.Message);
        }
        catch (JsonException)
        {
            return Result(BraverioServerConnectionState.ServiceUnavailable, "Сервер вернул повреждённый ответ");
        }
    }

    /// <summary>
    /// From here on, methods follow one pattern. Authorized builds a bearer request,
    /// EnsureSuccessAsync throws for any non-2xx status, and the JSON body is deserialized. Nothing
    /// is caught, so UnauthorizedAccessException, HttpRequestException, TaskCanceledException and
    /// JsonException all reach the caller.
    /// </summary>
    public async Task<ServerClientConfiguration> GetClientConfigurationAsync(
        BraverioServerCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        using var request = Authorized(
            HttpMethod.Get,
            credentials,
            "/api/v1/client/config");
        using var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        var configuration = await JsonSerializer.DeserializeAsync<ServerClientConfiguration>(
            stream,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        // A literal JSON null becomes InvalidDataException, so callers never receive a null
        // configuration.
        return configuration ?? throw new InvalidDataException("Сервер не вернул настройки приложения.");
    }

    /// <summary>
    /// Fetches one map tile as raw bytes together with its media type. The same cancellation token
    /// governs both the header wait and the body read.
    /// </summary>
    public async Task<ServerMapTile> GetMapTileAsync(
        BraverioServerCredentials credentials,
        int x,
        int y,
        int z,
        int scale,
        CancellationToken cancellationToken)
    {
        // The integers are concatenated directly into the query. For example, x=5, y=3, z=10,
        // scale=2 gives ?x=5&y=3&z=10&scale=2.
        var path = "/api/v1/maps/tiles?x=" + x + "&y=" + y + "&z=" + z + "&scale=" + scale;
        using var request = Authorized(HttpMethod.Get, credentials, path);
        // ResponseHeadersRead returns as soon as the headers arrive. The content type can then be
        // checked before the image bytes are read, and the body is afterwards read fully into
        // memory.
        using var response = await Client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A response without a Content-Type is treated as PNG. One with a non-image type, such as
        // text/html sent with status 200, is rejected before its body is read.
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Сервер вернул повреждённый фрагмент карты.");
        return new ServerMapTile
        {
            Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
            ContentType = contentType
        };
    }

    public async Task<MarketDataSearchResult> SearchMarketAsync(
        BraverioServerCredentials credentials,
        PropertySearchRequest search,
        CancellationToken cancellationToken)
    {
        // The null check comes first, so nothing is built or sent for a missing search.
        if (search == null) throw new ArgumentNullException(nameof(search));

        using var request = Authorized(HttpMethod.Post, credentials, "/api/v1/sources/search");
        request.Content = new StringContent(
            JsonSerializer.Serialize(search, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // A literal JSON null becomes InvalidDataException instead of a null result.
        return await JsonSerializer.DeserializeAsync<MarketDataSearchResult>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер не вернул результаты поиска недвижимости.");
    }

    public async Task<ServerMarketListingPage> GetMarketListingsAsync(
        BraverioServerCredentials credentials,
        int limit,
        int offset,
        CancellationToken cancellationToken)
    {
        // Paging values are forced into range before sending. limit is clamped to 1..500 and a
        // negative offset becomes 0. So limit 0 requests 1 item, limit 2000 requests 500, and
        // offset -10 requests from 0.
        var path = "/api/v1/market/listings?limit=" + Math.Clamp(limit, 1, 500)
                   + "&offset=" + Math.Max(0, offset);
        using var request = Authorized(HttpMethod.Get, credentials, path);
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer
                   .DeserializeAsync<ServerMarketListingPage>(stream, JsonOptions, cancellationToken)
                   .ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер не вернул общую базу рынка.");
    }

    public async Task<ServerMarketImportResponse> ImportMarketListingsAsync(
        BraverioServerCredentials credentials,
        IReadOnlyList<MarketProperty> items,
        CancellationToken cancellationToken)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        // A batch over 500 throws ArgumentException before any request is built. Callers must
        // split larger sets, for example 1,200 items into batches of 500, 500 and 200.
        if (items.Count > 500)
            throw new ArgumentException("За один раз можно передать не более 500 объектов.", nameof(items));

        using var request = Authorized(
            HttpMethod.Post,
            credentials,
            "/api/v1/market/listings/import");
        // Items are wrapped as {"items":[...]}, the property name coming from the anonymous
        // member. Each MarketProperty is written with its declared property names.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { items }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ServerMarketImportResponse>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер не подтвердил импорт рыночной базы.");
    }

    /// <summary>
    /// Sends local changes in one request and returns the server's verdict. A literal JSON null
    /// answer becomes InvalidDataException.
    /// </summary>
    public async Task<ServerPushResponse> PushAsync(
        BraverioServerCredentials credentials,
        IReadOnlyList<ServerSyncChange> changes,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(HttpMethod.Post, credentials, "/api/v1/sync/push");
        // The list is wrapped as {"changes":[...]}. No count limit is applied on this side.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { changes }, JsonOptions),
            Encoding.UTF8,
            "application/json");

        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ServerPushResponse>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер вернул пустой результат синхронизации.");
    }

    public async Task<ServerPullResponse> PullAsync(
        BraverioServerCredentials credentials,
        DateTimeOffset since,
        int limit,
        CancellationToken cancellationToken)
    {
        // since is written in round-trip "O" format and then escaped. Without escaping, the '+' of
        // a positive UTC offset would be read as a space in the query string. limit is clamped to
        // 1..1000, so 0 becomes 1 and 5000 becomes 1000.
        var path = "/api/v1/sync/pull?since=" + Uri.EscapeDataString(since.ToString("O"))
                   + "&limit=" + Math.Clamp(limit, 1, 1000);
        using var request = Authorized(HttpMethod.Get, credentials, path);
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ServerPullResponse>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер вернул пустой набор синхронизации.");
    }

    public async Task<List<ServerChatContact>> GetChatContactsAsync(
        BraverioServerCredentials credentials,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(
            HttpMethod.Get,
            credentials,
            "/api/v1/chat/contacts");

        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // A literal JSON null becomes an empty list, so this and the other list-returning calls
        // never return null.
        return await JsonSerializer.DeserializeAsync<List<ServerChatContact>>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// Administrative call; the server decides whether the current token may perform it. A 403
    /// arrives as UnauthorizedAccessException from EnsureSuccessAsync, whose message speaks of sync
    /// access whatever the endpoint.
    /// </summary>
    public async Task<ServerUserInfo> CreateUserAsync(
        BraverioServerCredentials credentials,
        string login,
        string password,
        string fullName,
        string role,
        string email,
        string phone,
        string position,
        string department,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(
            HttpMethod.Post,
            credentials,
            "/api/v1/admin/users");
        // All eight fields are always sent. With no ignore condition in JsonOptions, null
        // arguments go out as JSON null rather than being omitted.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new
            {
                login,
                password,
                fullName,
                role,
                email,
                phone,
                position,
                department
            }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ServerUserInfo>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер не подтвердил создание пользователя.");
    }

    public async Task<List<ServerUserInfo>> GetUsersAsync(
        BraverioServerCredentials credentials,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(
            HttpMethod.Get,
            credentials,
            "/api/v1/admin/users");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // A literal JSON null body yields an empty list rather than null.
        return await JsonSerializer.DeserializeAsync<List<ServerUserInfo>>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? new List<ServerUserInfo>();
    }

    public async Task UpdateUserProfileAsync(
        BraverioServerCredentials credentials,
        string userId,
        string fullName,
        string role,
        string email,
        string phone,
        string position,
        string department,
        CancellationToken cancellationToken)
    {
        // userId is escaped as a single path segment, so characters such as '/' or a space cannot
        // change the route. For example, "a/b" becomes "a%2Fb".
        using var request = Authorized(
            HttpMethod.Put,
            credentials,
            "/api/v1/admin/users/" + Uri.EscapeDataString(userId) + "/profile");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new
            {
                fullName,
                role,
                email,
                phone,
                position,
                department
            }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // No body is read. Success is simply the absence of an exception from EnsureSuccessAsync.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task ResetUserPasswordAsync(
        BraverioServerCredentials credentials,
        string userId,
        string password,
        CancellationToken cancellationToken)
    {
        // Path escaping works as in UpdateUserProfileAsync. The new password travels only in the
        // JSON body, as {"password":"…"}.
        using var request = Authorized(
            HttpMethod.Put,
            credentials,
            "/api/v1/admin/users/" + Uri.EscapeDataString(userId) + "/password");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { password }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerAccessKeyInfo> IssueAccessKeyAsync(
        BraverioServerCredentials credentials,
        string userId,
        string label,
        CancellationToken cancellationToken)
    {
        // The key is issued for the user named in the path, with the label sent in the body. The
        // server's answer is deserialized into ServerAccessKeyInfo, and a null answer throws
        // InvalidDataException.
        using var request = Authorized(
            HttpMethod.Post,
            credentials,
            "/api/v1/admin/users/" + Uri.EscapeDataString(userId) + "/access-key");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { label }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ServerAccessKeyInfo>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер не вернул ключ доступа.");
    }

    public async Task<List<ServerChatRestriction>> GetChatRestrictionsAsync(
        BraverioServerCredentials credentials,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(
            HttpMethod.Get,
            credentials,
            "/api/v1/admin/chat-restrictions");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // A literal JSON null body yields an empty list rather than null.
        return await JsonSerializer.DeserializeAsync<List<ServerChatRestriction>>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? new List<ServerChatRestriction>();
    }

    public async Task SetChatRestrictionAsync(
        BraverioServerCredentials credentials,
        string senderUserId,
        string recipientUserId,
        bool blocked,
        CancellationToken cancellationToken)
    {
        // One PUT both sets and clears a restriction, depending on blocked. The sender and
        // recipient pair travels in the body rather than in the path.
        using var request = Authorized(
            HttpMethod.Put,
            credentials,
            "/api/v1/admin/chat-restrictions");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { senderUserId, recipientUserId, blocked }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<ServerChatMessage>> GetChatMessagesAsync(
        BraverioServerCredentials credentials,
        string contactId,
        long afterId,
        int limit,
        CancellationToken cancellationToken)
    {
        // A null, empty or whitespace contactId is replaced with "general" before escaping.
        // afterId below 0 becomes 0, and limit is clamped to 1..200. So contactId "", afterId -5
        // and limit 0 produce ?contactId=general&after=0&limit=1.
        var path = "/api/v1/chat/messages?contactId="
                   + Uri.EscapeDataString(
                       string.IsNullOrWhiteSpace(contactId)
                           ? "general"
                           : contactId)
                   + "&after=" + Math.Max(0, afterId)
                   + "&limit=" + Math.Clamp(limit, 1, 200);
        using var request = Authorized(HttpMethod.Get, credentials, path);

        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<List<ServerChatMessage>>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false) ?? [];
    }

    public async Task<ServerChatMessage> SendChatMessageAsync(
        BraverioServerCredentials credentials,
        string contactId,
        string body,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(
            HttpMethod.Post,
            credentials,
            "/api/v1/chat/messages");
        // contactId is sent exactly as given. Unlike GetChatMessagesAsync, there is no "general"
        // substitution for blank values.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { contactId, body }, JsonOptions),
            Encoding.UTF8,
            "application/json");

        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ServerChatMessage>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер не подтвердил отправку сообщения.");
    }

    public async Task MarkChatReadAsync(
        BraverioServerCredentials credentials,
        string contactId,
        CancellationToken cancellationToken)
    {
        // Marks the conversation named by contactId as read. Success is signalled only by the
        // absence of an exception.
        using var request = Authorized(HttpMethod.Post, credentials, "/api/v1/chat/read");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { contactId }, JsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<ServerNotification>> GetNotificationsAsync(
        BraverioServerCredentials credentials,
        bool unreadOnly,
        int limit,
        CancellationToken cancellationToken)
    {
        // The flag is written as a lowercase literal, because bool.ToString would give "True" or
        // "False". limit is clamped to 1..200.
        var path = "/api/v1/notifications?unreadOnly="
                   + (unreadOnly ? "true" : "false")
                   + "&limit=" + Math.Clamp(limit, 1, 200);
        using var request = Authorized(HttpMethod.Get, credentials, path);

        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<List<ServerNotification>>(
                   stream,
                   JsonOptions,
                   cancellationToken).ConfigureAwait(false) ?? [];
    }

    public async Task MarkNotificationReadAsync(
        BraverioServerCredentials credentials,
        long id,
        CancellationToken cancellationToken)
    {
        using var request = Authorized(
            HttpMethod.Post,
            credentials,
            "/api/v1/notifications/" + id + "/read");
        // An explicit empty JSON object is sent, so the POST carries a body with a JSON content
        // type.
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        using var response = await Client
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forms the URL by plain concatenation of the normalized base URL and the path; every caller's
    /// path starts with '/'. The bearer token is attached to this message only, not to the shared
    /// client.
    /// </summary>
    internal static HttpRequestMessage Authorized(
        HttpMethod method,
        BraverioServerCredentials credentials,
        string path)
    {
        // Fails before any request exists. Callers see UnauthorizedAccessException, the same type
        // EnsureSuccessAsync throws for 401 and 403, so a single catch handles both.
        if (credentials == null || !credentials.IsUsable)
            throw new UnauthorizedAccessException("Серверная сессия недействительна.");

        var baseUrl = WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(credentials.BaseUrl);

        return new HttpRequestMessage(method, baseUrl + path)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue(
                    "Bearer",
                    credentials.AccessToken)
            }
        };
    }

    /// <summary>
    /// Returns at once for any 2xx status. Otherwise it reads the whole error body as a string and
    /// always throws.
    /// </summary>
    internal static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content
            .ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        // Caps the body at 300 characters, so a large error page cannot swamp the message. A
        // 1,000-character body contributes only its first 300.
        var shortBody = body.Length > 300 ? body[..300] : body;

        // For 401 and 403 the body is discarded and UnauthorizedAccessException is thrown, letting
        // callers tell an auth failure apart from other errors.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Серверная сессия завершена.");
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("Нет доступа к синхронизации.");

        // Every other status, such as 404 or 503, becomes HttpRequestException. The message holds
        // the numeric code, followed by ": " and the trimmed body, or the code alone when the body
        // is blank.
        throw new HttpRequestException(
            "Ошибка Компас оценка Server " + (int)response.StatusCode
            + (string.IsNullOrWhiteSpace(shortBody) ? "" : ": " + shortBody));
    }

    /// <summary>
    /// Builds a result with no credentials attached. Used for every outcome other than Connected.
    /// </summary>
    private static BraverioServerConnectionResult Result(
        BraverioServerConnectionState state,
        string message) =>
        new()
        {
            State = state,
            Message = message
        };

    /// <summary>
    /// The 15-second timeout applies to every call on the shared client. The User-Agent is parsed
    /// once here and sent with every request.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BraveRio-Desktop/3.5.1");
        return client;
    }

    /// <summary>
    /// Shape of the sign-in answer used by both sign-in endpoints. With case-insensitive matching,
    /// JSON names such as accessToken, expiresAt and user bind to these properties.
    /// </summary>
    private sealed class LoginEnvelope
    {
        public string AccessToken { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public ServerUserEnvelope User { get; set; }
    }

    /// <summary>
    /// User profile returned by users/me and nested in sign-in answers. Id is a string and is
    /// copied into the credentials' UserId.
    /// </summary>
    private sealed class ServerUserEnvelope
    {
        public string Id { get; set; }
        public string Login { get; set; }
        public string FullName { get; set; }
        public string Role { get; set; }
        public string Department { get; set; }
    }
}
