using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Braverio.Core;
using Braverio.Identity;

namespace Braverio.Tests;

internal static class TestSupport
{
    /// <summary>
    /// SqliteUserRepository binds to Windows' own winsqlite3.dll; elsewhere the tests hand it the
    /// machine's libsqlite3 under that name.
    /// </summary>
    [ModuleInitializer]
    internal static void MapWindowsSqlite()
    {
        if (OperatingSystem.IsWindows()) return;
        NativeLibrary.SetDllImportResolver(typeof(SqliteUserRepository).Assembly, (name, _, _) =>
            name == "winsqlite3.dll" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
    }

    public static string TempFile(string extension)
    {
        var folder = Path.Combine(Path.GetTempPath(), "BraveRio-tests");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>
    /// The house and the eight offers of the program's own valuation self-check, four from each
    /// source, so that every rule of the search has something to act on.
    /// </summary>
    public static Assessment House() => new()
    {
        Number = "AUTO", OwnerUserId = "u1", PropertyType = "Дом", DealType = "Продажа", Address = "Московская область, тестовый объект",
        TotalArea = 285, Latitude = 55.75, Longitude = 37.62, Land = { AreaSotka = 18, Gas = TriState.Yes, Electricity = TriState.Yes },
        Characteristics = { ["Rooms"] = "5", ["Condition"] = "Хорошее" }
    };

    public static List<MarketProperty> Offers()
    {
        var streets = new[] { "Берёзовая", "Сосновая", "Лесная", "Полевая", "Речная", "Садовая", "Озёрная", "Центральная" };
        return Enumerable.Range(0, 8).Select(i => new MarketProperty
        {
            Source = i % 2 == 0 ? "Авито" : "ЦИАН", SourceId = "S" + i, Url = "https://example.invalid/offer/" + i, Title = "Дом " + (270 + i * 4) + " м²",
            PropertyType = "Дом", Address = "Московская область, " + streets[i] + " улица, " + (i + 1), Area = 270 + i * 4, LandAreaSotka = 16 + i * .5,
            Rooms = 5, OfferPrice = 28_500_000 + i * 650_000, Latitude = 55.75 + (i % 4) * .012, Longitude = 37.62 + (i / 4) * .018,
            PublishedAt = DateTime.Today.AddDays(-i), Description = "Магистральный газ подведен в дом. Электричество 15 кВт.", Condition = "Хорошее",
            Gas = TriState.Yes, Electricity = TriState.Yes, Water = TriState.Yes, Sewerage = TriState.Yes
        }).ToList();
    }
}
