/*
 * Fetches map tiles from the Tiles API and checks whether a key works. All instances share one
 * HttpClient, one rate limiter and one in-memory tile cache through static fields. GetTileAsync
 * validates coordinates, then answers from the cache or joins a single shared download per tile.
 * DownloadTileAsync retries on HTTP 429 and caches image bodies, and every outgoing request passes
 * through SendAsync, which first waits for a slot in a sliding one-second window. YandexMapUiState
 * reads the stored credentials to decide whether the real map or the fallback is shown.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;

namespace BraveRio.Desktop;

/// <summary>
/// Клиент официального Yandex Tiles API. Ключ остаётся в памяти процесса и передаётся
/// только конкретному клиенту Tiles API, без возврата пользователю и сохранения в HTML.
/// </summary>
internal sealed class YandexTilesApiClient
{
    // Сервис разрешает до 30 запросов/с. Компас оценка заранее ограничивает клиент, чтобы
    // резкая прокрутка не приводила к HTTP 429 и симулированным клеткам вместо карты.
    private const int SafeRequestsPerSecond = 18;
    /// <summary>
    /// Upper bound on cached tiles. TrimCache evicts in insertion order once the count exceeds it,
    /// so storing the 769th tile drops the first one stored.
    /// </summary>
    private const int MaximumCacheEntries = 768;

    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// RateGate serialises access to RequestTimes, a plain Queue holding the send times of requests
    /// within the last second.
    /// </summary>
    private static readonly SemaphoreSlim RateGate = new(1, 1);
    private static readonly Queue<DateTime> RequestTimes = new();
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new();
    private static readonly ConcurrentQueue<string> CacheOrder = new();
    /// <summary>
    /// One lazy download per tile key, so concurrent requests for a tile make a single HTTP call.
    /// GetOrAdd may build spare Lazy wrappers under a race, but only the stored one is ever
    /// evaluated.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> InFlight = new();

    public async Task<YandexTilesConnectionResult> CheckConnectionAsync(
        YandexTilesCredentials credentials,
        CancellationToken cancellationToken)
    {
        if (credentials is null || !credentials.IsComplete)
            return Result(YandexTilesConnectionState.NotConfigured, "Яндекс Tiles API не настроен");

        try
        {
            // Probes tile x=1, y=1, z=1, scale=1 through the same rate limiter as map loading.
            // Only the status and content type are inspected; the body is never read.
            using var response = await SendAsync(credentials.ApiKey, 1, 1, 1, 1, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return Result(YandexTilesConnectionState.InvalidKey, "Неверный ключ или Tiles API недоступен для этого ключа");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return Result(YandexTilesConnectionState.LimitExceeded, "Превышен лимит запросов Tiles API");
            // Order matters: 401/403 and 429 are matched first, then any 5xx. Any remaining
            // non-success, such as 404, is reported as a rejected key.
            if ((int)response.StatusCode >= 500)
                return Result(YandexTilesConnectionState.ServiceUnavailable, "Яндекс Карты временно недоступны");
            if (!response.IsSuccessStatusCode)
                return Result(YandexTilesConnectionState.InvalidKey, "Яндекс отклонил запрос Tiles API");

            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
            return contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                ? Result(YandexTilesConnectionState.Connected, "Яндекс Tiles API подключён")
                : Result(YandexTilesConnectionState.ServiceUnavailable, "Tiles API вернул неожиданный ответ");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the 15-second HttpClient timeout fires rather than the caller's token.
            // A caller cancellation propagates as an exception.
            return Result(YandexTilesConnectionState.NetworkError, "Превышено время ожидания Яндекс Карт");
        }
        catch (HttpRequestException)
        {
            return Result(YandexTilesConnectionState.NetworkError, "Ошибка сети при подключении к Яндекс Картам");
        }
    }

    public async Task<byte[]> GetTileAsync(
        string apiKey,
        int x,
        int y,
        int z,
        int scale,
        CancellationToken cancellationToken)
    {
        ValidateTile(x, y, z, scale);
        // Example: x=5, y=2, z=3, scale=1 gives "3:5:2:1". The key has no API-key part, so a
        // cached tile is reused whichever key fetched it.
        var cacheKey = $"{z}:{x}:{y}:{scale}";

        // Кэш на процесс, без записи тайлов на диск и без утечки ключа вне запроса.
        if (Cache.TryGetValue(cacheKey, out var cached))
            return cached;

        // The first caller's key is captured; later callers for the same tile share that task,
        // including its failure. Each caller's token ends only its own wait, not the download.
        var request = InFlight.GetOrAdd(cacheKey, _ => new Lazy<Task<byte[]>>(
            () => DownloadTileAsync(apiKey, x, y, z, scale, CancellationToken.None),
            LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            // WaitAsync lets this caller give up on its own token while the shared download keeps
            // running and can still fill the cache.
            return await request.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed when any waiter finishes, so a failed download is not handed to
            // later calls. Successful tiles are served from Cache instead.
            InFlight.TryRemove(cacheKey, out _);
        }
    }

    private static async Task<byte[]> DownloadTileAsync(
        string apiKey, int x, int y, int z, int scale, CancellationToken cancellationToken)
    {
        var cacheKey = $"{z}:{x}:{y}:{scale}";
        // Checked again because another download may have cached this tile after the caller's
        // lookup.
        if (Cache.TryGetValue(cacheKey, out var existing)) return existing;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            using var response = await SendAsync(apiKey, x, y, z, scale, cancellationToken).ConfigureAwait(false);
            // At most three sends. A 429 on the first two attempts waits for Retry-After, or 450
            // ms and then 900 ms. A 429 on the third attempt reaches EnsureSuccessStatusCode and
            // throws.
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < 2)
            {
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMilliseconds(450 * (attempt + 1));
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                continue;
            }

            response.EnsureSuccessStatusCode();
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
            if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Tiles API вернул ответ, который не является изображением.");

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The key is added to CacheOrder alongside the cache entry so that TrimCache can evict
            // by age.
            Cache[cacheKey] = bytes;
            CacheOrder.Enqueue(cacheKey);
            TrimCache();
            return bytes;
        }

        throw new HttpRequestException("Tiles API не ответил после повторных попыток.");
    }

    private static async Task<HttpResponseMessage> SendAsync(
        string apiKey,
        int x,
        int y,
        int z,
        int scale,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("API-ключ Tiles API отсутствует.");

        // The slot is claimed before sending, so connection checks and retries count against the
        // limit as well.
        await WaitForRateSlotAsync(cancellationToken).ConfigureAwait(false);
        var uri = new Uri(
            "https://tiles.api-maps.yandex.ru/v1/tiles/" +
            "?lang=ru_RU&l=map&projection=web_mercator&maptype=future_map" +
            $"&x={x}&y={y}&z={z}&scale={scale}" +
            $"&apikey={Uri.EscapeDataString(apiKey)}");

        // ResponseHeadersRead returns once the headers arrive; callers read the body and dispose
        // the response.
        return await Client
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Under the gate, drops timestamps a second old or older and claims a slot if fewer than 18
    /// remain. Otherwise it releases the gate, sleeps until the oldest leaves the window, and
    /// loops, because another caller may take the freed slot first.
    /// </summary>
    private static async Task WaitForRateSlotAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var delay = TimeSpan.Zero;
            await RateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var now = DateTime.UtcNow;
                while (RequestTimes.Count > 0 && now - RequestTimes.Peek() >= TimeSpan.FromSeconds(1))
                    RequestTimes.Dequeue();
                if (RequestTimes.Count < SafeRequestsPerSecond)
                {
                    RequestTimes.Enqueue(now);
                    return;
                }

                // Example: with 18 entries and the oldest sent 400 ms ago, delay = 1000 − 400 + 15
                // = 615 ms. The extra 15 ms ensures the oldest has aged out on the next pass.
                delay = TimeSpan.FromSeconds(1) - (now - RequestTimes.Peek()) + TimeSpan.FromMilliseconds(15);
            }
            finally
            {
                RateGate.Release();
            }
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    private static void ValidateTile(int x, int y, int z, int scale)
    {
        if (z is < 0 or > 20) throw new ArgumentOutOfRangeException(nameof(z));
        // z is already 0..20, so the limit ranges from 1 to 1048576. For z=3 the limit is 8, and x
        // and y must be 0..7.
        var limit = 1 << Math.Min(z, 20);
        if (x < 0 || x >= limit || y < 0 || y >= limit)
            throw new ArgumentOutOfRangeException("Координаты тайла вне допустимого диапазона.");
        if (scale is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(scale));
    }

    private static void TrimCache()
    {
        while (Cache.Count > MaximumCacheEntries && CacheOrder.TryDequeue(out var oldest))
            Cache.TryRemove(oldest, out _);
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BraveRio/3.5.1 (Windows; Yandex Tiles API)");
        return client;
    }

    private static YandexTilesConnectionResult Result(YandexTilesConnectionState state, string message)
        => new() { State = state, Message = message };
}

/// <summary>
/// Единый источник готовности карты: второй экран должен соответствовать настройкам, а не
/// собственному статическому тексту. Без проверенного Tiles API используется резервная карта.
/// </summary>
internal static class YandexMapUiState
{
    /// <summary>
    /// Ready means a complete key that was either verified at some point or comes from the
    /// environment. Any exception while loading is treated as not ready, with null credentials.
    /// </summary>
    public static bool IsReady(out YandexTilesCredentials? credentials)
    {
        try
        {
            credentials = new WindowsDpapiYandexTilesCredentialStore(null).Load();
            return credentials is not null && credentials.IsComplete &&
                   (credentials.VerifiedAt is not null || credentials.FromEnvironment);
        }
        catch
        {
            credentials = null;
            return false;
        }
    }
}
