/*
 * Exercises the desktop's server-facing clients against LoopbackServer: sign-in and local caching
 * of a server account, first-run creation of the chief account, market listing sync, the mail API,
 * the assistant API and case synchronization. Each handler answers by request path and, where
 * needed, by method or body, so a request to an unexpected path gets a 404 or 401 that makes the
 * test fail. xUnit builds a new instance per test, so each test gets its own temporary repository,
 * which is disposed afterwards.
 */
using System.Text;
using System.Text.Json;
using Braverio.Core;
using Braverio.Database;
using Braverio.Identity;
using Braverio.Tests;
using Xunit;

namespace BraveRio.Desktop.Tests;

public sealed class ServerTests : IDisposable
{
    private readonly AssessmentRepository repository = new(TestSupport.TempFile(".db"));

    public void Dispose() => repository.Dispose();

    /// <summary>
    /// The expiry lies far in the future, so the returned credentials count as usable.
    /// </summary>
    private const string LoginAnswer = "{\"accessToken\":\"TEST_ONLY_TOKEN\",\"expiresAt\":\"2099-01-01T00:00:00Z\",\"user\":{\"id\":\"srv-7\",\"login\":\"senior\",\"fullName\":\"Петров Пётр Петрович\",\"role\":\"senior_appraiser\",\"department\":\"Оценка\"}}";

    [Fact]
    public async Task ServerSignInCachesTheAccountUnderItsLocalRole()
    {
        // Only the login path with this exact password in the body gets the account; every other
        // request is answered 401.
        using var server = new LoopbackServer(r => r.PathAndQuery == "/api/v1/auth/login" && r.Text.Contains("\"password\":\"Secret!2345\"") ? (200, LoginAnswer) : (401, ""));
        var client = new BraverioServerClient();
        var result = await client.LoginAsync(server.BaseUrl + "/", "senior", "Secret!2345", CancellationToken.None);
        Assert.True(result.IsSuccess);
        // The base URL was passed with a trailing slash and is expected back without it.
        Assert.Equal(server.BaseUrl, result.Credentials!.BaseUrl);
        Assert.True(result.Credentials.IsUsable);
        Assert.Equal(BraverioServerConnectionState.Unauthorized, (await client.LoginAsync(server.BaseUrl, "senior", "wrong", CancellationToken.None)).State);
        // A non-HTTP address is expected to be refused as NotConfigured.
        Assert.Equal(BraverioServerConnectionState.NotConfigured, (await client.LoginAsync("ftp://example.invalid", "senior", "x", CancellationToken.None)).State);

        using var users = new SqliteUserRepository(TestSupport.TempFile(".db"));
        var identity = new IdentityService(users);
        var login = new LoginViewModel(identity, "senior");
        // Signing in from the server caches the account locally under the server's id and the
        // matching local role.
        Assert.True(login.SignInFromServer(result.Credentials, "Secret!2345"));
        Assert.Equal(("srv-7", SystemRoles.SeniorAppraiser), (login.Session!.User.Id, login.Session.User.RoleId));
        // The cached account now signs in offline with the same password.
        Assert.True(new LoginViewModel(identity, "senior").SignIn("Secret!2345"));
        // The cached account still rejects a wrong password, leaves no session and sets an error
        // message.
        var refused = new LoginViewModel(identity, "senior");
        Assert.False(refused.SignIn("wrong"));
        Assert.Null(refused.Session);
        Assert.False(string.IsNullOrWhiteSpace(refused.Error));
    }

    [Fact]
    public void FirstRunCreatesTheChiefUnderTheEnteredNameAndLogin()
    {
        using var users = new SqliteUserRepository(TestSupport.TempFile(".db"));
        // The new account must take the entered name and login and the chief administrator role.
        var firstRun = new FirstRunViewModel(new IdentityService(users)) { FullName = "Иванова Анна Сергеевна", UserName = "ivanova" };
        Assert.True(firstRun.Create("Chief!2345", "Chief!2345"));
        Assert.Equal(("ivanova", "Иванова Анна Сергеевна", SystemRoles.ChiefAdministrator), (firstRun.Session!.User.UserName, firstRun.Session.User.FullName, firstRun.Session.User.RoleId));
    }

