/*
 * Tests of the desktop layer against a temporary AssessmentRepository and temporary files. The
 * workspace tests seed listings, then drive NativeWorkspaceViewModel through refresh, paging,
 * filtering, the comparison set and a Rest-App search answered by a local loopback server. Other
 * tests cover the typed voice command parser, per-user interface settings and access key files.
 * Tests that point the code at a server or settings file through environment variables clear them
 * in a finally block, because the variables are process-wide.
 */
using Braverio.Core;
using Braverio.Database;
using Braverio.Tests;
using Xunit;

namespace BraveRio.Desktop.Tests;

public sealed class WorkspaceAndSettingsTests
{
    [Fact]
    public async Task WorkspaceFiltersPagesAndLimitsTheComparison()
    {
        using var repository = new AssessmentRepository(TestSupport.TempFile(".db"));
        // 230 listings: even i are Авито and odd i ЦИАН, i below 200 are flats and the last 30 are
        // houses, every tenth address is in Kazan, area is 30 + i and price is 5,000,000 + i ×
        // 10,000. The filter counts below follow from these rules.
        repository.UpsertListings(Enumerable.Range(0, 230).Select(i => new MarketProperty
        {
            Source = i % 2 == 0 ? "Авито" : "ЦИАН", SourceId = "L" + i, Title = "Лот " + i, PropertyType = i < 200 ? "Квартира" : "Дом",
            Address = (i % 10 == 0 ? "Казань" : "Москва") + ", улица " + i, Area = 30 + i, OfferPrice = 5_000_000 + i * 10_000
        }));
        var userId = "user-" + Guid.NewGuid().ToString("N");
        using var workspace = new NativeWorkspaceViewModel(userId, repository);
        await workspace.RefreshLocalAsync();
        Assert.Equal(230, workspace.FilteredItems.Count);
        Assert.Equal(NativeWorkspaceViewModel.PageSize, workspace.PagedItems.Count);
        // With 230 items the pages start at 0, 100 and 200. These assertions hold only when
        // PageSize is 100 and a step past the last page leaves it in place: the third call stays
        // on the 30-item page, and one step back lands on index 100.
        workspace.NextResultPage(); workspace.NextResultPage(); workspace.NextResultPage();
        Assert.Equal(30, workspace.PagedItems.Count);
        Assert.Same(workspace.FilteredItems[200], workspace.PagedItems[0]);
        workspace.PreviousResultPage();
        Assert.Same(workspace.FilteredItems[100], workspace.PagedItems[0]);

        // Worked count: even i (Авито); area 40 to 100.5 gives i 10 to 70; price at most 5,600,000
        // gives i ≤ 60; Moscow drops multiples of ten. The even i from 10 to 60 are 26 values,
        // less six multiples of ten, leaving 20. The maximum area uses a decimal comma and the
        // maximum price a spaced string with a ruble sign, so the text inputs must parse in those
        // forms. The last assertion shows filtering returns to the first page.
        workspace.ApplyFilters("улица", "Квартира", "Авито", "40", "100,5", "", "5 600 000 ₽", "Москва", true);
        Assert.All(workspace.FilteredItems, x => Assert.True(x.Source == "Авито" && x.Property.Area is >= 40 and <= 100.5 && x.Property.OfferPrice <= 5_600_000 && x.Address.StartsWith("Москва")));
        Assert.Equal(20, workspace.FilteredItems.Count);
        Assert.Same(workspace.FilteredItems[0], workspace.PagedItems[0]);

        // One more item than the limit is marked. The sixth mark is refused, its flag is set back
        // to false, and the status text reports the limit of five.
        foreach (var item in workspace.FilteredItems.Take(NativeWorkspaceViewModel.MaximumComparedItems + 1)) item.IsCompared = true;
        Assert.Equal(NativeWorkspaceViewModel.MaximumComparedItems, workspace.ComparedItems.Count);
        Assert.False(workspace.FilteredItems[NativeWorkspaceViewModel.MaximumComparedItems].IsCompared);
        Assert.Contains("не более 5", workspace.StatusText);
        // Unmarking removes the item from ComparedItems at once, leaving 4.
        workspace.FilteredItems[0].IsCompared = false;
        Assert.Equal(4, workspace.ComparedItems.Count);

        // The comparison outlives a new filter, and the saved filters come back for the user.
        workspace.ApplyFilters("", "Дом", "Все источники", "", "", "", "", "", true);
        // Only i 200 to 229 are houses, giving 30, yet the four compared flats stay compared
        // although none of them is in the filtered list.
        Assert.Equal(30, workspace.FilteredItems.Count);
        Assert.Equal(4, workspace.ComparedItems.Count);
        Assert.Equal("Дом", NativeWorkspaceState.Load(userId).PropertyType);
    }

