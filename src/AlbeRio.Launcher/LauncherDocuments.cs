using System.Text.Json.Serialization;

namespace AlbeRio.Launcher;

/// <summary>The player's display name and game library folder, saved by <see cref="ConfigStore"/>.</summary>
public sealed class LauncherSettings
{
    [JsonPropertyName("displayName")] public string? DisplayName { get; init; }
    [JsonPropertyName("libraryDirectory")] public string? LibraryDirectory { get; init; }
}

/// <summary>The games and applications that the library lists; checked by <see cref="ConfigStore.ParseCatalog"/>.</summary>
internal sealed class LibraryCatalog
{
    [JsonPropertyName("games")] public List<GameDefinition> Games { get; init; }
}

/// <summary>One catalog entry. A field missing from the JSON stays null, so that the catalog's checks catch it.</summary>
internal sealed class GameDefinition
{
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; }
    [JsonPropertyName("subtitle")] public string Subtitle { get; init; }
    [JsonPropertyName("description")] public string Description { get; init; }
    [JsonPropertyName("feedUrl")] public string FeedUrl { get; set; }
    [JsonPropertyName("executable")] public string Executable { get; init; }
    [JsonPropertyName("processNames")] public string[] ProcessNames { get; init; }
    [JsonPropertyName("preservePaths")] public string[] PreservePaths { get; init; }
    [JsonPropertyName("isApplication")] public bool IsApplication { get; init; }
}

/// <summary>The optional launcher.json beside the launcher: where its catalog and its own updates come from.</summary>
internal sealed class LauncherDistribution
{
    [JsonPropertyName("catalogUrl")] public string? CatalogUrl { get; init; }
    [JsonPropertyName("updateUrl")] public string? UpdateUrl { get; init; }
}
