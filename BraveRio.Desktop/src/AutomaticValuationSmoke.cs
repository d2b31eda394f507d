/*
 * Runs an end-to-end self-check of automatic valuation against the repository. It saves a test
 * house assessment and feeds eight generated offers plus one cross-source copy through two
 * in-memory providers. It then checks the counts, deduplication, the recommended set and their
 * explanations. Next it checks text extraction on a sample ad, stores and reloads a result
 * snapshot built by ToSnapshot, and renders a PDF report from it. Finally it walks a valuation
 * case through documents and status changes. A failed check throws InvalidOperationException, and
 * once saved the assessment is deleted in the finally block even when a check fails.
 */
using System.IO;
using System.Text;
using Braverio.Application;
using Braverio.Core;
using Braverio.Database;
using Braverio.Reports;
using Braverio.Sources;

namespace BraveRio.Desktop;

internal static class AutomaticValuationSmoke
{
    /// <summary>
    /// userId becomes the owner, creator, assignee, inspector and reviewer of every test record;
    /// when reportOutput is given, the PDF is kept at that path instead of a temporary file.
    /// </summary>
    public static async Task RunAsync(AssessmentRepository repository, string userId,
        string? reportOutput = null)
    {
        // The subject is a 285 m² house on 18 sotka with all four utilities, placed at the
        // coordinates the generated offers start from, so offer 0 sits on the same point.
        var subject = new Assessment
        {
            Number = "AUTO-SMOKE",
            OwnerUserId = userId,
            PropertyType = "Дом",
            DealType = "Продажа",
            Address = "Московская область, тестовый объект",
            TotalArea = 285,
            Latitude = 55.75,
            Longitude = 37.62,
            Description = "Жилой дом с участком",
            Land = { AreaSotka = 18, Gas = TriState.Yes, Electricity = TriState.Yes, Water = TriState.Yes, Sewerage = TriState.Yes }
        };
        subject.Characteristics["Rooms"] = "5";
        subject.Characteristics["Condition"] = "Хорошее";
        // Saved before the try block, so the finally block only runs for an assessment that was
        // actually stored; its Id links the snapshot and the case below.
        repository.Save(subject);
        try
        {
            var offers = new List<MarketProperty>();
            var streets = new[] { "Берёзовая", "Сосновая", "Лесная", "Полевая", "Речная", "Садовая", "Озёрная", "Центральная" };
            // Offer i gets area 270+4i (270–298 m²), price 28,500,000+650,000·i (up to 33,050,000)
            // and land 16+0.5i sotka; even i go to "Авито" and odd i to "ЦИАН", four each.
            for (var i = 0; i < 8; i++)
            {
                // Latitude steps 0.012 with i modulo 4, and longitude steps 0.018 once i reaches 4
                // through integer division; for example i=5 lands at 55.762, 37.638, giving a 4×2
                // grid near the subject.
                offers.Add(new MarketProperty
                {
                    Source = i % 2 == 0 ? "Авито" : "ЦИАН",
                    SourceId = "S" + i,
                    Url = "https://example.invalid/offer/" + i,
                    Title = "Дом " + (270 + i * 4) + " м²",
                    PropertyType = "Дом",
                    Address = "Московская область, " + streets[i] + " улица, " + (i + 1),
                    Area = 270 + i * 4,
                    LandAreaSotka = 16 + i * .5,
                    Rooms = 5,
                    OfferPrice = 28_500_000 + i * 650_000,
                    Latitude = 55.75 + (i % 4) * .012,
                    Longitude = 37.62 + (i / 4) * .018,
                    PublishedAt = DateTime.Today.AddDays(-i),
                    Description = "Магистральный газ подведен в дом. Центральное водоснабжение, септик. Электричество 15 кВт. Хороший ремонт, гараж.",
                    Condition = "Хорошее", Gas = TriState.Yes, Electricity = TriState.Yes,
                    Water = TriState.Yes, Sewerage = TriState.Yes
                });
            }
            // Copies offer 0, which belongs to "Авито", under the other source; it differs only in
            // source, SourceId, Url and the unset PublishedAt.
            var duplicate = new MarketProperty
            {
                Source = "ЦИАН", SourceId = "DUP-CIAN", Url = "https://example.invalid/cian/duplicate",
                Title = offers[0].Title, PropertyType = offers[0].PropertyType, Address = offers[0].Address, Area = offers[0].Area,
                LandAreaSotka = offers[0].LandAreaSotka, Rooms = offers[0].Rooms, OfferPrice = offers[0].OfferPrice,
                Latitude = offers[0].Latitude, Longitude = offers[0].Longitude,
                Description = offers[0].Description, Condition = offers[0].Condition, Gas = TriState.Yes,
                Electricity = TriState.Yes, Water = TriState.Yes, Sewerage = TriState.Yes
            };
            var avito = offers.Where(x => x.Source == "Авито").ToList();
            // The duplicate joins the "ЦИАН" list, so that source has five offers against four
            // from "Авито".
            var cian = offers.Where(x => x.Source == "ЦИАН").Concat(new[] { duplicate }).ToList();
            var service = new AutomaticComparableSearchService([
                new StaticProvider("Авито", avito),
                new StaticProvider("ЦИАН", cian)
            ]);
            var result = await service.EvaluateAsync(subject, Array.Empty<MarketProperty>());
            // Per-source counts must equal the raw list sizes (4 and 5), so they are expected
            // before deduplication, and at least one duplicate must be detected.
            if (result.AvitoCount != avito.Count || result.CianCount != cian.Count || result.DuplicateCount < 1)
                throw new InvalidOperationException("Не пройдена проверка параллельного поиска и дедупликации аналогов.");
            // Requires at least five recommended comparables and a positive market value; the null
            // check also covers ToSnapshot, which reads Valuation without one.
            if (result.Recommended.Count < 5 || result.Valuation is null || result.Valuation.MarketValue <= 0)
                throw new InvalidOperationException("Автоматическая оценка не сформировала достаточный набор аналогов.");
            if (result.Recommended.Any(x => x.Breakdown is null || string.IsNullOrWhiteSpace(x.Comment)))
                throw new InvalidOperationException("Не сформировано объяснение сходства аналогов.");
            // Checks the text extractor on its own: from the ad text alone, Enrich must set gas
            // and electricity to Yes, keep evidence for gas and store power as the string "15".
            var deterministic = new MarketProperty { Title = "Дом", Description = "Магистральный газ подведен в дом, электричество 15 кВт, есть баня и гараж." };
            new PropertyTextExtractor().Enrich(deterministic);
            if (deterministic.Gas != TriState.Yes || deterministic.Electricity != TriState.Yes ||
                !deterministic.ExtraProperties.ContainsKey("Evidence.Gas") ||
                deterministic.ExtraProperties["PowerKw"] != "15")
                throw new InvalidOperationException("Не пройдена проверка извлечения характеристик из текста объявления.");

            // Round trip through the history store: the reloaded latest result must carry the same
            // market value and at least five comparables.
            var snapshot = ToSnapshot(subject, userId, result);
            IValuationResultRepository results = repository;
            results.SaveValuationResult(snapshot);
            var latest = results.GetLatestValuationResult(subject.Id);
            if (latest is null || latest.MarketValue != snapshot.MarketValue || latest.Comparables.Count < 5)
                throw new InvalidOperationException("Результат автоматической оценки не сохраняется в истории.");
            // Without reportOutput the PDF goes to a file named with the process id in a
            // BraveRio-tests temp folder, so two concurrent runs do not share one file.
            var output = string.IsNullOrWhiteSpace(reportOutput)
                ? Path.Combine(Path.GetTempPath(), "BraveRio-tests",
                    $"automatic-valuation-report-{Environment.ProcessId}.pdf")
                : reportOutput;
            new AssessmentPdfReportService().Generate(subject, latest, "Автоматическая проверка", output);
            var pdf = File.ReadAllBytes(output);
            // The report passes only if it is at least 30,000 bytes long and begins with the %PDF-
            // header; Math.Min keeps the header read inside a file shorter than 8 bytes.
            if (pdf.Length < 30_000 || Encoding.ASCII.GetString(pdf, 0, Math.Min(8, pdf.Length)).IndexOf("%PDF-", StringComparison.Ordinal) != 0)
                throw new InvalidOperationException("PDF-отчёт не сформирован.");
            // Only the temporary report is removed, and a failed delete is swallowed so it cannot
            // fail the run.
            if (string.IsNullOrWhiteSpace(reportOutput))
            {
                try { File.Delete(output); } catch { }
            }

            // The same repository also serves as the workflow case store.
            IValuationCaseRepository cases = repository;
            var workflow = new ValuationCase
            {
                AssessmentId = subject.Id,
                Number = subject.Number,
                Address = subject.Address,
                PropertyType = subject.PropertyType,
                Status = ValuationWorkflowStatus.InProgress,
                CreatedBy = userId,
                AssignedTo = userId,
                InspectorUserId = userId,
                Reviewer = userId,
                CustomerName = "Тестовый заказчик",
                Source = "Домклик"
            };
            // Besides the case, SaveCase takes the acting user, a source label, an event title and
            // a comment; workflow.Id from here on ties the documents to this case.
            cases.SaveCase(workflow, userId, "Автоматическая проверка", "Создана заявка", "Проверка рабочего процесса");
            cases.AddDocument(new CaseDocument
            {
                ValuationCaseId = workflow.Id,
                Kind = CaseDocumentKind.Ownership,
                FileName = "право.pdf",
                StoredPath = "test://ownership",
                SizeBytes = 100
            }, userId, "Автоматическая проверка");
            cases.AddDocument(new CaseDocument
            {
                ValuationCaseId = workflow.Id,
                Kind = CaseDocumentKind.PhotoExterior,
                FileName = "фасад.jpg",
                StoredPath = "test://photo",
                SizeBytes = 100,
                IsPhoto = true
            }, userId, "Автоматическая проверка");
            // Reloaded so the checks below see the stored case with its documents rather than the
            // local object.
            workflow = cases.GetCase(workflow.Id);
            // Passes only if CardCompleteness reports the case complete for this subject, the
            // journal holds at least three events after one save and two document additions, and
            // the case is listed for userId.
            if (!CardCompleteness.Check(workflow, subject).IsComplete ||
                cases.ListEvents(workflow.Id).Count < 3 ||
                cases.ListCases(userId, false, 20, 0).All(x => x.Id != workflow.Id))
            {
                throw new InvalidOperationException("Не пройдена проверка реестра, комплектности и журнала заявок.");
            }
            // Moves the status from InProgress to UnderReview to Approved, saving each step with
            // its own event title; the final reload confirms that the last status was stored.
            workflow.Status = ValuationWorkflowStatus.UnderReview;
            cases.SaveCase(workflow, userId, "Автоматическая проверка", "Передано на проверку", "");
            workflow.Status = ValuationWorkflowStatus.Approved;
            cases.SaveCase(workflow, userId, "Автоматическая проверка", "Утверждено", "");
            if (cases.GetCase(workflow.Id).Status != ValuationWorkflowStatus.Approved)
                throw new InvalidOperationException("Переходы статусов заявки не сохраняются.");
        }
        finally
        {
            repository.Delete(subject.Id);
        }
    }