    [Fact]
    public async Task AnAddressSearchShowsItsOffersAndKeepsEachProvidersResult()
    {
        // Only the ЦИАН ads path answers, with one offer. Every other request gets 503, so the
        // search yields one success and one provider failure.
        using var server = new LoopbackServer(r => r.PathAndQuery.StartsWith("/api-cian/ads")
            ? (200, "{\"status\":\"ok\",\"data\":[{\"id\":\"C-12\",\"price\":15000000,\"address\":\"Москва, ул. Тверская, 12\",\"area\":50}]}")
            : (503, ""));
        using var repository = new AssessmentRepository(TestSupport.TempFile(".db"));
        // A Kazan listing that the address filter must drop.
        repository.UpsertListings(new[] { new MarketProperty { Source = "Авито", SourceId = "OLD-1", Address = "Казань, Баумана 5", PropertyType = "Квартира", Area = 40, OfferPrice = 9_000_000 } });
        using var workspace = new NativeWorkspaceViewModel("user-" + Guid.NewGuid().ToString("N"), repository);
        Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_BASE_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_LOGIN", "test@example.invalid");
        Environment.SetEnvironmentVariable("BRAVERIO_RESTAPP_TOKEN", "TEST_ONLY_TOKEN");
        try
        {
            // As the view does: the filters with the address as the query, the search, the filters again.
            workspace.ApplyFilters("Москва, Тверская 10", "Все типы", "Все источники", "", "", "", "", "", false);
            await workspace.SearchRestAppAsync(new PropertySearchRequest { Location = "Москва, Тверская 10", PropertyType = "Квартира", DealType = "Продажа" });
            workspace.ApplyFilters("Москва, Тверская 10", "Все типы", "Все источники", "", "", "", "", "", false);
        }
        finally
        {
            foreach (var name in new[] { "BRAVERIO_RESTAPP_BASE_URL", "BRAVERIO_RESTAPP_LOGIN", "BRAVERIO_RESTAPP_TOKEN" }) Environment.SetEnvironmentVariable(name, null);
        }
        // Only the fetched offer survives the address filter, although its house number (12)
        // differs from the query's (10). The status text keeps a line for each provider: the count
        // for ЦИАН and the error for Авито.
        Assert.Equal("C-12", Assert.Single(workspace.FilteredItems).Property.SourceId);
        Assert.Contains("ЦИАН: 1", workspace.StatusText);
        Assert.Contains("Авито: Сервис Rest-App временно недоступен", workspace.StatusText);
    }

    /// <summary>
    /// Accepted text may have doubled spaces, any letter case, a colon and a trailing period, and
    /// only the bare address is returned. A command with no address and an unrelated phrase are
    /// refused with a non-empty error.
    /// </summary>
    [Theory]
    [InlineData("Найди  аналоги по адресу: Москва, Тверская 1.", true, "Москва, Тверская 1")]
    [InlineData("найди аналоги по адресу ", false, "")]
    [InlineData("покажи погоду", false, "")]
    public void TypedVoiceCommandsOnlyFindComparablesByAddress(string text, bool accepted, string address)
    {
        IVoiceCommandInterpreter interpreter = new TypedVoiceCommandInterpreter();
        Assert.Equal(accepted, interpreter.TryInterpret(text, out var command, out var error));
        if (accepted) Assert.Equal((VoiceCommandKind.FindComparablesByAddress, address), (command!.Kind, command.Address));
        else Assert.False(string.IsNullOrWhiteSpace(error));
    }

