/*
 * Tests the launcher's catalog, settings and update checks against a temporary state folder named
 * by KENT_LAUNCHER_STATE_DIR, which each test sets and afterwards clears and deletes. The Catalog
 * JSON is mutated to check parsing rules and served through LoopbackServer to check refresh and
 * caching.
 */
using System.Text;
using System.Text.Json.Nodes;
using AlbeRio.Tests;
using Xunit;

namespace AlbeRio.Launcher.Tests;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Entry 0 is a game with an https feed and a save path under its own folder. Entry 1 is an
    /// application with no feed, an executable in a subfolder and no preserve paths.
    /// </summary>
    private const string Catalog = """
        { "games": [
            { "id": "kae-racer", "name": "KAE Racer", "subtitle": "", "description": "", "feedUrl": "https://example.test/feed.json",
              "executable": "KAERacer.exe", "processNames": ["KAERacer"], "preservePaths": ["KAERacer/Saved"] },
            { "id": "map-editor", "name": "Map Editor", "subtitle": "Tools", "description": "", "feedUrl": "",
              "executable": "bin/Editor.exe", "processNames": ["Editor"], "preservePaths": [], "isApplication": true } ] }
        """;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty state folder.
    /// </summary>
    private readonly string state = Directory.CreateTempSubdirectory("alberio-launcher-").FullName;

    public LauncherTests() => Environment.SetEnvironmentVariable("KENT_LAUNCHER_STATE_DIR", state);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("KENT_LAUNCHER_STATE_DIR", null);
        Directory.Delete(state, true);
    }

    [Fact]
    public void LoadsTheBundledCatalog()
    {
        // The bundled catalog must hold exactly one entry, and that entry is a game rather than an
        // application.
        var game = Assert.Single(ConfigStore.LoadCatalog().Games);

        Assert.Equal(("kae-racer", false), (game.Id, game.IsApplication));
    }

    [Theory]
    [InlineData(1, "id", "\"kae-racer\"")]
    [InlineData(1, "id", "\"Map-Editor\"")]
    [InlineData(1, "id", "\"-editor\"")]
    [InlineData(1, "subtitle", null)]
    [InlineData(1, "executable", "\"../Editor.exe\"")]
    [InlineData(1, "executable", "\"C:/Editor.exe\"")]
    [InlineData(1, "executable", "\"bin/CON.exe\"")]
    [InlineData(1, "executable", "\"bin/Editor.bat\"")]
    [InlineData(1, "processNames", "[]")]
    [InlineData(1, "preservePaths", "[\"bin\"]")]
    [InlineData(0, "preservePaths", "[\"KAERacer/Config\"]")]
    [InlineData(0, "processNames", "[\"Racer\"]")]
    [InlineData(0, "feedUrl", "\"http://example.test/feed.json\"")]
    public void ParseCatalogRefusesEntriesThatBreakItsRules(int game, string property, string? value)
    {
        var catalog = JsonNode.Parse(Catalog)!;
        var entry = catalog["games"]![game]!.AsObject();
        // A null value stands for dropping the property, as in the missing subtitle case.
        if (value is null)
        {
            entry.Remove(property);
        }
        else
        {
            entry[property] = JsonNode.Parse(value);
        }

        Assert.Throws<InvalidDataException>(() => ConfigStore.ParseCatalog(catalog.ToJsonString()));
    }

    [Fact]
    public void SettingsAreSavedInTheStateFolder()
    {
        Assert.Null(ConfigStore.LoadSettings().LibraryDirectory);

        ConfigStore.SaveSettings(new LauncherSettings { DisplayName = "Rio", LibraryDirectory = "/games" });

        var settings = ConfigStore.LoadSettings();
        Assert.Equal(("Rio", "/games"), (settings.DisplayName, settings.LibraryDirectory));
        // Saving must leave settings.json as the only file in the state folder.
        Assert.Equal(["settings.json"], Directory.GetFiles(state).Select(Path.GetFileName));
    }

    [Fact]
    public async Task RefreshCachesTheCatalogAndABadOneKeepsTheCache()
    {
        using var server = new LoopbackServer();
        var address = new Uri(server.Address, "catalog.json");
        server.Files["catalog.json"] = Encoding.UTF8.GetBytes(Catalog);

        Assert.Equal(2, (await CatalogService.RefreshAsync(address, default)).Games.Count);
        // Nothing is cached for a different address.
        Assert.Null(CatalogService.ReadCached(new Uri(server.Address, "other.json")));

        // Renaming the second id duplicates kae-racer, so the refresh fails validation. Removing
        // the file then makes the server answer 404.
        server.Files["catalog.json"] = Encoding.UTF8.GetBytes(Catalog.Replace("\"map-editor\"", "\"kae-racer\""));
        await Assert.ThrowsAsync<InvalidDataException>(() => CatalogService.RefreshAsync(address, default));
        server.Files.Remove("catalog.json");
        await Assert.ThrowsAsync<HttpRequestException>(() => CatalogService.RefreshAsync(address, default));

        // Neither failed refresh replaced the cache written by the first one.
        Assert.Equal(2, CatalogService.ReadCached(address)!.Games.Count);
    }

    [Fact]
    public void LauncherUpdatesRefuseDataInsideTheLauncherFolder()
    {
        var inside = Path.Combine(AppContext.BaseDirectory, "games");

        LauncherUpdateService.EnsureDataOutsideInstallation(null, state);
        // A sibling folder whose name only starts with the launcher folder's name counts as
        // outside it.
        LauncherUpdateService.EnsureDataOutsideInstallation(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + "-games", state);
        Assert.Throws<InvalidOperationException>(() => LauncherUpdateService.EnsureDataOutsideInstallation(inside, state));
        // A state folder equal to the launcher folder is also refused.
        Assert.Throws<InvalidOperationException>(() => LauncherUpdateService.EnsureDataOutsideInstallation(null, AppContext.BaseDirectory));
    }
}