    /// <summary>
    /// Flattens an automatic valuation result into a stored snapshot; result.Valuation and
    /// result.Statistics are read without null checks, and CreatedAt uses local time.
    /// </summary>
    internal static ValuationResultSnapshot ToSnapshot(Assessment subject, string userId, AutomaticValuationResult result)
    {
        var snapshot = new ValuationResultSnapshot
        {
            AssessmentId = subject.Id, UserId = userId, CreatedAt = DateTime.Now,
            SearchParametersSummary = "Автоматическая проверка", AvitoCount = result.AvitoCount,
            CianCount = result.CianCount, UniqueCount = result.UniqueCount,
            RecommendedCount = result.Recommended.Count, SelectedRadiusKm = result.SelectedRadiusKm,
            MarketCount = result.Statistics.Count, MedianPrice = result.Statistics.MedianPrice,
            MedianPricePerSquareMeter = result.Statistics.MedianPricePerSquareMeter,
            Percentile25 = result.Statistics.Percentile25, Percentile75 = result.Statistics.Percentile75,
            MarketValue = result.Valuation.MarketValue, LowerBound = result.Valuation.LowerBound,
            UpperBound = result.Valuation.UpperBound,
            PricePerSquareMeter = result.Valuation.PricePerSquareMeter,
            ConfidenceScore = result.Valuation.ConfidenceScore
        };
        // Every entry in result.Comparables is copied with its Included flag, while
        // RecommendedCount stores only Recommended.Count.
        foreach (var item in result.Comparables)
        {
            // AdjustmentsSummary joins each adjustment as its name and signed percent with "; ",
            // e.g. 5 → "+5%", -2.5 → "-2.5%", 0 → "0%"; the decimal separator follows the current
            // culture.
            snapshot.Comparables.Add(new ComparableSnapshot
            {
                Source = item.Property.Source,
                SourceId = item.Property.SourceId,
                Url = item.Property.Url,
                Address = item.Property.Address,
                Price = item.Property.OfferPrice,
                Area = item.Property.Area,
                LandAreaSotka = item.Property.LandAreaSotka,
                Latitude = item.Property.Latitude,
                Longitude = item.Property.Longitude,
                SimilarityScore = item.SimilarityScore,
                DistanceKm = item.DistanceKm,
                Included = item.Included,
                Weight = item.Weight,
                TotalAdjustmentPercent = item.TotalAdjustmentPercent,
                Explanation = item.Comment,
                Breakdown = item.Breakdown,
                AdjustmentsSummary = string.Join("; ", item.Adjustments.Select(x => x.Name + " " + x.Percent.ToString("+0.##;-0.##;0") + "%"))
            });
        }
        return snapshot;
    }

    /// <summary>
    /// Test provider that returns its fixed offer list and always reports itself as Ready.
    /// </summary>
    private sealed class StaticProvider(string name, IList<MarketProperty> offers) : IMarketDataProvider
    {
        public string Name { get; } = name;
        public bool IsEnabled { get; set; } = true;
        public Task<ProviderStatus> CheckStatusAsync() => Task.FromResult(new ProviderStatus
        {
            ProviderName = Name, State = ProviderState.Ready, Message = "Готов",
            SupportsMarketSearch = true, CheckedAt = DateTime.Now
        });
        /// <summary>
        /// Ignores the request; cancellation is checked once before returning, and progress is
        /// reported as one finished step with Processed equal to Total.
        /// </summary>
        public Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress>? progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new SourceProgress { Source = Name, Processed = offers.Count, Total = offers.Count, Status = "Готово" });
            return Task.FromResult(new SearchResult
            {
                ProviderName = Name, Offers = offers,
                Status = new ProviderStatus { ProviderName = Name, State = ProviderState.Ready, Message = "Готово", SupportsMarketSearch = true, CheckedAt = DateTime.Now }
            });
        }
    }
}
