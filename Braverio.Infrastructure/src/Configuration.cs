/*
 * Builds the application settings from built-in defaults, then a JSON file next to the executable,
 * then one in the per-user root, and publishes the result through Current. Each file that exists
 * and parses replaces the whole object from the previous step rather than merging into it;
 * properties absent from that JSON keep their class initializer values. After loading, the four
 * path settings have their placeholders expanded. Until Load runs, Current returns a separate
 * default instance.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Braverio.Infrastructure;

public sealed class BraverioConfiguration
{
    public ProductOptions Product { get; set; } = new();
    public PathOptions Paths { get; set; } = new();
    public SourceOptions Sources { get; set; } = new();
    public ServerOptions Server { get; set; } = new();
    public UpdateOptions Updates { get; set; } = new();
    public LoggingOptions Logging { get; set; } = new();

    public static BraverioConfiguration Current => current;
    public static BraverioConfiguration Load()
    {
        var c = CreateDefault();
        c = Read(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), c);
        c = Read(Path.Combine(AppDataPaths.Root, "appsettings.json"), c);
        c.Paths.IdentityDatabase=Expand(c.Paths.IdentityDatabase);
        c.Paths.AssessmentDatabase=Expand(c.Paths.AssessmentDatabase);
        c.Paths.ReportsDirectory=Expand(c.Paths.ReportsDirectory);
        c.Paths.LogDirectory=Expand(c.Paths.LogDirectory);
        current=c;
        return c;
    }
    private static BraverioConfiguration Read(string path,BraverioConfiguration fallback)
    {
        if (!File.Exists(path)) return fallback;
        // Property names match case-insensitively. Unreadable or invalid JSON, or a literal null,
        // returns the fallback unchanged.
        try { return JsonSerializer.Deserialize<BraverioConfiguration>(File.ReadAllText(path, Encoding.UTF8), new JsonSerializerOptions{PropertyNameCaseInsensitive=true}) ?? fallback; }
        catch { return fallback; }
    }
    /// <summary>
    /// Placeholders match case-insensitively, and a null value becomes empty.
    /// "{LocalAppData}\\BraveRio\\Logs" turns into the local application data folder followed by
    /// \BraveRio\Logs.
    /// </summary>
    private static string Expand(string value)
        => (value ?? "").Replace("{LocalAppData}",Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),StringComparison.OrdinalIgnoreCase)
            .Replace("{MyDocuments}",Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same values as the option class initializers, so a default-built object and one
    /// deserialized from an empty JSON object agree.
    /// </summary>
    private static BraverioConfiguration CreateDefault()
        =>new(){Product=new ProductOptions{Name="Компас оценка",Version="3.5.1",UserAgent="BraveRio/3.5.1"},
            Paths=new PathOptions{IdentityDatabase="{LocalAppData}\\BraveRio\\Data\\identity.db",
                AssessmentDatabase="{LocalAppData}\\BraveRio\\Data\\braverio.db",ReportsDirectory="{MyDocuments}\\КомпАС\\Отчёты",LogDirectory="{LocalAppData}\\BraveRio\\Logs"},
            Sources=new SourceOptions{RestAppBaseUrl="https://rest-app.net",AvitoName="Авито",CianName="ЦИАН"},
            Server=new ServerOptions{BaseUrl="https://api.valuation-service.example"},
            Updates=new UpdateOptions{ManifestUrl="https://api.valuation-service.example/api/v1/updates/windows/latest",CheckIntervalMinutes=30},
            Logging=new LoggingOptions{MaxFileSizeMb=5,RetainedFiles=5}};
    /// <summary>
    /// Initialized with a default instance and only ever reassigned to a non-null Load result, so
    /// Current is never null.
    /// </summary>
    private static BraverioConfiguration current = CreateDefault();
}
public sealed class ProductOptions
{
    public string Name { get; set; } = "Компас оценка";
    public string Version { get; set; } = "3.5.1";
    public string UserAgent { get; set; } = "BraveRio/3.5.1";
}
public sealed class PathOptions
{
    public string IdentityDatabase { get; set; } = "{LocalAppData}\\BraveRio\\Data\\identity.db";
    public string AssessmentDatabase { get; set; } = "{LocalAppData}\\BraveRio\\Data\\braverio.db";
    public string ReportsDirectory { get; set; } = "{MyDocuments}\\КомпАС\\Отчёты";
    public string LogDirectory { get; set; } = "{LocalAppData}\\BraveRio\\Logs";
}
public sealed class SourceOptions
{
    public string RestAppBaseUrl { get; set; } = "https://rest-app.net";
    public string AvitoName { get; set; } = "Авито";
    public string CianName { get; set; } = "ЦИАН";
}
public sealed class ServerOptions
{
    public string BaseUrl { get; set; } = "https://api.valuation-service.example";
}
public sealed class UpdateOptions
{
    public string ManifestUrl { get; set; } = "https://api.valuation-service.example/api/v1/updates/windows/latest";
    public int CheckIntervalMinutes { get; set; } = 30;
}
public sealed class LoggingOptions
{
    /// <summary>
    /// These values are raw: AppLog.Initialize raises the size to at least 1 MB and clamps the
    /// kept-file count to 2 through 20.
    /// </summary>
    public int MaxFileSizeMb { get; set; } = 5;
    public int RetainedFiles { get; set; } = 5;
}
