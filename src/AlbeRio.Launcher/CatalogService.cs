using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeRio.Launcher;

/// <summary>Loads the remote catalog that launcher.json names, and keeps the last valid copy.</summary>
internal static class CatalogService
{
    private static readonly HttpClient Http = new();

    private static string CachePath => Path.Combine(ConfigStore.SettingsDirectory, "catalog-cache.json");

    /// <summary>Returns the catalog address from launcher.json, or null when it names none.</summary>
    /// <exception cref="InvalidDataException">The address is not an absolute HTTPS address.</exception>
    public static Uri? ConfiguredUri()
    {
        var address = ConfigStore.LoadDistribution().CatalogUrl;
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new InvalidDataException("launcher.json must name the catalog by an absolute HTTPS address.");
    }

    /// <summary>Downloads and checks the catalog, then caches it. A catalog that fails leaves the cache as it was.</summary>
    public static async Task<LibraryCatalog> RefreshAsync(Uri uri, CancellationToken cancellationToken)
    {
        var json = await Http.GetStringAsync(uri, cancellationToken);
        var catalog = ConfigStore.ParseCatalog(json);
        Directory.CreateDirectory(ConfigStore.SettingsDirectory);
        var temporary = CachePath + ".tmp";
        await File.WriteAllTextAsync(
            temporary,
            JsonSerializer.Serialize(new CatalogCacheDocument { SourceUrl = uri.AbsoluteUri, Catalog = json }),
            cancellationToken);
        File.Move(temporary, CachePath, true);
        return catalog;
    }

    /// <summary>Returns the cached catalog when it was downloaded from this address, else null.</summary>
    public static LibraryCatalog? ReadCached(Uri uri)
    {
        if (!File.Exists(CachePath))
        {
            return null;
        }

        var cache = JsonSerializer.Deserialize<CatalogCacheDocument>(File.ReadAllText(CachePath));
        return cache?.SourceUrl == uri.AbsoluteUri ? ConfigStore.ParseCatalog(cache.Catalog) : null;
    }
}

internal sealed class CatalogCacheDocument
{
    [JsonPropertyName("sourceUrl")] public string SourceUrl { get; init; } = string.Empty;
    [JsonPropertyName("catalog")] public string Catalog { get; init; } = string.Empty;
}