    [Fact]
    public void InterfaceSettingsRoundTripAndStepTheScale()
    {
        var path = TestSupport.TempFile(".json");
        // Points the settings manager at a temporary file; the finally block unsets the variable.
        Environment.SetEnvironmentVariable("BRAVERIO_INTERFACE_SETTINGS_PATH", path);
        try
        {
            InterfaceSettingsManager.Save("u1", new InterfaceSettingsState { ScalePercent = 125, TextSize = "Large", ChatButtonOffsetX = -40, VasilisaPanelOffsetY = 12 });
            var loaded = InterfaceSettingsManager.Load("u1");
            Assert.Equal((125, "Large", -40d, 12d), (loaded.ScalePercent, loaded.TextSize, loaded.ChatButtonOffsetX, loaded.VasilisaPanelOffsetY));
            // A damaged JSON file makes Load return default settings with ScalePercent 0 instead
            // of throwing.
            File.WriteAllText(path, "{ broken");
            Assert.Equal(0, InterfaceSettingsManager.Load("u1").ScalePercent);
        }
        finally { Environment.SetEnvironmentVariable("BRAVERIO_INTERFACE_SETTINGS_PATH", null); }
        // NextScale steps up from 0 to 110, holds 200 as the upper bound and 90 as the lower.
        // InterfaceScale turns 125 percent into the factor 1.25.
        Assert.Equal(110, InterfaceSettingsManager.NextScale(0, true));
        Assert.Equal(200, InterfaceSettingsManager.NextScale(200, true));
        Assert.Equal(90, InterfaceSettingsManager.NextScale(90, false));
        Assert.Equal(1.25, InterfaceSettingsManager.InterfaceScale(new InterfaceSettingsState { ScalePercent = 125 }));
    }

    /// <summary>
    /// Builds a key with a 48-character token and a base URL with a trailing slash; the loaded
    /// key's URL comes back without that slash.
    /// </summary>
    private static BraverioAccessKeyFile Key(DateTimeOffset expires) => new()
    {
        ServerBaseUrl = "https://api.example.invalid/", KeyId = Guid.NewGuid().ToString(), Token = new string('k', 48), Login = "senior", FullName = "Петров", IssuedAt = DateTimeOffset.UtcNow, ExpiresAt = expires
    };

    [Fact]
    public void AccessKeyFilesSaveLoadAndRefuseDamagedOrExpiredKeys()
    {
        var path = TestSupport.TempFile(".braverio-key");
        var key = Key(DateTimeOffset.UtcNow.AddDays(30));
        key.Save(path);
        var loaded = BraverioAccessKeyFile.Load(path);
        Assert.Equal((key.KeyId, key.Token, "https://api.example.invalid"), (loaded.KeyId, loaded.Token, loaded.ServerBaseUrl));

        // Swapping the token for a short string makes the file fail to load as invalid data. An
        // already expired key cannot be saved, and a missing file raises FileNotFoundException.
        File.WriteAllText(path, File.ReadAllText(path).Replace(key.Token, "short"));
        Assert.Throws<InvalidDataException>(() => BraverioAccessKeyFile.Load(path));
        Assert.Throws<UnauthorizedAccessException>(() => Key(DateTimeOffset.UtcNow.AddMinutes(-1)).Save(path));
        Assert.Throws<FileNotFoundException>(() => BraverioAccessKeyFile.Load(path + ".missing"));
    }
}
