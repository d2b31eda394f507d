/*
 * Runs an automatic comparable search and valuation for one assessed property. EvaluateAsync
 * builds a search request from the subject, queries every provider through MarketDataManager, and
 * adds non-mock historical records. It then merges duplicates and scores candidates with
 * MatchingEngine. Candidates are narrowed by widening radius steps until enough quality analogues
 * remain, the best are marked as included, and the valuation runs only when at least three are
 * recommended. Progress is reported as stage, message and a clamped percent throughout.
 */
using Braverio.Core;
using Braverio.Matching;
using Braverio.Sources;
using Braverio.Valuation;

namespace Braverio.Application;

/// <summary>
/// Area factors multiply the subject's area to get the request bounds, and radius steps are tried
/// in the given order. The array must be non-empty because Last() and Max() throw on an empty
/// sequence.
/// </summary>
public sealed class AutomaticSearchOptions { public double MinimumAreaFactor { get; set; } = .75; public double MaximumAreaFactor { get; set; } = 1.25; public double MinimumLandAreaFactor { get; set; } = .65; public double MaximumLandAreaFactor { get; set; } = 1.40; public double[] RadiusStepsKm { get; set; } = {3, 5, 10, 20}; public int MinimumQualityAnalogues { get; set; } = 5; public int MaximumRecommendedAnalogues { get; set; } = 8; public double MinimumSimilarityScore { get; set; } = 65; }
public sealed class AutomaticSearchProgress { public string? Stage { get; set; } public string? Message { get; set; } public int Current { get; set; } public int Total { get; set; } public int Percent { get; set; } }
public sealed class MarketStatistics { public int Count { get; set; } public long MedianPrice { get; set; } public long MedianPricePerSquareMeter { get; set; } public long Percentile25 { get; set; } public long Percentile75 { get; set; } public long Minimum { get; set; } public long Maximum { get; set; } }
/// <summary>
/// HasSufficientData mirrors the rule in EvaluateAsync: a valuation is only produced when three or
/// more analogues are recommended.
/// </summary>
public sealed class AutomaticValuationResult { public PropertySearchRequest? SearchParameters { get; set; } public IList<SearchResult> ProviderResults { get; set; } = new List<SearchResult>(); public IList<ComparableProperty> Comparables { get; set; } = new List<ComparableProperty>(); public IList<ComparableProperty> Recommended { get; set; } = new List<ComparableProperty>(); public MarketStatistics? Statistics { get; set; } public ValuationCalculation? Valuation { get; set; } public IList<string> Warnings { get; set; } = new List<string>(); public int AvitoCount { get; set; } public int CianCount { get; set; } public int UniqueCount { get; set; } public int DuplicateCount { get; set; } public int SuitableCount { get; set; } public double SelectedRadiusKm { get; set; } public bool HasSufficientData => Recommended.Count >= 3 && Valuation is not null; public string? TechnicalError { get; set; } }

