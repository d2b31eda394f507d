/*
 * Keeps the local cache of market listings in step with a shared server. SynchronizeAsync reads
 * every cacheable local listing and picks upload candidates through MarketListingPolicy. It
 * uploads them in batches only when the role or the force flag allows it and their SHA-256
 * fingerprint differs from the saved one. It then pages through the server's listings and upserts
 * them into the repository, re-reads the cache, and saves the new fingerprint and timestamps
 * through MarketSyncStateStore, a JSON file kept per server and user. It returns a
 * MarketServerSyncSummary with counts and a status message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Braverio.Core;
using Braverio.Database;
using Braverio.Infrastructure;

namespace BraveRio.Desktop;

/// <summary>
/// The three checks are nested, since each calls the one before it: every initial-import candidate
/// is production, and every production listing is cacheable.
/// </summary>
internal static class MarketListingPolicy
{
    /// <summary>
    /// A listing needs both a non-blank Source and a non-blank SourceId, the pair the fingerprint
    /// sorts by; rows without them are dropped when local data is read and when server pages are
    /// cached.
    /// </summary>
    public static bool IsCacheable(MarketProperty? value)
        => value != null && !string.IsNullOrWhiteSpace(value.Source) && !string.IsNullOrWhiteSpace(value.SourceId);

    public static bool IsProduction(MarketProperty? value)
    {
        if (!IsCacheable(value)) return false;
        // Both values are trimmed before the prefix checks, so a SourceId of " DEMO-7" becomes
        // "DEMO-7" and is treated as demo data.
        string source = (value!.Source ?? "").Trim(), sourceId = (value.SourceId ?? "").Trim();
        return !source.StartsWith("Тест · ", StringComparison.OrdinalIgnoreCase)
            && !sourceId.StartsWith("DEMO-", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsInitialImportCandidate(MarketProperty? value)
    {
        if (!IsProduction(value)) return false;
        string source = (value!.Source ?? "").Trim();
        // Only these two source names, trimmed and compared case-insensitively, are uploaded;
        // other production sources are still cached and counted, but never sent.
        return source.Equals("ЦИАН", StringComparison.OrdinalIgnoreCase)
            || source.Equals("Авито", StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class MarketServerSyncService
{
    /// <summary>
    /// One size serves both the upload batch and the download page.
    /// </summary>
    private const int BatchSize = 500;
    /// <summary>
    /// This caps the download offset, not the number of cached rows: with full 500-item pages, the
    /// check throws once the offset reaches 100,000, after 200 pages.
    /// </summary>
    private const int MaximumServerListings = 100_000;
    private readonly AssessmentRepository repository;
    private readonly BraverioServerClient client;
    /// <summary>
    /// These options also drive Fingerprint, so changing them changes every fingerprint and makes
    /// the next permitted sync upload everything again.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public MarketServerSyncService(AssessmentRepository repository, BraverioServerClient? client = null)
        => (this.repository, this.client) = (repository ?? throw new ArgumentNullException(nameof(repository)), client ?? new BraverioServerClient());

    public async Task<MarketServerSyncSummary> SynchronizeAsync(
        BraverioServerCredentials credentials, CancellationToken cancellationToken, bool forceLocalUpload = false)
    {
        if (credentials == null || !credentials.IsUsable) throw new InvalidOperationException("Компас оценка Server не подключён.");
        // State is keyed by server URL and UserId, falling back to Login, so each account on each
        // server keeps its own saved fingerprint.
        MarketSyncStateStore stateStore = new(credentials.BaseUrl, credentials.UserId ?? credentials.Login);
        MarketSyncState state = stateStore.Load();
        List<MarketProperty> local = await Task.Run(ReadAllLocal, cancellationToken).ConfigureAwait(false);
        List<MarketProperty> uploadCandidates = local.Where(MarketListingPolicy.IsInitialImportCandidate).ToList();
        // This counts every cacheable local row that is not a candidate, including production rows
        // from other sources, not only test rows.
        int skippedTest = local.Count - uploadCandidates.Count;
        string localFingerprint = Fingerprint(uploadCandidates);
        // forceLocalUpload skips the role check as well as the fingerprint comparison.
        bool canImport = forceLocalUpload || CanImport(credentials.Role);
        // Example: a chief administrator with 1,200 candidates whose fingerprint equals the saved
        // one uploads nothing; if any serialized field of any candidate changed, the hash differs
        // and all 1,200 are sent again.
        bool uploadRequired = canImport && uploadCandidates.Count > 0
            && (forceLocalUpload || !string.Equals(localFingerprint, state.LastUploadedFingerprint, StringComparison.Ordinal));
        int uploaded = 0, inserted = 0, updated = 0, unchanged = 0, rejected = 0;
        if (uploadRequired)
        {
            // With 1,200 candidates, the batches start at offsets 0, 500 and 1000 and hold 500,
            // 500 and 200 items.
            for (int offset = 0; offset < uploadCandidates.Count; offset += BatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                List<MarketProperty> batch = uploadCandidates.Skip(offset).Take(BatchSize).Select(PrepareForInitialImport).ToList();
                // If a call throws, the method exits before the state is saved, so the old
                // fingerprint stays and the next run uploads all candidates again.
                ServerMarketImportResponse response = await client.ImportMarketListingsAsync(credentials, batch, cancellationToken).ConfigureAwait(false);
                uploaded += response.Received;
                inserted += response.Inserted;
                updated += response.Updated;
                unchanged += response.Unchanged;
                rejected += response.Rejected;
                if (response.Rejected > 0)
                {
                    // Only the first three errors are logged, each numbered Index + 1.
                    string reasons = response.Errors == null || response.Errors.Count == 0
                        ? "часть записей отклонена"
                        : string.Join("; ", response.Errors.Take(3).Select(error => $"№{error.Index + 1}: {error.Message}"));
                    AppLog.Warning($"Market import rejected {response.Rejected} item(s): {reasons}");
                }
            }
        }
        int serverReceived = 0, offsetValue = 0;
        long serverTotal = 0;
        DateTimeOffset? serverUpdatedAt = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (offsetValue >= MaximumServerListings) throw new InvalidDataException("Общая база превысила безопасный предел синхронизации.");
            ServerMarketListingPage page = await client.GetMarketListingsAsync(credentials, BatchSize, offsetValue, cancellationToken).ConfigureAwait(false);
            // Null Items counts as an empty page, and at most BatchSize cacheable rows from a page
            // are written.
            List<MarketProperty> items = (page.Items ?? [])
                .Where(MarketListingPolicy.IsCacheable).Take(BatchSize).ToList();
            if (items.Count > 0)
            {
                await Task.Run(() => repository.UpsertListings(items), cancellationToken).ConfigureAwait(false);
                serverReceived += items.Count;
            }
            // The summary reports the largest Total and the latest UpdatedAt seen on any page.
            serverTotal = Math.Max(serverTotal, page.Total);
            if (page.UpdatedAt.HasValue && (!serverUpdatedAt.HasValue || page.UpdatedAt > serverUpdatedAt))
                serverUpdatedAt = page.UpdatedAt;
            // The offset moves by the raw item count, including rows the filter dropped, so
            // discarded rows don't make the same page get requested again.
            int received = page.Items?.Count ?? 0;
            if (!page.HasMore) break;
            // A page that claims more data but holds no items would never advance the offset and
            // would loop forever, so it is treated as invalid.
            if (received <= 0) throw new InvalidDataException("Сервер вернул некорректную пагинацию рыночной базы.");
            offsetValue += received;
        }
        List<MarketProperty> finalLocal = await Task.Run(ReadAllLocal, cancellationToken).ConfigureAwait(false);
        List<MarketProperty> finalProduction = finalLocal.Where(MarketListingPolicy.IsProduction).ToList();
        // The fingerprint is taken after the download, so rows that came from the server and are
        // now cached locally don't count as a local change next time.
        state.LastUploadedFingerprint = Fingerprint(finalLocal.Where(MarketListingPolicy.IsInitialImportCandidate));
        state.LastSynchronizedAt = DateTimeOffset.UtcNow;
        state.ServerUpdatedAt = serverUpdatedAt;
        stateStore.Save(state);
        int coordinates = finalProduction.Count(HasCoordinates);
        string message = $"Общая база синхронизирована · {finalProduction.Count} объектов" +
            (coordinates > 0 ? $" · на карте: {coordinates}" : "") + $" · {DateTime.Now:dd.MM HH:mm}";
        AppLog.Information($"Market sync: uploaded={uploaded}; skippedTest={skippedTest}; serverReceived={serverReceived}; cached={finalProduction.Count}; coordinates={coordinates}; rejected={rejected}");
        return new MarketServerSyncSummary
        {
            Success = true, Uploaded = uploaded, Inserted = inserted, Updated = updated, Unchanged = unchanged,
            Rejected = rejected, SkippedTest = skippedTest, ServerReceived = serverReceived, ServerTotal = serverTotal,
            LocalCached = finalProduction.Count, WithCoordinates = coordinates, ServerUpdatedAt = serverUpdatedAt,
            UploadSkipped = !uploadRequired, Message = message
        };
    }

    /// <summary>
    /// Reads the repository in pages of 5,000 up to the starting count. It stops early on an empty
    /// page and keeps only cacheable rows.
    /// </summary>
    private List<MarketProperty> ReadAllLocal()
    {
        int total = repository.CountListings();
        List<MarketProperty> result = new(Math.Max(0, total));
        for (int offset = 0; offset < total; offset += 5000)
        {
            var batch = repository.SearchListings(null, null, null, 5000, offset);
            if (batch.Count == 0) break;
            result.AddRange(batch.Where(MarketListingPolicy.IsCacheable));
        }
        return result;
    }

    /// <summary>
    /// A zero in either axis counts as missing: (55.7, 0) is rejected even though it lies in range.
    /// </summary>
    private static bool HasCoordinates(MarketProperty? value)
        => value != null && value.Latitude >= -90 && value.Latitude <= 90
        && value.Longitude >= -180 && value.Longitude <= 180
        && value.Latitude != 0 && value.Longitude != 0;

    /// <summary>
    /// Builds a copy to upload with SellerName and RawPayload set to null. The building, photo and
    /// extra-property collections are copied element by element into the new object, and null
    /// source collections become empty ones.
    /// </summary>
    private static MarketProperty PrepareForInitialImport(MarketProperty source)
    {
        MarketProperty result = new()
        {
            Source = source.Source, SourceId = source.SourceId, Url = source.Url, Title = source.Title,
            PropertyType = source.PropertyType, Currency = source.Currency, Region = source.Region, City = source.City,
            District = source.District, Address = source.Address, Metro = source.Metro, Latitude = source.Latitude,
            Longitude = source.Longitude, Area = source.Area, LandAreaSotka = source.LandAreaSotka, Rooms = source.Rooms,
            Floor = source.Floor, FloorsTotal = source.FloorsTotal, BuildingYear = source.BuildingYear,
            KitchenAreaSqm = source.KitchenAreaSqm, LivingAreaSqm = source.LivingAreaSqm, OfferPrice = source.OfferPrice,
            PublishedAt = source.PublishedAt, Gas = source.Gas, Electricity = source.Electricity, Water = source.Water,
            Sewerage = source.Sewerage, Condition = source.Condition, SellerName = null, SellerType = source.SellerType,
            Description = source.Description, Utilities = source.Utilities, ThumbnailUrl = source.ThumbnailUrl,
            RawPayload = null, ExtractionConfidence = source.ExtractionConfidence, FirstSeenAt = source.FirstSeenAt,
            LastSeenAt = source.LastSeenAt, LastChecked = source.LastChecked, ContentHash = source.ContentHash,
            CollectedAt = source.CollectedAt
        };
        foreach (Building building in source.Buildings ?? []) result.Buildings.Add(building);
        foreach (string photo in source.Photos ?? []) result.Photos.Add(photo);
        foreach (KeyValuePair<string, string> item in source.ExtraProperties ?? new Dictionary<string, string>()) result.ExtraProperties[item.Key] = item.Value;
        return result;
    }

    /// <summary>
    /// Only this one role, matched case-insensitively, may upload without the force flag; a null
    /// role never may.
    /// </summary>
    private static bool CanImport(string? role) => string.Equals(role, "chief_administrator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Items are sorted by Source and then SourceId, case-insensitively, so the hash doesn't depend
    /// on repository order. Each item's JSON is fed in turn into one SHA-256, giving 64 uppercase
    /// hex characters.
    /// </summary>
    private static string Fingerprint(IEnumerable<MarketProperty> values)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (MarketProperty value in (values ?? [])
            .OrderBy(x => x.Source, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase))
        {
            string json = JsonSerializer.Serialize(value, JsonOptions);
            hash.AppendData(Encoding.UTF8.GetBytes(json));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}

internal sealed class MarketServerSyncSummary
{
    public bool Success { get; set; }
    public int Uploaded { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int Rejected { get; set; }
    public int SkippedTest { get; set; }
    public int ServerReceived { get; set; }
    /// <summary>
    /// A long, because it holds the largest Total reported by any server page.
    /// </summary>
    public long ServerTotal { get; set; }
    public int LocalCached { get; set; }
    public int WithCoordinates { get; set; }
    public bool UploadSkipped { get; set; }
    public DateTimeOffset? ServerUpdatedAt { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The persisted JSON shape; Load returns an empty instance when there is no file or it can't be
/// read.
/// </summary>
internal sealed class MarketSyncState
{
    public string? LastUploadedFingerprint { get; set; }
    public DateTimeOffset? LastSynchronizedAt { get; set; }
    public DateTimeOffset? ServerUpdatedAt { get; set; }
}

internal sealed class MarketSyncStateStore
{
    private readonly string path;
    public MarketSyncStateStore(string server, string user, string kind = "market")
    {
        string identity = server + "|" + user;
        // The server and user are hashed, and the first 24 hex characters name the file under
        // LocalApplicationData\BraveRio\Sync, for example market-<hash>.json.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).Substring(0, 24);
        path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", "Sync", $"{kind}-{hash}.json");
    }
    /// <summary>
    /// Any failure while reading or parsing is swallowed and yields an empty state, so the next
    /// sync compares against no fingerprint.
    /// </summary>
    public MarketSyncState Load()
    {
        try
        {
            if (!File.Exists(path)) return new MarketSyncState();
            string json = File.ReadAllText(path, Encoding.UTF8);
            return JsonSerializer.Deserialize<MarketSyncState>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { return new MarketSyncState(); }
    }
    public void Save(MarketSyncState state)
    {
        string? directory = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        string temp = path + ".new";
        // The full text is written to a ".new" file first and then moved over the target with
        // overwrite, so the existing file is replaced only once the write has finished.
        File.WriteAllText(temp, JsonSerializer.Serialize(state), new UTF8Encoding(false)); File.Move(temp, path, true);
    }
}
