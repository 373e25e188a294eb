/*
 * Defines the data types for a game update: the public results and requests, plus internal classes
 * that map the update feed, install state and retained backup JSON by property name. UpdateFeed
 * and UpdatePatch hold the feed exactly as its JSON carries it. ResolvedUpdatePatch and LoadedFeed
 * hold the same data in typed form, with links as Uri values and release notes as text and
 * GameReleaseNote entries. InstallStateDocument stores the fields of InstalledGameState together
 * with a schema version. RetainedBackupDocument describes a backup directory that is kept beside
 * the original install path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeRio.Core.Updates;

/// <summary>Describes a verified payload applied to the installed game directory.</summary>
public sealed record InstalledGameState(
    string GameId,
    string Version,
    IReadOnlyList<string> BuildFiles,
    string SignatureSha256);

/// <summary>Captures the process exit code and captured standard streams.</summary>
public sealed record ButlerCommandResult(int ExitCode, string StandardOutput, string StandardError)
{
    /// <summary>Gets whether the butler command returned success.</summary>
    public bool Succeeded => ExitCode is 0;
}

/// <summary>Describes one released build and its notes, as the update feed lists it.</summary>
public sealed record GameReleaseNote(string Version, string Notes);

/// <summary>Names the game, its update feed, its install folder, butler, and the player data that an update keeps.</summary>
public sealed record GameUpdateRequest(
    string GameId,
    Uri FeedUri,
    string InstallDirectory,
    string ButlerPath,
    IReadOnlyList<string> PreservePaths,
    Func<bool> IsGameRunning);

/// <summary>Result of <see cref="GameUpdateService.CheckAsync"/>.</summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string? AvailableVersion,
    string? ReleaseNotes,
    IReadOnlyList<GameReleaseNote> ReleaseHistory,
    string Message);

/// <summary>Result of <see cref="GameUpdateService.UpdateAsync"/>.</summary>
public sealed record UpdateResult(
    UpdateStatus Status,
    string? AvailableVersion,
    string? ReleaseNotes,
    IReadOnlyList<GameReleaseNote> ReleaseHistory,
    string Message);

/// <summary>
/// Raw feed document as deserialized from JSON, with no defaults set, so a string or list property
/// whose key is missing from the JSON stays null.
/// </summary>
internal sealed class UpdateFeed
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("gameId")] public string GameId { get; init; }
    [JsonPropertyName("latestVersion")] public string LatestVersion { get; init; }
    [JsonPropertyName("patches")] public List<UpdatePatch> Patches { get; init; }
    [JsonPropertyName("buildFiles")] public List<string> BuildFiles { get; init; }
    [JsonPropertyName("targetSizeBytes")] public long TargetSizeBytes { get; init; }
    /// <summary>
    /// Kept as a JsonElement so the notes accept any JSON shape, whether a string, array or object.
    /// A missing key leaves a default element whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("releaseNotes")] public JsonElement ReleaseNotes { get; init; }
    [JsonPropertyName("releaseHistory")] public JsonElement ReleaseHistory { get; init; }
}

/// <summary>
/// One feed entry for a patch from FromVersion to ToVersion. It holds the link, SHA-256 hex and
/// size for the patch and for its signature, kept as plain strings and longs.
/// </summary>
internal sealed class UpdatePatch
{
    [JsonPropertyName("fromVersion")] public string FromVersion { get; init; }
    [JsonPropertyName("toVersion")] public string ToVersion { get; init; }
    [JsonPropertyName("patchUrl")] public string PatchUrl { get; init; }
    [JsonPropertyName("patchSha256")] public string PatchSha256 { get; init; }
    [JsonPropertyName("patchSizeBytes")] public long PatchSizeBytes { get; init; }
    [JsonPropertyName("signatureUrl")] public string SignatureUrl { get; init; }
    [JsonPropertyName("signatureSha256")] public string SignatureSha256 { get; init; }
    [JsonPropertyName("signatureSizeBytes")] public long SignatureSizeBytes { get; init; }
}

/// <summary>
/// Serialized form of InstalledGameState. Its initializers mean that missing keys read as schema
/// version 1, empty strings and an empty list rather than null.
/// </summary>
internal sealed class InstallStateDocument
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("gameId")] public string GameId { get; init; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
    [JsonPropertyName("buildFiles")] public List<string> BuildFiles { get; init; } = [];
    [JsonPropertyName("signatureSha256")] public string SignatureSha256 { get; init; } = string.Empty;
}

/// <summary>
/// Record of a backup folder kept aside, with the install path it came from, the game version and
/// the creation time. Status is free text, and a missing createdUtc key leaves the default
/// DateTimeOffset.
/// </summary>
internal sealed class RetainedBackupDocument
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    [JsonPropertyName("gameId")] public string GameId { get; init; } = string.Empty;
    [JsonPropertyName("originalInstallPath")] public string OriginalInstallPath { get; init; } = string.Empty;
    [JsonPropertyName("retainedBackupDirectory")] public string RetainedBackupDirectory { get; init; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
    [JsonPropertyName("createdUtc")] public DateTimeOffset CreatedUtc { get; init; }
}

/// <summary>
/// Typed form of UpdatePatch that holds both links as Uri objects, so later code never has to parse
/// them from strings.
/// </summary>
internal sealed record ResolvedUpdatePatch(
    string FromVersion,
    string ToVersion,
    Uri PatchUri,
    string PatchSha256,
    long PatchSizeBytes,
    Uri SignatureUri,
    string SignatureSha256,
    long SignatureSizeBytes);

/// <summary>
/// Feed data without the schema version, with the JsonElement note fields turned into a plain
/// string and a list of GameReleaseNote.
/// </summary>
internal sealed record LoadedFeed(
    string GameId,
    string LatestVersion,
    IReadOnlyList<ResolvedUpdatePatch> Patches,
    IReadOnlyList<string> BuildFiles,
    long TargetSizeBytes,
    string ReleaseNotes,
    IReadOnlyList<GameReleaseNote> ReleaseHistory);
