/*
 * Tests the Rest-App client and the two providers built on it using an in-memory
 * HttpMessageHandler, so no network is used and every request URI can be inspected. The client
 * maps the HTTP status and body onto a connection state. The providers read credentials from a
 * store and turn API items into MarketProperty offers, and any failure becomes an empty result
 * carrying the client's message. The last test covers the credential store reading login and token
 * from environment variables.
 */
using System.Net;
using Braverio.Core;
using Braverio.Sources;
using Xunit;

namespace Braverio.Tests;

public sealed class RestAppTests
{
    /// <summary>
    /// Answers as the Rest-App API does: the account under /api/info, CIAN offers under
    /// /api-cian/, Avito offers elsewhere; or with a fixed status and body.
    /// </summary>
    private sealed class RestAppHandler(HttpStatusCode status = HttpStatusCode.OK, string? body = null) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every URI is recorded so tests can check the path and the query string.
            Requests.Add(request.RequestUri!);
            var path = request.RequestUri!.AbsolutePath;
            // A fixed body overrides routing, which lets the failure theory send HTML or an error
            // envelope with any status. Otherwise the CIAN item uses "Id" and the Avito item
            // "avito_id", so each provider's own field mapping is exercised.
            var text = body ?? (path.EndsWith("/api/info") ? "{\"status\":\"ok\",\"data\":{\"user\":\"test@example.invalid\",\"limit\":100}}"
                : path.Contains("api-cian") ? "{\"status\":\"ok\",\"data\":[{\"Id\":\"C1\",\"url\":\"https://example.invalid/cian\",\"price\":10000000,\"city\":\"Москва\",\"address\":\"Тест\",\"area\":50}]}"
                : "{\"status\":\"ok\",\"data\":[{\"avito_id\":\"A1\",\"url\":\"https://example.invalid/avito\",\"title\":\"Тест\",\"price\":9000000,\"city\":\"Москва\",\"address\":\"Тест\"}]}");
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(text, System.Text.Encoding.UTF8, "application/json") });
        }
    }

    private sealed class MemoryStore(RestAppCredentials? value) : IRestAppCredentialStore
    {
        /// <summary>
        /// Returns null when the store was built with null. The null-forgiving operator only
        /// silences the compiler, which lets the missing-credentials test feed null into the
        /// provider.
        /// </summary>
        public RestAppCredentials Load() => value!;
        public void Save(RestAppCredentials credentials) => value = credentials;
        public void Delete() => value = null;
        public bool HasProtectedCredentials => value != null;
    }

    private static readonly RestAppCredentials Credentials = new() { Login = "test@example.invalid", Token = "TEST_ONLY_A7F2" };
    private static readonly PropertySearchRequest Request = new() { PropertyType = "Квартира", Location = "Москва", MinimumArea = 40 };

    [Fact]
    public async Task ConnectionCheckReadsTheAccountAndSendsTheCredentials()
    {
        var handler = new RestAppHandler();
        // The base URL here has a trailing slash, and the expected path shows that no doubled
        // slash appears before api/info.
        var result = await new RestAppApiClient(new HttpClient(handler), "http://127.0.0.1:1/").CheckConnectionAsync(Credentials);
        Assert.True(result.IsSuccess);
        Assert.Contains("test@example.invalid", result.AccountSummary);
        var uri = handler.Requests.Single();
        Assert.Equal("http://127.0.0.1:1/api/info", uri.GetLeftPart(UriPartial.Path));
        // The token travels in the query string as a token= parameter.
        Assert.Contains("token=TEST_ONLY_A7F2", uri.Query);
        // With no base URL and credentials that lack a token, the check is expected to end in
        // NotConfigured.
        Assert.Equal(RestAppConnectionState.NotConfigured, (await new RestAppApiClient(new HttpClient(handler), null).CheckConnectionAsync(new RestAppCredentials { Login = "x" })).State);
    }

    [Fact]
    public async Task BothProvidersReturnTheirSitesOffers()
    {
        var handler = new RestAppHandler();
        // One client serves both providers, and this time the base URL has no trailing slash.
        var client = new RestAppApiClient(new HttpClient(handler), "http://127.0.0.1:1");
        var store = new MemoryStore(Credentials);
        var avito = await new RestAppAvitoProvider(store, client).SearchAsync(Request, null, CancellationToken.None);
        var cian = await new RestAppCianProvider(store, client).SearchAsync(Request, null, CancellationToken.None);
        var a = Assert.Single(avito.Offers); var c = Assert.Single(cian.Offers);
        Assert.Equal(("Авито", "A1", 9_000_000L, "Тест"), (a.Source, a.SourceId, a.OfferPrice, a.Title));
        Assert.Equal(("ЦИАН", "C1", 10_000_000L, 50d, "Москва"), (c.Source, c.SourceId, c.OfferPrice, c.Area, c.City));
        // MinimumArea 40 is expected to be sent as area_min=40 on the CIAN path.
        Assert.Contains(handler.Requests, x => x.AbsolutePath.StartsWith("/api-cian/") && x.Query.Contains("area_min=40"));

        // The manager is expected to keep provider order in ProviderResults and concatenate their
        // offers: 1 + 1 = 2.
        var market = await new MarketDataManager(new IMarketDataProvider[] { new RestAppAvitoProvider(store, client), new RestAppCianProvider(store, client) }).SearchAsync(Request, null, CancellationToken.None);
        Assert.Equal(new[] { "Авито", "ЦИАН" }, market.ProviderResults.Select(x => x.ProviderName));
        Assert.Equal(2, market.Offers.Count);
    }

    /// <summary>
    /// Each row pairs a status and body with the expected state. 401, 403, 429 and 502 map by
    /// status, while a 200 carrying HTML or "status":"error" counts as an invalid response. The
    /// same failure passed through a provider must then give no offers and exactly the client's
    /// message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, null, RestAppConnectionState.InvalidCredentials)]
    [InlineData(HttpStatusCode.Forbidden, null, RestAppConnectionState.AccessDenied)]
    [InlineData(HttpStatusCode.TooManyRequests, null, RestAppConnectionState.LimitExceeded)]
    [InlineData(HttpStatusCode.BadGateway, null, RestAppConnectionState.ServiceUnavailable)]
    [InlineData(HttpStatusCode.OK, "<html>", RestAppConnectionState.InvalidResponse)]
    [InlineData(HttpStatusCode.OK, "{\"status\":\"error\",\"error\":\"bad token\"}", RestAppConnectionState.InvalidResponse)]
    public async Task FailuresMapOntoConnectionStates(HttpStatusCode status, string? body, RestAppConnectionState expected)
    {
        var client = new RestAppApiClient(new HttpClient(new RestAppHandler(status, body)), "http://127.0.0.1:1");
        var result = await client.CheckConnectionAsync(Credentials);
        Assert.Equal(expected, result.State);
        Assert.False(result.IsSuccess);
        var search = await new RestAppAvitoProvider(new MemoryStore(Credentials), client).SearchAsync(Request, null, CancellationToken.None);
        Assert.Empty(search.Offers);
        Assert.Equal(result.Message, search.ErrorMessage);
    }

    [Fact]
    public async Task MissingCredentialsGiveAStatusNotAnException()
    {
        // The store returns null credentials, and the provider is expected to report Unavailable
        // with a message instead of throwing.
        var provider = new RestAppCianProvider(new MemoryStore(null), new RestAppApiClient(new HttpClient(new RestAppHandler()), "http://127.0.0.1:1"));
        var result = await provider.SearchAsync(Request, null, CancellationToken.None);
        Assert.Equal(ProviderState.Unavailable, result.Status!.State);
        Assert.NotNull(result.ErrorMessage);
    }

    [Fact]
    public void StoreReturnsCredentialsFromTheEnvironmentWithoutTheFile()
    {
        var path = TestSupport.TempFile(".dat");
        // Environment variables are process-wide, so they are cleared in finally. The final Load,
        // with neither variables nor saved credentials, is then expected to return null.
        Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_LOGIN", "env@example.invalid");
        Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_TOKEN", "ENV_TOKEN");
        try
        {
            var store = new WindowsDpapiRestAppCredentialStore(path);
            var loaded = store.Load()!;
            Assert.True(loaded.FromEnvironment);
            Assert.Equal(("env@example.invalid", "ENV_TOKEN"), (loaded.Login, loaded.Token));
            // Credentials from the environment are not counted as protected ones, so
            // HasProtectedCredentials stays false.
            Assert.False(store.HasProtectedCredentials);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_LOGIN", null);
            Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_TOKEN", null);
        }
        Assert.Null(new WindowsDpapiRestAppCredentialStore(path).Load());
    }
}
