/*
 * Tests PDF report generation, geography scoring, the geocoding cache, market analytics, the
 * narrative text and speech-response parsing. The PDF checks open the generated file with PdfPig
 * and search its text with all spaces stripped, so the expected phrases are written without
 * spaces.
 */
using Braverio.AI;
using Braverio.AI.Speech;
using Braverio.Analytics;
using Braverio.Core;
using Braverio.Geo;
using Braverio.Reports;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig;
using Xunit;

namespace Braverio.Tests;

public sealed class ReportAndAnalysisTests
{
    /// <summary>
    /// A fixed snapshot with one included comparable and one warning, shared by the report and
    /// narrative tests so every report section has something to print.
    /// </summary>
    private static ValuationResultSnapshot Result() => new()
    {
        AssessmentId = "a1", MarketValue = 31_000_000, LowerBound = 29_000_000, UpperBound = 33_000_000, PricePerSquareMeter = 108_771, ConfidenceScore = 74, RecommendedCount = 1,
        Comparables = new List<ComparableSnapshot> { new() { Source = "Авито", Address = "Московская область, Лесная улица, 3", Price = 29_800_000, Area = 278, Included = true, SimilarityScore = 88, Explanation = "Похожий дом", Breakdown = new SimilarityBreakdown() } },
        Warnings = new List<string> { "Мало аналогов" }
    };

    /// <summary>
    /// The page text without spaces, as the extractor does not always see the gaps between words.
    /// </summary>
    private static string Text(PdfDocument pdf) => string.Concat(pdf.GetPages().Select(x => x.Text)).Replace(" ", "").Replace("\u00A0", "");

    [Fact]
    public void PdfReportPrintsCyrillicValueWorkflowAndPhotos()
    {
        var photo = TestSupport.TempFile(".png");
        // A tiny 8×6 PNG is enough for the report to embed a photo, which the last assertion finds
        // as an image on some page.
        using (var image = new Image<Rgba32>(8, 6)) image.SaveAsPng(photo);
        var workflow = new ValuationCase { Number = "К-1", ReviewComment = "Проверено" };
        workflow.Documents.Add(new CaseDocument { Kind = CaseDocumentKind.PhotoExterior, FileName = "фасад.png", StoredPath = photo, IsPhoto = true });
        var output = TestSupport.TempFile(".pdf");
        new AssessmentPdfReportService().Generate(TestSupport.House(), Result(), workflow, "Иванов И.И.", output);

        using var pdf = PdfDocument.Open(output);
        var text = Text(pdf);
        Assert.Contains("ОТЧЁТОБОЦЕНКЕ", text);
        Assert.Contains("Московскаяобласть,тестовыйобъект", text);
        // Stripping spaces joins the digit groups, so "31000000₽" matches whichever space or
        // no-break space the report puts between thousands.
        Assert.Contains("31000000₽", text);
        Assert.Contains("Малоаналогов", text);
        Assert.Contains("фасад.png", text);
        // The author metadata is expected to carry the name passed to Generate.
        Assert.Equal("Иванов И.И.", pdf.Information.Author);
        Assert.Contains(pdf.GetPages(), x => x.GetImages().Any());
    }

    [Fact]
    public void ReportWithoutValuationSaysSo()
    {
        var output = TestSupport.TempFile(".pdf");
        // Passing null for the result goes through the overload without a workflow case, and the
        // report must state that no calculation has been done.
        new AssessmentPdfReportService().Generate(TestSupport.House(), null, "Проверка", output);
        using var pdf = PdfDocument.Open(output);
        Assert.Contains("Расчётещёневыполнен", Text(pdf));
    }

    [Fact]
    public void GeographyScoresByTypeRadiusAndCacheIgnoresCase()
    {
        // Scores depend on both distance and type: 0.5 for a flat gives 100, 5 for a flat gives
        // 50, 9 for a house still gives 75, and 100 for a plot gives 0. A house is therefore
        // judged more loosely than a flat at a similar distance.
        Assert.Equal(100, GeographyScoring.Score(0.5, "Квартира"));
        Assert.Equal(75, GeographyScoring.Score(9, "Дом"));
        Assert.Equal(50, GeographyScoring.Score(5, "Квартира"));
        Assert.Equal(0, GeographyScoring.Score(100, "Участок"));
        var cache = new GeocodingCache();
        var found = new GeocodingResult(new GeoPoint(55.76, 37.61), "Москва, Тверская 1", "тест");
        // The entry is stored with padding and capitals and looked up in lower case, so keys are
        // expected to be trimmed and compared case-insensitively. Assert.Same shows the stored
        // instance itself comes back.
        cache.Store(" Москва, Тверская 1 ", found);
        Assert.True(cache.TryGet("москва, тверская 1", out var cached));
        Assert.Same(found, cached);
        Assert.False(cache.TryGet("Казань", out _));
    }

    [Fact]
    public void MarketAnalyticsCountsMediansAndProfitableOffers()
    {
        // The zero-price listing is dropped, leaving 3. "Авито" and "авито" share the upper-cased
        // key, and the blank source goes under "Не указан". Prices of 9, 10 and 12 million give a
        // median of 10 million. Per m² they give 150,000, 200,000 and 240,000, with a median of
        // 200,000. Only the 150,000 listing lies below the 200,000 argument, which matches one
        // profitable offer.
        var listings = new[]
        {
            new MarketProperty { Source = "Авито", OfferPrice = 10_000_000, Area = 50 },
            new MarketProperty { Source = "авито", OfferPrice = 12_000_000, Area = 50 },
            new MarketProperty { Source = "", OfferPrice = 9_000_000, Area = 60 },
            new MarketProperty { Source = "ЦИАН", OfferPrice = 0, Area = 50 }
        };
        var snapshot = new MarketAnalyticsService().Calculate(listings, 200_000);
        Assert.Equal(3, snapshot.ListingCount);
        Assert.Equal(2, snapshot.ListingsBySource["АВИТО"]);
        Assert.Equal(1, snapshot.ListingsBySource["Не указан"]);
        Assert.Equal(10_000_000, snapshot.MedianPrice);
        Assert.Equal(200_000, snapshot.MedianPricePerSquareMeter);
        Assert.Equal(1, snapshot.ProfitableCount);
    }

    [Fact]
    public void NarrativeAndSpeechRules()
    {
        var narrative = new DeterministicValuationNarrativeService();
        // An assessment with no result gets a fixed sentence. Speech parsing reads "result" from a
        // Yandex response and rejects an OpenAI response that has no text.
        Assert.Equal("Автоматическая оценка ещё не выполнена.", narrative.CreateSummary(new Assessment(), null));
        Assert.Contains("объекта по адресу Московская область, тестовый объект", narrative.CreateSummary(TestSupport.House(), Result()));
        Assert.True(SpeechTranscriptionRules.TryParseYandexResponse(System.Text.Json.JsonDocument.Parse("{\"result\":\"найди аналоги\"}").RootElement, out var parsed));
        Assert.Equal("найди аналоги", parsed!.Text);
        Assert.False(SpeechTranscriptionRules.TryParseOpenAiResponse(System.Text.Json.JsonDocument.Parse("{}").RootElement, out _));
    }
}
