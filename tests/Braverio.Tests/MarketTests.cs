/*
 * Tests the market pipeline: the CSV, mock and callback providers, the text extractor that fills
 * in utilities from descriptions, duplicate merging, matching, and
 * AutomaticComparableSearchService, which queries every provider, merges the offers, ranks them
 * and values the subject. Providers are stubbed here so each test controls exactly which offers
 * enter the pipeline. TestSupport supplies a fixed house and an offer set that the counts below
 * assume holds four offers from each of the two sites.
 */
using Braverio.Application;
using Braverio.Core;
using Braverio.Matching;
using Braverio.Sources;
using Xunit;

namespace Braverio.Tests;

public sealed class MarketTests
{
    /// <summary>
    /// Throws from SearchAsync, so the service must turn a provider exception into a warning and a
    /// per-provider result instead of failing the whole search.
    /// </summary>
    private sealed class FailingProvider : IMarketDataProvider
    {
        public string Name => "Сломанный";
        public bool IsEnabled { get; set; } = true;
        public Task<ProviderStatus> CheckStatusAsync() => Task.FromResult(new ProviderStatus());
        public Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken) => throw new InvalidOperationException("нет ответа");
    }

    /// <summary>
    /// Filters TestSupport.Offers() by the exact Source string. The counts in these tests rely on
    /// four offers per site.
    /// </summary>
    private static List<MarketProperty> Source(string name) => TestSupport.Offers().Where(x => x.Source == name).ToList();

    [Fact]
    public async Task AutomaticSearchCountsSourcesMergesDuplicatesAndValues()
    {
        var avito = Source("Авито"); var cian = Source("ЦИАН");
        var first = avito[0];
        // The added CIAN offer copies every comparable field of the first Avito offer under a new
        // SourceId and URL, so the detector has to recognise it as the same property across
        // sources.
        cian.Add(new MarketProperty { Source = "ЦИАН", SourceId = "DUP", Url = "https://example.invalid/dup", Title = first.Title, PropertyType = first.PropertyType, Address = first.Address, Area = first.Area, LandAreaSotka = first.LandAreaSotka, Rooms = first.Rooms, OfferPrice = first.OfferPrice, Latitude = first.Latitude, Longitude = first.Longitude, Description = first.Description, Condition = first.Condition, Gas = TriState.Yes, Electricity = TriState.Yes });
        var progress = new List<AutomaticSearchProgress>();
        // There are three providers: four Avito offers, five CIAN offers and one that throws. The
        // 9 offers contain one duplicate, giving the eight unique offers asserted below, and the
        // failing provider still counts as the third result.
        var service = new AutomaticComparableSearchService(new IMarketDataProvider[] { new ManualProvider(_ => avito) { }, new ManualProvider(_ => cian), new FailingProvider() });
        // SynchronousProgress records each report inline, so progress.Last() is the final 100%
        // report as soon as the await returns.
        var result = await service.EvaluateAsync(TestSupport.House(), null, new SynchronousProgress<AutomaticSearchProgress>(progress.Add));

        Assert.Equal(3, result.ProviderResults.Count);
        Assert.Contains(result.Warnings, x => x.StartsWith("Сломанный: нет ответа"));
        Assert.Equal(1, result.DuplicateCount);
        Assert.Equal(8, result.UniqueCount);
        Assert.True(result.Recommended.Count >= 5);
        Assert.All(result.Recommended, x => Assert.False(string.IsNullOrWhiteSpace(x.Comment)));
        Assert.NotNull(result.Valuation);
        Assert.InRange(result.Valuation!.MarketValue, result.Valuation.LowerBound, result.Valuation.UpperBound);
        Assert.Equal(100, progress.Last().Percent);
    }

    [Fact]
    public async Task ProvidersNamedAfterTheSitesAreCountedSeparately()
    {
        // The providers carry the site names themselves, and each site's four offers are expected
        // to appear in its own count.
        var avito = new StaticNamed("Авито", Source("Авито")); var cian = new StaticNamed("ЦИАН", Source("ЦИАН"));
        var result = await new AutomaticComparableSearchService(new IMarketDataProvider[] { avito, cian }).EvaluateAsync(TestSupport.House(), null);
        Assert.Equal(4, result.AvitoCount);
        Assert.Equal(4, result.CianCount);
    }

    private sealed class StaticNamed(string name, IList<MarketProperty> offers) : IMarketDataProvider
    {
        public string Name => name;
        public bool IsEnabled { get; set; } = true;
        public Task<ProviderStatus> CheckStatusAsync() => Task.FromResult(new ProviderStatus { ProviderName = name, State = ProviderState.Ready });
        public Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken) => Task.FromResult(new SearchResult { ProviderName = name, Offers = offers });
    }

    [Fact]
    public async Task NoOffersGiveATechnicalErrorAndNoValue()
    {
        // A disabled provider is expected to leave no usable source at all, which yields this
        // technical error and no valuation. With only a failing provider, the error is that
        // provider's message prefixed by its name.
        var disabled = new MockProvider { IsEnabled = false };
        var result = await new AutomaticComparableSearchService(new IMarketDataProvider[] { disabled }).EvaluateAsync(TestSupport.House(), null);
        Assert.Equal("Нет подключённых источников Rest-App.", result.TechnicalError);
        Assert.Null(result.Valuation);
        var failed = await new AutomaticComparableSearchService(new IMarketDataProvider[] { new FailingProvider() }).EvaluateAsync(TestSupport.House(), null);
        Assert.Equal("Сломанный: нет ответа", failed.TechnicalError);
    }

    [Fact]
    public async Task HistoricalOffersJoinAndTestSourcesAreDropped()
    {
        var live = Source("Авито").Take(2).ToList();
        // History adds the four CIAN offers plus one offer relabelled with a "Тест · " source.
        // With 2 live and 4 historical offers giving 6 unique, history must join the live results
        // and the relabelled test offer must be dropped.
        var history = Source("ЦИАН").Concat(TestSupport.Offers().Take(1).Select(x => { x.Source = "Тест · Авито"; x.SourceId = "T"; return x; })).ToList();
        var result = await new AutomaticComparableSearchService(new IMarketDataProvider[] { new ManualProvider(_ => live) }).EvaluateAsync(TestSupport.House(), history);
        Assert.Equal(6, result.UniqueCount);
    }

    [Fact]
    public async Task MarketSourcesReadTheirData()
    {
        var request = new PropertySearchRequest { PropertyType = "Квартира", Location = "Москва", MinimumArea = 40, MaximumArea = 60 };
        var csv = TestSupport.TempFile(".csv");
        // The rows exercise the CSV dialect: semicolon separators, a quoted title containing a
        // separator, comma and dot decimals, an empty published date, and a blank line that is
        // skipped.
        File.WriteAllLines(csv, new[]
        {
            "source;id;url;title;type;address;lat;lon;area;land;price;published;gas;condition;seller",
            "Фид;F1;https://example.invalid/1;\"Квартира; 2 комнаты\";Квартира;Москва, Тверская 1;55,75;37,61;52,5;0;15000000;2026-11-01;Да;Хорошее;Собственник",
            "",
            "Фид;F2;https://example.invalid/2;Квартира;Квартира;Москва, Тверская 2;55.76;37.62;48;0;14000000;;1;Среднее;Агентство"
        });
        var imported = await new ImportProvider(csv).SearchAsync(request, null!, CancellationToken.None);
        Assert.Equal(2, imported.Offers.Count);
        Assert.Equal("Квартира; 2 комнаты", imported.Offers[0].Title);
        Assert.Equal(52.5, imported.Offers[0].Area);
        Assert.Equal(TriState.Yes, imported.Offers[0].Gas);
        Assert.Equal(TriState.No, imported.Offers[1].Gas);
        Assert.Equal(ProviderState.Ready, imported.Status!.State);
        // A row with fewer fields than the header is expected to raise InvalidDataException. A
        // missing file should only report Unavailable from the status check.
        File.WriteAllLines(csv, new[] { "header", "too;few" });
        await Assert.ThrowsAsync<InvalidDataException>(() => new ImportProvider(csv).SearchAsync(request, null!, CancellationToken.None));
        Assert.Equal(ProviderState.Unavailable, (await new ImportProvider(csv + ".missing").CheckStatusAsync()).State);

        var mock = await new MockProvider().SearchAsync(request, null!, CancellationToken.None);
        // MockProvider is expected to produce 160 offers, each with an area between 12 and 72.5 m²
        // (50 × 1.45).
        Assert.Equal(160, mock.Offers.Count);
        Assert.All(mock.Offers, x => Assert.InRange(x.Area, 12, 50 * 1.45));
        // ManualProvider hands the request to its callback, and here the location is echoed back
        // as the title.
        var manual = await new ManualProvider(r => new List<MarketProperty> { new() { Title = r.Location } }).SearchAsync(request, null!, CancellationToken.None);
        Assert.Equal("Москва", manual.Offers.Single().Title);
    }

    [Fact]
    public void TextExtractorReadsUtilitiesPowerAndEvidence()
    {
        // The description carries gas, electricity and a power figure. Both utilities should
        // become Yes, the matched phrase should be kept under Evidence.Gas and the bare number
        // under PowerKw.
        var offer = new MarketProperty { Title = "Дом", Description = "Магистральный газ подведен в дом, электричество 15 кВт, есть баня и гараж." };
        new PropertyTextExtractor().Enrich(offer);
        Assert.Equal(TriState.Yes, offer.Gas);
        Assert.Equal(TriState.Yes, offer.Electricity);
        Assert.Contains("газ", offer.ExtraProperties["Evidence.Gas"]);
        Assert.Equal("15", offer.ExtraProperties["PowerKw"]);
        // An explicit negation of gas is expected to set No, and an Electricity that was already
        // No stays No.
        var without = new MarketProperty { Description = "Дом без газа. Свет по границе.", Gas = TriState.Unknown, Electricity = TriState.No };
        new PropertyTextExtractor().Enrich(without);
        Assert.Equal(TriState.No, without.Gas);
        Assert.Equal(TriState.No, without.Electricity);
        // "газоном" starts with the same letters as the word for gas, so this checks that such a
        // word leaves Gas Unknown.
        var lawn = new MarketProperty { Description = "Участок с газоном." };
        new PropertyTextExtractor().Enrich(lawn);
        Assert.Equal(TriState.Unknown, lawn.Gas);
    }

    [Fact]
    public void DuplicatesMergeAcrossSourcesAndKeepBothUrls()
    {
        var offers = Source("Авито");
        // The copy differs from its Avito twin only in source, id and URL. Merging should fold it
        // in, leaving 4 unique offers, mark the merged source with " + " and keep the copy's URL
        // in OriginalUrls.
        var copy = Source("Авито")[0]; copy.Source = "ЦИАН"; copy.SourceId = "C"; copy.Url = "https://example.invalid/cian";
        var result = new DuplicateDetector().Merge(offers.Append(copy));
        Assert.Equal(1, result.DuplicateCount);
        Assert.Equal(4, result.UniqueProperties.Count);
        var merged = result.UniqueProperties.Single(x => x.Source.Contains(" + "));
        Assert.Contains("https://example.invalid/cian", merged.ExtraProperties["OriginalUrls"]);
    }

    [Fact]
    public void MatchingRanksCloseOffersAndFiltersIncomparableOnes()
    {
        var offers = TestSupport.Offers();
        // The FAR offer is placed at distant coordinates and a low price, so the hard filter must
        // reject it while all eight fixture offers pass.
        offers.Add(new MarketProperty { Source = "Авито", SourceId = "FAR", PropertyType = "Дом", Address = "Далеко", Area = 60, OfferPrice = 5_000_000, Latitude = 56.9, Longitude = 39.9 });
        var matches = new MatchingEngine().Match(TestSupport.House(), offers);
        Assert.False(matches.Single(x => x.Property.SourceId == "FAR").HardFilterAccepted);
        var accepted = matches.Where(x => x.HardFilterAccepted).ToList();
        Assert.Equal(8, accepted.Count);
        Assert.All(accepted, x => { Assert.InRange(x.SimilarityScore, 50, 100); Assert.NotNull(x.Breakdown); });
        // The weights of accepted offers must sum to 100 to zero decimal places, which makes them
        // shares in percent.
        Assert.Equal(100, accepted.Sum(x => x.Weight), 0);
    }
}

/// <summary>
/// Progress&lt;T&gt; posts each report to the captured synchronization context or the thread pool,
/// so some reports could arrive after the awaited call returns. This class calls the handler on the
/// reporting thread instead, so every report is recorded before the test continues.
/// </summary>
internal sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
{
    public void Report(T value) => handler(value);
}