    [Fact]
    public async Task MarketSyncUploadsTheLocalBaseOnceAndStoresTheSharedOne()
    {
        var shared = new MarketProperty { Source = "ЦИАН", SourceId = "C-9", Address = "Москва, Тверская 9", PropertyType = "Квартира", Area = 48, OfferPrice = 15_000_000, Latitude = 55.76, Longitude = 37.61 };
        var page = JsonSerializer.Serialize(new { items = new[] { shared }, total = 1, hasMore = false, updatedAt = DateTimeOffset.UtcNow });
        // The import path is tested first because it also starts with the listings path.
        using var server = new LoopbackServer(r => r.PathAndQuery.StartsWith("/api/v1/market/listings/import")
            ? (200, "{\"received\":2,\"inserted\":1,\"updated\":0,\"unchanged\":0,\"rejected\":1,\"errors\":[{\"index\":1,\"message\":\"нет цены\"}]}")
            : r.PathAndQuery.StartsWith("/api/v1/market/listings") ? (200, page) : (404, ""));
        // One ordinary listing with a seller name, and one demo listing whose source marks it as
        // test data.
        repository.UpsertListings(new[]
        {
            new MarketProperty { Source = "Авито", SourceId = "A-1", Address = "Москва, Арбат 1", PropertyType = "Квартира", Area = 50, OfferPrice = 16_000_000, SellerName = "Иван" },
            new MarketProperty { Source = "Тест · Авито", SourceId = "DEMO-1", Address = "Тест", OfferPrice = 1 }
        });
        var sync = new MarketServerSyncService(repository, new BraverioServerClient());

        var first = await sync.SynchronizeAsync(server.Session(), CancellationToken.None);
        // The expected counts match the canned import answer of 2 received and 1 rejected, and the
        // demo listing counts as skipped test data.
        Assert.Equal((2, 1, 1, false), (first.Uploaded, first.Rejected, first.SkippedTest, first.UploadSkipped));
        var upload = server.Requests.Single(x => x.Method == "POST");
        Assert.Equal("Bearer TEST_ONLY_TOKEN", upload.Authorization);
        Assert.Contains("A-1", upload.Text);
        // The seller's name must not be uploaded.
        Assert.DoesNotContain("Иван", upload.Text);
        // Three listings after the sync: the two local ones plus the shared listing from the
        // server page.
        Assert.Equal(3, repository.CountListings());
        Assert.Equal(2, first.LocalCached);

        var second = await sync.SynchronizeAsync(server.Session(), CancellationToken.None);
        // A second sync with no local changes must not upload again, so only one POST exists in
        // total.
        Assert.True(second.UploadSkipped);
        Assert.Single(server.Requests, x => x.Method == "POST");
        var manager = await new MarketServerSyncService(repository, new BraverioServerClient()).SynchronizeAsync(server.Session("manager"), CancellationToken.None);
        // A manager session must not upload either.
        Assert.True(manager.UploadSkipped);
        await Assert.ThrowsAsync<InvalidOperationException>(() => sync.SynchronizeAsync(new BraverioServerCredentials(), CancellationToken.None));
    }