public sealed class AutomaticComparableSearchService
{
    private readonly IList<IMarketDataProvider> providers; private readonly AutomaticSearchOptions options;
    /// <summary>
    /// Null providers are dropped so the search manager never receives a null entry, and missing
    /// options fall back to defaults.
    /// </summary>
    public AutomaticComparableSearchService(IEnumerable<IMarketDataProvider> providers, AutomaticSearchOptions? options = null) { this.providers = (providers ?? Enumerable.Empty<IMarketDataProvider>()).Where(x => x is not null).ToList(); this.options = options ?? new AutomaticSearchOptions(); }
    public async Task<AutomaticValuationResult> EvaluateAsync(Assessment subject, IEnumerable<MarketProperty>? historical, IProgress<AutomaticSearchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (subject is null) throw new ArgumentNullException(nameof(subject));
        // Type and address are required before any search, since BuildRequest copies them into the
        // provider request.
        if (string.IsNullOrWhiteSpace(subject.PropertyType)) throw new InvalidOperationException("Укажите тип объекта оценки.");
        if (string.IsNullOrWhiteSpace(subject.Address)) throw new InvalidOperationException("Укажите адрес объекта оценки.");
        Report(progress, "Определение объекта", "Параметры объекта проверены", 5);
        var request = BuildRequest(subject);
        cancellationToken.ThrowIfCancellationRequested(); Report(progress, "Поиск источников", "Параллельный запрос Авито и ЦИАН через Rest-App", 12);
        var market = await new MarketDataManager(providers).SearchAsync(request, new ProviderProgressAdapter(progress), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var result = new AutomaticValuationResult { SearchParameters = request, ProviderResults = market.ProviderResults };
        // Counts come from provider-name substrings, so a provider whose name contains neither
        // word counts toward neither total.
        result.AvitoCount = CountFor(market.ProviderResults, "авито"); result.CianCount = CountFor(market.ProviderResults, "циан");
        foreach (var item in market.ProviderResults.Where(x => !string.IsNullOrWhiteSpace(x.ErrorMessage))) result.Warnings.Add($"{item.ProviderName}: {item.ErrorMessage}");
        // With no offers the method returns early with only provider results, counts and warnings,
        // leaving statistics and valuation null.
        if (market.Offers.Count == 0)
        {
            var technicalError = market.ProviderResults.Count == 0
                ? "Нет подключённых источников Rest-App."
                : string.Join("; ", market.ProviderResults.Select(x => $"{x.ProviderName}: {x.ErrorMessage ?? (x.Status is null ? "нет статуса" : x.Status.Message)}"));
            result.TechnicalError = technicalError; result.Warnings.Add("Не удалось получить рыночные данные. " + technicalError); Report(progress, "Поиск источников", "Рыночные данные не получены", 100); return result;
        }
        Report(progress, "Нормализация", market.Offers.Count + " / " + market.Offers.Count, 38);
        // Historical records are normalized before merging; null or mock-sourced ones are skipped.
        var marketItems = new List<MarketProperty>(market.Offers); foreach (var item in historical ?? Enumerable.Empty<MarketProperty>()) if (!IsMock(item)) marketItems.Add(PropertyNormalizer.Normalize(item));
        var merged = new DuplicateDetector().Merge(marketItems); result.UniqueCount = merged.UniqueProperties.Count; result.DuplicateCount = merged.DuplicateCount; Report(progress, "Дубликаты", "Объединено дублей: " + merged.DuplicateCount, 52);
        // Every candidate starts excluded so that, after selection, Included marks exactly the
        // recommended set.
        var all = new MatchingEngine().Match(subject, merged.UniqueProperties, cancellationToken); foreach (var item in all) item.Included = false;
        var selectedRadius = options.RadiusStepsKm.Last(); var filtered = new List<ComparableProperty>();
        foreach (var radius in options.RadiusStepsKm)
        {
            // Without both coordinates the distance test is skipped, so every radius step yields
            // the same list.
            filtered = all.Where(x => x.HardFilterAccepted && x.SimilarityScore >= options.MinimumSimilarityScore && (!HasCoordinates(subject) || x.DistanceKm <= radius)).ToList();
            // The percent grows with the radius, capped at 18 extra: 3 km gives 61 and 20 km gives
            // 76. The radius is recorded before the break check, so a full pass without success
            // leaves the widest step selected.
            Report(progress, "Расширение поиска", "В радиусе " + radius.ToString("0.#") + " км найдено " + filtered.Count + " качественных аналогов", 58 + (int)Math.Min(18, radius)); selectedRadius = radius;
            if (filtered.Count >= options.MinimumQualityAnalogues) break;
            // A warning is added for every step that falls short, including the last one.
            result.Warnings.Add("В радиусе " + radius.ToString("0.#") + " км найдено " + filtered.Count + " качественных аналогов. Поиск расширен.");
        }
        // At most MaximumRecommendedAnalogues of the highest-scoring filtered analogues are kept,
        // 8 by default.
        var recommended = filtered.OrderByDescending(x => x.SimilarityScore).Take(options.MaximumRecommendedAnalogues).ToList(); foreach (var item in recommended) item.Included = true;
        result.Comparables = all; result.Recommended = recommended; result.SuitableCount = all.Count(x => x.HardFilterAccepted); result.SelectedRadiusKm = selectedRadius;
        // Statistics use hard-filter acceptance and the selected radius but not the similarity
        // threshold, so they can cover more listings than the recommended set.
        result.Statistics = CalculateStatistics(all.Where(x => x.HardFilterAccepted && (!HasCoordinates(subject) || x.DistanceKm <= selectedRadius)).Select(x => x.Property));
        Report(progress, "Расчёт похожести", "Рекомендовано аналогов: " + recommended.Count, 86);
        if (recommended.Count >= 3) { result.Valuation = new ValuationEngine().Calculate(subject, recommended); Report(progress, "Формирование оценки", "Предварительная стоимость рассчитана", 100); }
        else { result.Warnings.Add("Недостаточно сопоставимых рыночных предложений. Уверенность оценки низкая; точная стоимость не сформирована."); Report(progress, "Формирование оценки", "Недостаточно данных для точной стоимости", 100); }
        return result;
    }
    private PropertySearchRequest BuildRequest(Assessment subject)
    {
        // A missing or non-positive area becomes 0, and the matching bounds are then left null, so
        // that dimension is unconstrained.
        var subjectArea = subject.TotalArea ?? 0; var landArea = subject.Land?.AreaSotka ?? 0;
        // The provider is asked for the widest radius step, and narrowing happens locally. With
        // the default factors, a 100 m² house gets bounds of 75 to 125 m². An empty deal type
        // defaults to sale.
        var request = new PropertySearchRequest { AssessmentId = subject.Id, PropertyType = subject.PropertyType, DealType = string.IsNullOrWhiteSpace(subject.DealType) ? "Продажа" : subject.DealType, Location = subject.Address, Latitude = subject.Latitude, Longitude = subject.Longitude, RadiusKm = options.RadiusStepsKm.Max(), MinimumArea = subjectArea <= 0 ? null : subjectArea * options.MinimumAreaFactor, MaximumArea = subjectArea <= 0 ? null : subjectArea * options.MaximumAreaFactor, MinimumLandArea = landArea <= 0 ? null : landArea * options.MinimumLandAreaFactor, MaximumLandArea = landArea <= 0 ? null : landArea * options.MaximumLandAreaFactor, GasPreference = subject.Land?.Gas ?? TriState.Unknown };
        // Only a confirmed Yes makes gas or electricity a required feature; Unknown and No add
        // nothing.
        if (subject.Land?.Gas == TriState.Yes) request.RequiredFeatures.Add("Газ"); if (subject.Land?.Electricity == TriState.Yes) request.RequiredFeatures.Add("Электричество");
        // Characteristics whose value is "Yes", in any case, become preferred features under their
        // key.
        foreach (var item in subject.Characteristics.Where(x => string.Equals(x.Value, "Yes", StringComparison.OrdinalIgnoreCase))) request.PreferredFeatures.Add(item.Key);
        return request;
    }
    private static MarketStatistics CalculateStatistics(IEnumerable<MarketProperty> source)
    {
        // Prices and per-meter prices are filtered separately, so a listing with a price but no
        // per-meter value still counts.
        var prices = source.Where(x => x is not null && x.OfferPrice > 0).Select(x => x.OfferPrice).OrderBy(x => x).ToList();
        var perMeter = source.Where(x => x is not null && x.PricePerSquareMeter > 0).Select(x => x.PricePerSquareMeter).OrderBy(x => x).ToList();
        // When no positive prices exist, all statistics stay zero, even if per-meter values exist.
        if (prices.Count == 0) return new MarketStatistics();
        return new MarketStatistics { Count = prices.Count, MedianPrice = Percentile(prices, .5), MedianPricePerSquareMeter = perMeter.Count == 0 ? 0 : Percentile(perMeter, .5), Percentile25 = Percentile(prices, .25), Percentile75 = Percentile(prices, .75), Minimum = prices.First(), Maximum = prices.Last() };
    }
    /// <summary>
    /// Interpolates linearly between neighbouring ranks. For [100, 200, 300, 400] and p = .25, rank
    /// = 0.75, so the result is 100 + 100 × 0.75 = 175.
    /// </summary>
    private static long Percentile(IList<long> sorted, double p) { if (sorted.Count == 0) return 0; var rank = (sorted.Count - 1) * p; var lower = (int)Math.Floor(rank); var upper = (int)Math.Ceiling(rank); return lower == upper ? sorted[lower] : (long)Math.Round(sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower)); }
    /// <summary>
    /// Matches the name as a case-insensitive substring and sums the offer counts of all matching
    /// results, treating null offer lists as zero.
    /// </summary>
    private static int CountFor(IEnumerable<SearchResult> results, string name) => results.Where(x => (x.ProviderName ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Sum(x => x.Offers?.Count ?? 0);
    private static bool HasCoordinates(Assessment subject) => subject.Latitude.HasValue && subject.Longitude.HasValue;
    /// <summary>
    /// Null values count as mock so they are skipped along with records whose source contains
    /// either marker. The Cyrillic marker uses culture-aware case folding.
    /// </summary>
    private static bool IsMock(MarketProperty? value) => value is null || (value.Source ?? "").IndexOf("mock", StringComparison.OrdinalIgnoreCase) >= 0 || (value.Source ?? "").IndexOf("тест", StringComparison.CurrentCultureIgnoreCase) >= 0;
    /// <summary>
    /// Percent is clamped to 0–100 whatever the caller passes.
    /// </summary>
    private static void Report(IProgress<AutomaticSearchProgress>? progress, string stage, string message, int percent) { progress?.Report(new AutomaticSearchProgress { Stage = stage, Message = message, Percent = Math.Max(0, Math.Min(100, percent)) }); }
    /// <summary>
    /// Converts per-source progress from the market search into the service's progress type.
    /// </summary>
    private sealed class ProviderProgressAdapter : IProgress<SourceProgress>
    {
        private readonly IProgress<AutomaticSearchProgress>? target; public ProviderProgressAdapter(IProgress<AutomaticSearchProgress>? target) => this.target = target;
        /// <summary>
        /// Every source update reports a fixed 20 percent, so bars stay still during the provider
        /// search while messages change. The total is only shown when positive.
        /// </summary>
        public void Report(SourceProgress value) { if (target is null || value is null) return; target.Report(new AutomaticSearchProgress { Stage = "Поиск " + value.Source, Message = value.Processed + (value.Total > 0 ? " / " + value.Total : "") + " · " + value.Status, Current = value.Processed, Total = value.Total, Percent = 20 }); }
    }
}
