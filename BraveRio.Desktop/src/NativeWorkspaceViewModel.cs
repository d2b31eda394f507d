/*
 * Drives the market workspace screen. It loads up to 50,000 listings from the shared
 * AssessmentRepository into memory and filters them with the user's saved criteria. The result is
 * exposed as a filtered list, a 100-item page and a comparison set of up to five.
 * NativeWorkspaceState keeps the filter text per user in a JSON file. Live search and server sync
 * write into the repository and then call RefreshLocalAsync, which reloads memory and reruns
 * ApplyFilters, so every data change reaches the lists by that one path. IsBusy keeps a search and
 * a sync from overlapping, and Dispose cancels whatever is in flight.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Braverio.Core;
using Braverio.Database;
using Braverio.Infrastructure;
using Braverio.Sources;

namespace BraveRio.Desktop;

/// <summary>
/// The market workspace's filters and open page, kept per user between sessions. Values are the
/// text the user typed.
/// </summary>
internal sealed class NativeWorkspaceState
{
    /// <summary>
    /// Each value stays raw text; ApplyFilters parses the numeric ones on every pass, so an
    /// unreadable entry is kept and simply ignored as a bound.
    /// </summary>
    public string Query { get; set; } = "";
    public string Location { get; set; } = "";
    /// <summary>
    /// These two labels are the any-type and any-source markers that ApplyFilters compares against
    /// exactly; blank input is stored as them.
    /// </summary>
    public string PropertyType { get; set; } = "Все типы";
    public string Source { get; set; } = "Все источники";
    public string MinimumArea { get; set; } = "";
    public string MaximumArea { get; set; } = "";
    public string MinimumPrice { get; set; } = "";
    public string MaximumPrice { get; set; } = "";
    /// <summary>
    /// Written through NativeWorkspaceViewModel.CurrentPage, which saves the file on every change.
    /// </summary>
    public string CurrentPage { get; set; } = "";

    /// <summary>
    /// The file name is the first 20 lower-case hex digits of the SHA-256 of the user id, so the id
    /// itself never appears in the path and each user gets a separate file; a null id hashes the
    /// fixed text "anonymous".
    /// </summary>
    private static string PathFor(string userId) => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", "Settings", "users",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId ?? "anonymous"))).Substring(0, 20).ToLowerInvariant() + ".workspace.json");

    /// <summary>
    /// A missing or damaged file gives the defaults.
    /// </summary>
    public static NativeWorkspaceState Load(string userId)
    {
        // The fallback text is an empty JSON object, which deserializes to every default above; a
        // null result or any exception, such as a malformed file, also yields defaults, so Load
        // never throws.
        try { return JsonSerializer.Deserialize<NativeWorkspaceState>(new AtomicTextFileStore().Read(PathFor(userId), "{}")) ?? new NativeWorkspaceState(); }
        catch { return new NativeWorkspaceState(); }
    }

    public void Save(string userId)
    {
        // Failures are logged and swallowed, so a filter change or page switch never fails because
        // settings could not be written.
        try { new AtomicTextFileStore().Write(PathFor(userId), JsonSerializer.Serialize(this)); }
        catch (Exception exception) { AppLog.Warning("Workspace filters were not saved", exception); }
    }
}

/// <summary>
/// The market workspace: listings of the local base filtered and paged, the selection, the
/// comparison set, the live Rest-App search, the shared-base sync and the server notifications.
/// </summary>
internal sealed class NativeWorkspaceViewModel : ViewModelBase, IDisposable
{
    internal const int PageSize = 100;
    internal const int MaximumComparedItems = 5;
    /// <summary>
    /// Caps what RefreshLocalAsync holds in memory; with its 5000-row read batch this is exactly
    /// ten batches.
    /// </summary>
    private const int MaximumLocalListings = 50_000;
    private readonly string userId;
    private readonly AssessmentRepository repository;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keys of the offers from the latest successful live search, compared ignoring case; listings
    /// with these keys bypass the text and place tests in ApplyFilters.
    /// </summary>
    private readonly HashSet<string> liveKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of the local base read by RefreshLocalAsync; ApplyFilters works only on this list,
    /// never on the database.
    /// </summary>
    private List<MarketProperty> local = [];
    private MarketListingViewModel? selectedItem;
    private string statusText = "";
    private string searchSummary = "";
    private bool isBusy;
    /// <summary>
    /// Zero-based index into FilteredItems in steps of PageSize; every ApplyFilters resets it to 0.
    /// </summary>
    private int pageIndex;

    public NativeWorkspaceViewModel(string userId, AssessmentRepository repository)
    {
        this.userId = userId;
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // The saved filters are restored here but not applied; RefreshLocalAsync must run before
        // the lists hold anything.
        State = NativeWorkspaceState.Load(userId);
    }

    public NativeWorkspaceState State { get; }
    public ObservableRangeCollection<MarketListingViewModel> FilteredItems { get; } = new();
    public ObservableRangeCollection<MarketListingViewModel> PagedItems { get; } = new();
    public ObservableCollection<MarketListingViewModel> ComparedItems { get; } = new();
    public ObservableRangeCollection<MarketNotificationViewModel> Notifications { get; } = new();

    public MarketListingViewModel? SelectedItem
    {
        get => selectedItem;
        set => Set(ref selectedItem, value);
    }

    public string CurrentPage
    {
        get => State.CurrentPage;
        // An unchanged value returns early, so rebinding the same page neither rewrites the
        // settings file nor raises a change notification.
        set { if (State.CurrentPage == value) return; State.CurrentPage = value; State.Save(userId); Raise(); }
    }

    public string StatusText
    {
        get => statusText;
        private set => Set(ref statusText, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set => Set(ref isBusy, value);
    }

    public bool HasItems => FilteredItems.Count > 0;
    public bool HasComparison => ComparedItems.Count > 0;
    /// <summary>
    /// Ceiling of the count over PageSize, at least 1: 0 items give 1 page, 100 give 1, 101 give 2,
    /// so NextResultPage never moves past the first page of an empty result.
    /// </summary>
    private int PageCount => Math.Max(1, (FilteredItems.Count + PageSize - 1) / PageSize);

    /// <summary>
    /// Reads the local base again and applies the saved filters to it.
    /// </summary>
    public async Task RefreshLocalAsync()
    {
        // Runs on a worker thread; the repository serializes its own calls. A base of 12,345 rows
        // is read at offsets 0, 5000 and 10000, the last batch returning 2,345; a base of 60,000
        // stops after 50,000. An empty batch ends the loop early if rows vanished after counting.
        local = await Task.Run(() =>
        {
            var result = new List<MarketProperty>();
            var total = Math.Min(repository.CountListings(), MaximumLocalListings);
            for (var offset = 0; offset < total; offset += 5000)
            {
                var page = repository.SearchListings(null, null, null, 5000, offset);
                if (page.Count == 0) break;
                result.AddRange(page);
            }
            return result;
        }, lifetime.Token);
        // The stored state is reapplied without saving, since nothing the user typed has changed.
        ApplyFilters(State.Query, State.PropertyType, State.Source, State.MinimumArea, State.MaximumArea, State.MinimumPrice, State.MaximumPrice, State.Location, false);
    }

    /// <summary>
    /// Filters the local base by text, type, source, area, price and place. Blank or unreadable
    /// bounds do not filter; "Все типы" and "Все источники" mean any. The offers of the current
    /// live search pass the text and place tests, as the address they were found for is written
    /// otherwise. Compared listings stay compared.
    /// </summary>
    public void ApplyFilters(string query, string propertyType, string source, string minimumArea, string maximumArea, string minimumPrice, string maximumPrice, string location, bool persist)
    {
        // State is overwritten before filtering, so the predicate below and later refreshes read
        // the same normalized values: null becomes empty, and a blank type or source becomes the
        // any marker.
        State.Query = query ?? ""; State.PropertyType = string.IsNullOrWhiteSpace(propertyType) ? "Все типы" : propertyType; State.Source = string.IsNullOrWhiteSpace(source) ? "Все источники" : source;
        State.MinimumArea = minimumArea ?? ""; State.MaximumArea = maximumArea ?? ""; State.MinimumPrice = minimumPrice ?? ""; State.MaximumPrice = maximumPrice ?? ""; State.Location = location ?? "";
        if (persist) State.Save(userId);
        // Bounds come from the raw arguments through Number, so an empty entry or one with no
        // digits gives null and leaves that side open.
        double? areaFrom = Number(minimumArea), areaTo = Number(maximumArea), priceFrom = Number(minimumPrice), priceTo = Number(maximumPrice);
        // Because && binds tighter than ||, a live-search key skips both the text test and the
        // place test, while type, source, area and price still apply to it. Text and place are
        // case-insensitive substring checks over the joined fields.
        var matches = local.Where(x =>
            (liveKeys.Contains(Key(x)) || Contains(string.Join(" ", x.Title, x.Address, x.Description, x.City, x.District, x.Metro), State.Query)
                && Contains(string.Join(" ", x.Region, x.City, x.District, x.Address), State.Location))
            && (State.PropertyType == "Все типы" || string.Equals(x.PropertyType, State.PropertyType, StringComparison.CurrentCultureIgnoreCase))
            && (State.Source == "Все источники" || Contains(x.Source, State.Source))
            && (areaFrom is null || x.Area >= areaFrom) && (areaTo is null || x.Area <= areaTo)
            && (priceFrom is null || x.OfferPrice >= priceFrom) && (priceTo is null || x.OfferPrice <= priceTo)).ToList();
        // Median price per square metre of the matches, ignoring non-positive values: [100, 200,
        // 300] gives 200, [100, 200, 300, 400] gives (200 + 300) / 2 = 250, and none gives 0.
        // Every row view model receives this value.
        var perMeter = matches.Where(x => x.PricePerSquareMeter > 0).Select(x => (double)x.PricePerSquareMeter).OrderBy(x => x).ToList();
        var median = perMeter.Count == 0 ? 0 : perMeter.Count % 2 == 1 ? perMeter[perMeter.Count / 2] : (perMeter[perMeter.Count / 2 - 1] + perMeter[perMeter.Count / 2]) / 2;
        // Compared items are reconciled by key. A listing that still matches is replaced by its
        // new view model and marked compared. One that was filtered out keeps its old view model,
        // so the comparison set survives any filter.
        var compared = ComparedItems.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
        var items = matches.Select(x => new MarketListingViewModel(this, x, liveKeys.Contains(Key(x)), false, median)).ToList();
        foreach (var item in items.Where(x => compared.ContainsKey(x.Key))) item.RestoreCompared(true);
        ComparedItems.Clear();
        foreach (var item in compared.Values.Select(x => items.FirstOrDefault(y => y.Key == x.Key) ?? x)) ComparedItems.Add(item);
        // The selection is kept only if a listing with the same key is still among the results;
        // otherwise it becomes null.
        var selectedKey = SelectedItem?.Key;
        FilteredItems.ReplaceRange(items);
        SelectedItem = items.FirstOrDefault(x => x.Key == selectedKey);
        pageIndex = 0;
        ShowPage();
        // Shows matches against everything loaded, followed by the last search summary when there
        // is one.
        StatusText = "Найдено объектов: " + items.Count + " из " + local.Count + (searchSummary.Length == 0 ? "" : " · " + searchSummary);
        Raise(nameof(HasItems));
        Raise(nameof(HasComparison));
    }

    public void PreviousResultPage() { if (pageIndex > 0) { pageIndex--; ShowPage(); } }

    public void NextResultPage() { if (pageIndex + 1 < PageCount) { pageIndex++; ShowPage(); } }

    private void ShowPage()
    {
        PagedItems.ReplaceRange(FilteredItems.Skip(pageIndex * PageSize).Take(PageSize));
    }

    /// <summary>
    /// True while there is room, and always for an item already compared, so unticking one is never
    /// refused.
    /// </summary>
    public bool CanSelectAnother(MarketListingViewModel item) => ComparedItems.Count < MaximumComparedItems || ComparedItems.Contains(item);

    public void ReportComparisonLimit() => StatusText = "В сравнение можно добавить не более " + MaximumComparedItems + " объектов.";

    /// <summary>
    /// Called after a row's IsCompared flag changes: it drops unticked entries, then adds ticked
    /// rows from the filtered list that are missing. No limit is checked in this method.
    /// </summary>
    public void ComparisonChanged()
    {
        foreach (var item in ComparedItems.Where(x => !x.IsCompared).ToList()) ComparedItems.Remove(item);
        foreach (var item in FilteredItems.Where(x => x.IsCompared && !ComparedItems.Contains(x))) ComparedItems.Add(item);
        Raise(nameof(HasComparison));
    }

    /// <summary>
    /// Avito and CIAN through Rest-App with the stored credentials; the offers go into the local
    /// base and are shown as the current search. Its summary stays in the status.
    /// </summary>
    public async Task SearchRestAppAsync(PropertySearchRequest request)
    {
        // One flag guards both this search and SynchronizeServerAsync, so a request made while
        // either runs is dropped without a message.
        if (IsBusy) return;
        IsBusy = true;
        StatusText = "Поиск в Авито и ЦИАН через Rest-App…";
        try
        {
            var store = new WindowsDpapiRestAppCredentialStore();
            var client = new RestAppApiClient();
            var result = await new MarketDataManager(new IMarketDataProvider[] { new RestAppAvitoProvider(store, client), new RestAppCianProvider(store, client) })
                .SearchAsync(request, null, lifetime.Token);
            // Offers the listing policy rejects are neither stored nor marked live, yet the
            // per-provider counts in the summary below still include them.
            var offers = result.Offers.Where(MarketListingPolicy.IsCacheable).ToList();
            await Task.Run(() => repository.UpsertListings(offers), lifetime.Token);
            // The live set is replaced only after the upsert succeeds, so a failed search leaves
            // the previous live keys in place.
            liveKeys.Clear();
            foreach (var offer in offers) liveKeys.Add(Key(offer));
            var errors = result.ProviderResults.Where(x => !string.IsNullOrWhiteSpace(x.ErrorMessage)).Select(x => x.ProviderName + ": " + x.ErrorMessage);
            // Per-provider counts come first, then any provider errors, joined with a dot
            // separator; RefreshLocalAsync appends this text to the status.
            searchSummary = string.Join(" · ", result.ProviderResults.Select(x => x.ProviderName + ": " + (x.Offers?.Count ?? 0)).Concat(errors));
            await RefreshLocalAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            AppLog.Warning("Rest-App search failed", exception);
            // Cancellation is ignored only when Dispose cancelled the lifetime. Any other failure
            // puts its message in both the status and the summary, so later status lines keep
            // showing it.
            StatusText = searchSummary = "Поиск не выполнен: " + exception.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Exchanges the local base with the shared market base on the server, when a server session is
    /// stored.
    /// </summary>
    public async Task SynchronizeServerAsync(bool forceLocalUpload)
    {
        if (IsBusy) return;
        // Without a stored server session the busy state is never entered and only the local count
        // is reported.
        var credentials = WindowsDpapiBraverioServerCredentialStore.StoredSession();
        if (credentials == null)
        {
            StatusText = "Общая база недоступна: нет входа в Компас оценка Server · локальных объектов: " + local.Count;
            return;
        }
        IsBusy = true;
        StatusText = "Синхронизация общей базы…";
        try
        {
            var summary = await new MarketServerSyncService(repository).SynchronizeAsync(credentials, lifetime.Token, forceLocalUpload);
            await RefreshLocalAsync();
            // The sync message replaces the found-count status that RefreshLocalAsync has just
            // written.
            StatusText = summary.Message;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            AppLog.Warning("Market sync failed", exception);
            StatusText = "Синхронизация не выполнена: " + exception.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Unlike search and sync, this neither checks nor sets IsBusy, so it can run alongside them.
    /// </summary>
    public async Task RefreshServerNotificationsAsync()
    {
        var credentials = WindowsDpapiBraverioServerCredentialStore.StoredSession();
        if (credentials == null)
        {
            // Without a session the list holds a single placeholder notification rather than
            // staying empty or stale.
            Notifications.ReplaceRange([new MarketNotificationViewModel { Kind = "Сервер", Title = "Уведомления недоступны", Description = "Уведомления приходят с Компас оценка Server. Выполните вход под серверной учётной записью.", Time = "", Color = "#F2B84B" }]);
            return;
        }
        try
        {
            var client = new BraverioServerClient();
            var items = await client.GetNotificationsAsync(credentials, false, 50, lifetime.Token);
            // Newest first; the colour follows the read flag as received, so items marked read
            // below still show as unread until the next refresh.
            Notifications.ReplaceRange(items.OrderByDescending(x => x.CreatedAt).Select(x => new MarketNotificationViewModel
            {
                Kind = x.Kind ?? "", Title = x.Title ?? "", Description = x.Message ?? "", Time = x.CreatedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm"),
                Color = x.IsRead ? "#7890A9" : "#3F8CFF"
            }));
            // Unread items are marked one request at a time after display; an exception stops the
            // loop, and the remaining items stay unread on the server.
            foreach (var item in items.Where(x => !x.IsRead)) await client.MarkNotificationReadAsync(credentials, item.Id, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            AppLog.Warning("Notifications were not loaded", exception);
            StatusText = "Уведомления не загружены: " + exception.Message;
        }
    }

    /// <summary>
    /// Falls back from source id to URL to address; a listing with none of them gets the source
    /// followed by a bare separator.
    /// </summary>
    private static string Key(MarketProperty value) => value.Source + "|" + (value.SourceId ?? value.Url ?? value.Address ?? "");

    /// <summary>
    /// A blank part matches everything; otherwise the trimmed part is searched for in the text
    /// using current-culture rules and ignoring case.
    /// </summary>
    private static bool Contains(string? text, string? part) => string.IsNullOrWhiteSpace(part) || (text ?? "").Contains(part.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Keeps only digits, commas and dots, turns commas into dots and parses invariantly. "от 1
    /// 200,5" becomes "1200.5", giving 1200.5, while "1.200,5" becomes "1.200.5" and fails. Zero
    /// and failures give null, meaning no bound.
    /// </summary>
    private static double? Number(string? value)
    {
        var text = new string((value ?? "").Where(x => char.IsDigit(x) || x == ',' || x == '.').ToArray()).Replace(',', '.');
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;
    }

    public void Dispose()
    {
        // Cancelling first makes pending awaits end in the OperationCanceledException filters
        // above, which then stay silent.
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