    [Fact]
    public async Task MailClientSpeaksToTheServersMailApi()
    {
        // Paths are matched together with their full query string, so a page request with other
        // parameters falls to the 401 default.
        using var server = new LoopbackServer(r => r.PathAndQuery switch
        {
            "/api/v1/mail/accounts" when r.Method == "GET" => (200, "{\"items\":[{\"id\":\"acc-1\",\"emailAddress\":\"office@example.invalid\",\"enabled\":true}],\"encryptionReady\":true}"),
            "/api/v1/mail/messages?unreadOnly=true&limit=50&offset=100" => (200, "{\"items\":[{\"id\":\"m-1\",\"subject\":\"Оценка квартиры\"}],\"total\":101}"),
            "/api/v1/mail/messages/m-1/request" => (200, "{\"requestId\":\"r-1\",\"assessmentId\":\"a-1\",\"workflowId\":\"w-1\"}"),
            "/api/v1/mail/messages/m-1/attachments/f-1" => (200, "%PDF-1.7"),
            "/api/v1/mail/messages/m-1/read" => (204, ""),
            _ => (401, "")
        });
        var client = new BraverioMailClient();
        var session = server.Session();
        var state = await client.GetAccountStateAsync(session, CancellationToken.None);
        Assert.Equal("office@example.invalid", state.Items.Single().EmailAddress);
        var page = await client.GetMessagesAsync(session, true, 50, 100, CancellationToken.None);
        Assert.Equal((101, "Оценка квартиры"), (page.Total, page.Items.Single().Subject));
        var created = await client.CreateRequestAsync(session, "m-1", new MailCreateRequest { AssignedToUserId = "u-5", ObjectCount = 2 }, CancellationToken.None);
        Assert.Equal("w-1", created.WorkflowId);
        // The create-request body is expected with PascalCase property names.
        Assert.Contains("\"AssignedToUserId\":\"u-5\"", server.Requests.Last().Text);
        await client.MarkReadAsync(session, "m-1", CancellationToken.None);
        var file = await client.DownloadAttachmentAsync(session, "m-1", new MailAttachmentInfo { Id = "f-1", FileName = "отчёт.pdf" }, CancellationToken.None);
        Assert.Equal(("отчёт.pdf", "%PDF-1.7"), (file.FileName, Encoding.ASCII.GetString(file.Bytes)));
        // Every request, including the attachment download, must carry the bearer token.
        Assert.All(server.Requests, x => Assert.Equal("Bearer TEST_ONLY_TOKEN", x.Authorization));
        // No route is mapped for mail sync, so its 401 must surface as
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.SynchronizeAsync(session, CancellationToken.None));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.GetAccountStateAsync(new BraverioServerCredentials(), CancellationToken.None));
    }

    [Fact]
    public async Task AssistantTranscribesChatsAndTellsRegionFailures()
    {
        var region = false;
        // Once region is true, every request is answered 451, whatever the path.
        using var server = new LoopbackServer(r => region ? (451, "") : r.PathAndQuery switch
        {
            "/api/v1/assistant/transcribe" => (200, "{\"text\":\" найди аналоги по адресу Тверская 1 \"}"),
            "/api/v1/assistant/chat" => (200, "{\"reply\":\"Здравствуйте!\"}"),
            _ => (404, "")
        });
        var client = new BraverioAssistantClient();
        // A minimal WAV-like buffer: the RIFF and WAVE markers followed by zero bytes.
        var wave = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt ").Concat(new byte[64]).ToArray();
        using var recording = new WavRecordingResult(wave, TimeSpan.FromSeconds(1), false);
        // The server's text has spaces at both ends, and the client is expected to trim them.
        Assert.Equal("найди аналоги по адресу Тверская 1", await client.TranscribeAsync(server.Session(), recording, CancellationToken.None));
        Assert.StartsWith("multipart/form-data", server.Requests[0].ContentType);
        Assert.Contains("voice.wav", server.Requests[0].Text);
        Assert.Equal("Здравствуйте!", await client.ChatAsync(server.Session(), "Привет", new[] { new AssistantHistoryEntry { Role = "assistant", Content = "Готова помочь" } }, CancellationToken.None));
        // The history is expected with lowercase property names, unlike the mail body.
        Assert.Contains("\"history\":[{\"role\":\"assistant\",\"content\":", server.Requests[1].Text);
        region = true;
        var failure = await Assert.ThrowsAsync<BraverioAssistantException>(() => client.ChatAsync(server.Session(), "Привет", [], CancellationToken.None));
        // A 451 answer must map to RegionUnavailable, and a null session must fail as NotSignedIn.
        Assert.Equal(BraverioAssistantFailure.RegionUnavailable, failure.Failure);
        Assert.Equal(BraverioAssistantFailure.NotSignedIn, (await Assert.ThrowsAsync<BraverioAssistantException>(() => client.ChatAsync(null!, "Привет", [], CancellationToken.None))).Failure);
    }

    [Fact]
    public async Task CaseSyncPushesLocalChangesAndAppliesTheServersRequests()
    {
        var local = new Assessment { OwnerUserId = "u1", Address = "Москва, Арбат 1", PropertyType = "Квартира" };
        repository.Save(local);
        var localCase = new ValuationCase { AssessmentId = local.Id, Number = "К-1", CreatedBy = "u1", Status = ValuationWorkflowStatus.New };
        repository.SaveCase(localCase, "u1", "Тест", "Заявка создана", "");
        var mailCard = new Assessment { OwnerUserId = "u2", Address = "Москва, Тверская 5", PropertyType = "Дом" };
        var mailCase = new ValuationCase { AssessmentId = mailCard.Id, Number = "ПОЧТА-1", Source = "mail", AssignedTo = "u1", Status = ValuationWorkflowStatus.Assigned };
        // The pull answer brings a mail-sourced case with version 3 and its assessment, neither of
        // which the local repository has yet.
        var pull = JsonSerializer.Serialize(new { changes = new[] { new ServerSyncChange { EntityId = mailCase.Id, Version = 3, ModifiedAt = DateTimeOffset.UtcNow, Case = mailCase, Assessment = mailCard } }, serverTime = DateTimeOffset.UtcNow, hasMore = false });
        // Only a pull whose since value starts with 0001 gets that change, and later pulls get an
        // empty page; every push is answered with one accepted and one conflict.
        using var server = new LoopbackServer(r => r.PathAndQuery.StartsWith("/api/v1/sync/push") ? (200, "{\"accepted\":1,\"conflicts\":1}")
            : r.PathAndQuery.StartsWith("/api/v1/sync/pull?since=0001") ? (200, pull)
            : r.PathAndQuery.StartsWith("/api/v1/sync/pull") ? (200, "{\"changes\":[],\"hasMore\":false}") : (404, ""));

        var result = await new BraverioServerSyncService(repository, "u1", "Тест", new BraverioServerClient()).SynchronizeAsync(server.Session());
        // Pushed and Conflicts follow the canned push answer, and Pulled counts the single change.
        Assert.Equal((1, 1, 1), (result.Pushed, result.Pulled, result.Conflicts));
        Assert.Contains(localCase.Id, server.Requests.First(x => x.Method == "POST").Text);
        var pulled = repository.GetCaseByAssessment(mailCard.Id)!;
        // The pulled case keeps its number and server version, and its assessment's status reads
        // Назначена for the Assigned case.
        Assert.Equal(("ПОЧТА-1", "Назначена", 3L), (pulled.Number, repository.Get(mailCard.Id)!.Status, pulled.Version));

        // Nothing changed on either side since: nothing moves.
        var again = await new BraverioServerSyncService(repository, "u1", "Тест", new BraverioServerClient()).SynchronizeAsync(server.Session());
        Assert.Equal(0, again.Pushed + again.Pulled);
        // There is still one POST in total, because the second sync pushed nothing.
        Assert.Single(server.Requests, x => x.Method == "POST");
    }
}
