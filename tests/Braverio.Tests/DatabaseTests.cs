/*
 * Integration tests for AssessmentRepository, the SQLite user store and the services built on
 * them, each on temporary databases made in the constructor and released in Dispose. The
 * constructor creates a chief administrator, then an appraiser and a director with the chief as
 * the acting user. SavedHouse stores a sample house for an owner, with a nested building and
 * pricing factor. The tests check round trips by comparing JSON serialization, owner-scoped
 * dashboard visibility, the valuation case workflow with its event log and staff statistics,
 * selection of the latest result, listing upserts and search, and cascading deletion.
 */
using System.Text.Json;
using Braverio.Application;
using Braverio.Core;
using Braverio.Database;
using Braverio.Identity;
using Xunit;

namespace Braverio.Tests;

public sealed class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh assessment database in
    /// its own temporary folder.
    /// </summary>
    private readonly AssessmentRepository repository = new(Path.Combine(Path.GetTempPath(), "BraveRio-tests", Guid.NewGuid().ToString("N"), "braverio.db"));
    private readonly SqliteUserRepository users = new(TestSupport.TempFile(".db"));
    private readonly IdentityService identity;
    private readonly User chief, appraiser, director;

    public DatabaseTests()
    {
        repository.Initialize();
        identity = new IdentityService(users);
        // The chief is created first because the other two users are created with the chief as the
        // acting user.
        chief = identity.CreateInitialAdministrator("Главный Тест", "Admin", "Smoke!2345");
        appraiser = identity.CreateUser(new CreateUserRequest { LastName = "Оценщиков", FirstName = "Иван", UserName = "employee", RoleId = "Appraiser", Password = "Employee!2345" }, chief);
        director = identity.CreateUser(new CreateUserRequest { LastName = "Директоров", FirstName = "Пётр", UserName = "director", RoleId = "Director", Password = "Director!2345" }, chief);
    }

    public void Dispose() { repository.Dispose(); users.Dispose(); }

    private Assessment SavedHouse(string owner)
    {
        // A building and a pricing factor are added so the round trip also covers nested
        // collections.
        var house = TestSupport.House(); house.OwnerUserId = owner;
        house.Buildings.Add(new Building { Name = "Баня", Area = 24, Gas = TriState.No });
        house.Factors.Add(new PricingFactor { Name = "Вид", Value = "Лес", ImpactPercent = 2 });
        repository.Save(house);
        return house;
    }

    [Fact]
    public async Task AssessmentsRoundTripAndOwnersSeeOnlyTheirOwn()
    {
        var own = SavedHouse(appraiser.Id);
        var chiefs = SavedHouse(chief.Id);
        var loaded = repository.Get(own.Id)!;
        // Equal JSON for the saved and loaded objects shows that every serialized field survives
        // storage, nested lists included.
        Assert.Equal(JsonSerializer.Serialize(own), JsonSerializer.Serialize(loaded));
        Assert.Equal("5", loaded.Characteristics["ROOMS"]);
        Assert.Null(repository.Get("missing"));

        var dashboard = new EmployeeDashboardService(repository, users);
        var employeeView = await dashboard.LoadAsync(appraiser);
        Assert.Contains(employeeView.Items, x => x.Id == own.Id);
        Assert.DoesNotContain(employeeView.Items, x => x.Id == chiefs.Id);
        // The director sees both houses, while the appraiser sees only their own.
        var directorView = await dashboard.LoadAsync(director);
        Assert.Equal(2, directorView.Items.Count);
        // The summary row counts one building, the Баня added in SavedHouse.
        Assert.Equal(1, repository.ListForUser(appraiser.Id, false, 10, 0).Single().BuildingCount);

        // An appraiser may delete only an assessment they own. The chief's assessment is refused,
        // and the appraiser's own is removed.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => dashboard.DeleteTaskAsync(chiefs.Id, appraiser));
        await dashboard.DeleteTaskAsync(own.Id, appraiser);
        Assert.Null(repository.Get(own.Id));
    }

    [Fact]
    public async Task WorkflowRunsFromAssignmentToCompletionWithItsLog()
    {
        var house = SavedHouse(chief.Id);
        var dashboard = new EmployeeDashboardService(repository, users);
        var workflow = new WorkflowService(repository, repository);
        var value = new ValuationCase { AssessmentId = house.Id, Number = "К-1", CreatedBy = chief.Id, CustomerName = "ООО Заказчик", Status = ValuationWorkflowStatus.New };
        // SaveCase writes the case and its first log entry, which becomes the first of the eleven
        // events checked below.
        repository.SaveCase(value, chief.Id, chief.FullName, "Заявка создана", "");
        Assert.Equal(1, (await dashboard.LoadAsync(chief)).NewTasks);

        // Assignment hands the chief's house to the appraiser, whose dashboard then lists it
        // although the chief owns it. Only the assignee may accept, and accepting records that
        // user as inspector.
        workflow.Assign(value, appraiser.Id, appraiser.FullName, DateTime.Today.AddDays(3), chief.Id, chief.FullName);
        Assert.Equal(house.Id, Assert.Single((await dashboard.LoadAsync(appraiser)).Items).Id);
        Assert.Throws<UnauthorizedAccessException>(() => workflow.Accept(value, chief.Id, chief.FullName));
        workflow.Accept(value, appraiser.Id, appraiser.FullName);
        Assert.Equal(appraiser.Id, value.InspectorUserId);
        Assert.Equal(1, (await dashboard.LoadAsync(chief)).InProgress);

        // Sending for review is refused until an ownership document is attached. That document
        // together with the exterior photo makes the case complete.
        var missing = Assert.Throws<InvalidOperationException>(() => workflow.SendForReview(workflow.Get(value.Id), appraiser.Id, appraiser.FullName));
        Assert.Contains("правоустанавливающий документ", missing.Message);
        workflow.AddDocument(new CaseDocument { ValuationCaseId = value.Id, Kind = CaseDocumentKind.Ownership, FileName = "выписка.pdf" }, appraiser.Id, appraiser.FullName);
        var photo = new CaseDocument { ValuationCaseId = value.Id, Kind = CaseDocumentKind.PhotoExterior, FileName = "фасад.jpg", IsPhoto = true };
        workflow.AddDocument(photo, appraiser.Id, appraiser.FullName);
        // Reloaded so that value carries the documents stored by AddDocument.
        value = workflow.GetByAssessment(house.Id);
        Assert.Equal(2, value.Documents.Count);
        Assert.True(workflow.CheckCompleteness(value).IsComplete);

        workflow.SendForReview(value, appraiser.Id, appraiser.FullName);
        Assert.Equal(1, (await dashboard.LoadAsync(chief)).UnderReview);
        // A case returned for revision cannot be completed; it must be sent for review and
        // approved again first.
        workflow.ReturnForRevision(value, chief.Id, chief.FullName, "Уточнить площадь");
        Assert.Equal(1, (await dashboard.LoadAsync(chief)).NeedsRevision);
        Assert.Throws<InvalidOperationException>(() => workflow.Complete(value, chief.Id, chief.FullName));
        workflow.SendForReview(value, appraiser.Id, appraiser.FullName);
        workflow.Approve(value, chief.Id, chief.FullName, "Принято");
        workflow.Complete(value, chief.Id, chief.FullName);
        Assert.Equal(1, (await dashboard.LoadAsync(chief)).CompletedThisMonth);
        // Deleting a document is still allowed after completion, and it is logged.
        workflow.DeleteDocument(photo.Id, appraiser.Id, appraiser.FullName);

        var events = workflow.ListEvents(value.Id);
        // Every transition and document change appends one event, in call order. Entry 6 is the
        // return for revision, with both statuses set. Entry 3, a document addition, has no target
        // status because it changes none.
        Assert.Equal(new[] { "Заявка создана", "Передано оценщику", "Принято в работу", "Добавлен документ", "Добавлен документ", "Передано на проверку", "Возвращено на доработку", "Передано на проверку", "Отчёт утверждён", "Заявка завершена", "Удалён документ" }, events.Select(x => x.Action));
        Assert.Equal(("На проверке", "Требует доработки"), (events[6].FromStatus, events[6].ToStatus));
        Assert.Null(events[3].ToStatus);
        // Completing the case also sets the linked assessment's status text.
        Assert.Equal("Завершена", repository.Get(house.Id)!.Status);
        var stored = workflow.Get(value.Id);
        // RevisionNumber is 2 after one return, and removing the photo leaves one document.
        Assert.Equal((2, ValuationWorkflowStatus.Completed, 1), (stored.RevisionNumber, stored.Status, stored.Documents.Count));
        // With false, List returns the case for the appraiser who worked it and nothing for the
        // director.
        Assert.Single(workflow.List(appraiser.Id, false));
        Assert.Empty(workflow.List(director.Id, false));

        // Statistics for the appraiser: one completed case, one return, none active, and one
        // finished cycle in the sample.
        var effectiveness = new EmployeeEffectivenessService(identity, repository, new AuthorizationService()).Load(director);
        var row = effectiveness.Employees.Single(x => x.UserId == appraiser.Id);
        Assert.Equal((1, 1, 0), (row.CompletedCases, row.RevisionReturns, row.ActiveCases));
        Assert.Equal(1, row.CycleSampleSize);
    }

    [Fact]
    public void ValuationResultsKeepComparablesAndTheLatestWins()
    {
        var house = SavedHouse(chief.Id);
        // The older snapshot is saved last, so the latest result must not depend on the order in
        // which snapshots were saved.
        var older = new ValuationResultSnapshot { AssessmentId = house.Id, MarketValue = 1, CreatedAt = DateTime.Now.AddHours(-1) };
        var latest = new ValuationResultSnapshot { AssessmentId = house.Id, MarketValue = 31_000_000, Warnings = { "Мало аналогов" } };
        latest.Comparables.Add(new ComparableSnapshot { Source = "Авито", Price = 29_000_000, Breakdown = new SimilarityBreakdown { Geography = 90, Area = 80 } });
        repository.SaveValuationResult(latest);
        repository.SaveValuationResult(older);
        var loaded = repository.GetLatestValuationResult(house.Id)!;
        // The comparables, their similarity breakdown and the warnings all come back unchanged.
        Assert.Equal(JsonSerializer.Serialize(latest), JsonSerializer.Serialize(loaded));
        Assert.Null(repository.GetLatestValuationResult("missing"));
    }

    [Fact]
    public void MarketListingsUpsertBySourceAndKeepEveryField()
    {
        var offers = TestSupport.Offers();
        offers[0].ExtraProperties["PowerKw"] = "15"; offers[0].Photos.Add("https://example.invalid/1.jpg"); offers[0].Buildings.Add(new Building { Name = "Гараж" });
        repository.UpsertListings(offers);
        var firstSeen = offers[0].FirstSeenAt;
        // The same listing is sent again with the source spelled in lowercase, a new price and a
        // later first-seen time.
        var again = TestSupport.Offers()[0]; again.Source = "авито"; again.OfferPrice = 1_000_000; again.FirstSeenAt = DateTime.Now.AddDays(1);
        repository.UpsertListings(new[] { again, new MarketProperty { Source = "", SourceId = "x" } });

        // Eight rows and a single S0 row show the update matched the existing listing instead of
        // adding one. The price is replaced, but the first-seen time stays as first recorded.
        Assert.Equal(8, repository.CountListings());
        var all = repository.SearchListings(null, null, null, 5000, 0);
        var updated = all.Single(x => x.SourceId == "S0");
        Assert.Equal((1_000_000L, firstSeen), (updated.OfferPrice, updated.FirstSeenAt));
        var kept = all.Single(x => x.SourceId == "S2");
        // Listing S2 was not touched by the second upsert and comes back identical to what was
        // stored.
        Assert.Equal(JsonSerializer.Serialize(offers[2]), JsonSerializer.Serialize(kept));
        // The text filter and the area bounds apply together: only houses with area from 272 to
        // 279 match, here 274 and 278.
        Assert.Equal(new[] { 274d, 278d }, repository.SearchListings("дом", 272, 279, 10, 0).Select(x => x.Area).OrderBy(x => x));
        // Three pages of three, at offsets 0, 3 and 6, hold S0, S1 and S2 exactly once each, so
        // paging neither repeats nor skips them.
        Assert.Equal(3, repository.SearchListings(null, null, null, 3, 0).Concat(repository.SearchListings(null, null, null, 3, 3)).Concat(repository.SearchListings(null, null, null, 3, 6)).Count(x => x.SourceId == "S0" || x.SourceId == "S1" || x.SourceId == "S2"));
    }

    [Fact]
    public void DeletingAnAssessmentRemovesEverythingLinked()
    {
        // Deleting the assessment must also remove its case, event log, documents and valuation
        // results.
        var house = SavedHouse(chief.Id);
        var value = new ValuationCase { AssessmentId = house.Id, CreatedBy = chief.Id };
        repository.SaveCase(value, chief.Id, chief.FullName, "Заявка создана", "");
        repository.AddDocument(new CaseDocument { ValuationCaseId = value.Id, FileName = "a.pdf" }, chief.Id, chief.FullName);
        repository.SaveValuationResult(new ValuationResultSnapshot { AssessmentId = house.Id });
        repository.Delete(house.Id);
        Assert.Null(repository.GetCase(value.Id));
        Assert.Null(repository.GetCaseByAssessment(house.Id));
        Assert.Empty(repository.ListEvents(value.Id));
        Assert.Empty(repository.ListDocuments(value.Id));
        Assert.Null(repository.GetLatestValuationResult(house.Id));
    }
}
