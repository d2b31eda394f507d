/*
 * Tests the configuration loader and the file log against real files under the temporary folder.
 * The settings test points XDG_DATA_HOME at a fresh folder, so the user appsettings.json is
 * written there and not into the real profile. It then checks the defaults, a user override,
 * placeholder expansion and the fallback when the JSON cannot be parsed. The log test checks that
 * a token is masked and that the file rotates by size.
 */
using Braverio.Infrastructure;
using Xunit;

namespace Braverio.Tests;

public sealed class InfrastructureTests
{
    [Fact]
    public void UserSettingsReplaceDefaultsAndPlaceholdersExpand()
    {
        var home = Path.Combine(Path.GetTempPath(), "BraveRio-tests", "home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // This is set before the first Load because the test expects AppDataPaths.Root and the
        // {LocalAppData} placeholder to follow this variable. The finally block restores the
        // previous value for the other tests in the process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            Assert.Equal("https://rest-app.net", BraverioConfiguration.Load().Sources.RestAppBaseUrl);
            Directory.CreateDirectory(AppDataPaths.Root);
            File.WriteAllText(Path.Combine(AppDataPaths.Root, "appsettings.json"),
                "{\"sources\":{\"restAppBaseUrl\":\"http://127.0.0.1:9\"},\"paths\":{\"assessmentDatabase\":\"{LocalAppData}/db/braverio.db\"}}");
            var configuration = BraverioConfiguration.Load();
            Assert.Equal("http://127.0.0.1:9", configuration.Sources.RestAppBaseUrl);
            // {LocalAppData} is expected to expand to the redirected data folder, so the database
            // path ends up under the test's home folder.
            Assert.Equal(home + "/db/braverio.db", configuration.Paths.AssessmentDatabase);
            // A section the user file leaves out keeps the class defaults.
            Assert.Equal("Компас оценка", configuration.Product.Name);
            // Unparsable JSON is expected to make Load fall back to the built-in defaults instead
            // of throwing.
            File.WriteAllText(Path.Combine(AppDataPaths.Root, "appsettings.json"), "{ broken");
            Assert.Equal("https://rest-app.net", BraverioConfiguration.Load().Sources.RestAppBaseUrl);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    [Fact]
    public void LogMasksTokensAndRotates()
    {
        var folder = Path.Combine(Path.GetTempPath(), "BraveRio-tests", "logs-" + Guid.NewGuid().ToString("N"));
        AppLog.Initialize(new BraverioConfiguration { Paths = new PathOptions { LogDirectory = folder }, Logging = new LoggingOptions { MaxFileSizeMb = 1, RetainedFiles = 2 } });
        // The masked value ends at the semicolon, so the token must disappear from the file while
        // the text after it stays.
        AppLog.Information("BRAVERIO_RESTAPP_TOKEN=SECRET-1; далее");
        var text = File.ReadAllText(Path.Combine(folder, "braverio.log"));
        Assert.DoesNotContain("SECRET-1", text);
        Assert.Contains("далее", text);
        // Five writes of 300,000 one-byte characters come to about 1.5 MB. That is more than the 1
        // MB limit once but less than twice, so exactly one rotated file is expected and no second
        // one.
        var line = new string('x', 300_000);
        for (var i = 0; i < 5; i++) AppLog.Warning(line);
        Assert.True(File.Exists(Path.Combine(folder, "braverio.log.1")));
        Assert.False(File.Exists(Path.Combine(folder, "braverio.log.2")));
    }

}
