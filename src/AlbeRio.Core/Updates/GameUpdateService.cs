using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlbeRio.Core.Updates;

/// <summary>
/// Checks, installs and updates a game from its update feed, applying each patch with butler.
/// </summary>
public sealed class GameUpdateService : IDisposable
{
    private const string StateFileName = ".alberio-install.json";
    private const string RetainedBackupFileName = ".alberio-retained-backup.json";
    private readonly HttpClient http = new();
    private readonly IButlerRunner butler = new ButlerProcessRunner();

    /// <summary>
    /// Compares the installed version with the feed's latest version. Failures other than cancellation
    /// come back as <see cref="UpdateCheckStatus.Failed"/>.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(GameUpdateRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var feed = await LoadFeedAsync(request, cancellationToken);
            var state = ReadInstalledState(request.GameId, request.InstallDirectory);
            var (status, message) = state is null
                ? (UpdateCheckStatus.NotInstalled, $"Version {feed.LatestVersion} is ready to install.")
                : state.Version == feed.LatestVersion
                    ? (UpdateCheckStatus.UpToDate, $"Version {state.Version} is up to date.")
                    : (UpdateCheckStatus.UpdateAvailable, $"Version {feed.LatestVersion} is available.");
            return new UpdateCheckResult(status, feed.LatestVersion, feed.ReleaseNotes, feed.ReleaseHistory, message);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, null, [], exception.Message);
        }
    }

    /// <summary>
    /// Installs or updates the game to the feed's latest version. The install folder is replaced only
    /// after every patch has been downloaded, applied and verified; on failure it stays as it was.
    /// </summary>
    public async Task<UpdateResult> UpdateAsync(
        GameUpdateRequest request,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var install = Path.GetFullPath(request.InstallDirectory);
        var working = install + ".update";
        try
        {
            if (request.IsGameRunning())
            {
                throw new InvalidOperationException("Close the game before updating it.");
            }

            var feed = await LoadFeedAsync(request, cancellationToken);
            var state = ReadInstalledState(request.GameId, install);
            if (state?.Version == feed.LatestVersion)
            {
                return new UpdateResult(UpdateStatus.UpToDate, feed.LatestVersion, feed.ReleaseNotes,
                    feed.ReleaseHistory, $"Version {feed.LatestVersion} is already installed.");
            }

            var patches = FindPatches(feed, state?.Version ?? "")
                ?? throw new InvalidDataException(
                    $"The update feed has no patches from {state?.Version ?? "a fresh install"} to {feed.LatestVersion}.");
            var downloadSize = patches.Sum(patch => patch.PatchSizeBytes + patch.SignatureSizeBytes);
            var library = Directory.CreateDirectory(Path.GetDirectoryName(install)!).FullName;
            if (new DriveInfo(library).AvailableFreeSpace < feed.TargetSizeBytes + downloadSize)
            {
                throw new IOException($"The drive holding {library} does not have enough free space for this update.");
            }

            if (Directory.Exists(working))
            {
                Directory.Delete(working, true);
            }

            Directory.CreateDirectory(working);
            var build = state is null ? Directory.CreateDirectory(Path.Combine(working, "empty")).FullName : install;
            long downloaded = 0;
            for (var index = 0; index < patches.Count; index++)
            {
                var patch = patches[index];
                var patchFile = Path.Combine(working, $"{index}.patch");
                var signatureFile = Path.Combine(working, $"{index}.signature");
                void Advance(long bytes)
                {
                    downloaded += bytes;
                    progress?.Report(new UpdateProgress("Download", downloaded * 100.0 / Math.Max(downloadSize, 1),
                        $"Downloading version {patch.ToVersion}…"));
                }

                await DownloadAsync(patch.PatchUri, patchFile, patch.PatchSizeBytes, patch.PatchSha256, Advance, cancellationToken);
                await DownloadAsync(patch.SignatureUri, signatureFile, patch.SignatureSizeBytes, patch.SignatureSha256, Advance, cancellationToken);
                var next = Path.Combine(working, $"build-{index}");
                await RunButlerAsync(request, ["--json", "apply", patchFile, build, "--dir", next], working, "Apply", progress, cancellationToken);
                await RunButlerAsync(request, ["--json", "verify", signatureFile, next], working, "Verify", progress, cancellationToken);
                build = next;
            }

            foreach (var preserved in request.PreservePaths)
            {
                CopyPath(Path.Combine(install, preserved), Path.Combine(build, preserved));
            }

            WriteDocument(Path.Combine(build, StateFileName), new InstallStateDocument
            {
                GameId = request.GameId,
                Version = feed.LatestVersion,
                BuildFiles = [.. feed.BuildFiles],
                SignatureSha256 = patches[^1].SignatureSha256,
            });
            var kept = ReplaceInstall(request.GameId, install, build, state);
            return new UpdateResult(UpdateStatus.Updated, feed.LatestVersion, feed.ReleaseNotes, feed.ReleaseHistory,
                $"{(state is null ? "Installed" : "Updated to")} version {feed.LatestVersion}.{kept}");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new UpdateResult(UpdateStatus.Failed, null, null, [], exception.Message);
        }
        finally
        {
            try
            {
                if (Directory.Exists(working))
                {
                    Directory.Delete(working, true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Reads the install state that the launcher wrote into the install folder; null when there is none.
    /// </summary>
    /// <exception cref="InvalidDataException">The state file is damaged or names another game.</exception>
    public InstalledGameState? ReadInstalledState(string gameId, string installDirectory)
    {
        var path = Path.Combine(installDirectory, StateFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        InstallStateDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<InstallStateDocument>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            document = null;
        }

        if (document is null || document.SchemaVersion != 1 || document.GameId != gameId || document.Version.Length == 0)
        {
            throw new InvalidDataException(
                $"The install state in {installDirectory} is damaged or belongs to another game. Move the folder aside and install again.");
        }

        return new InstalledGameState(document.GameId, document.Version, document.BuildFiles, document.SignatureSha256);
    }

    /// <inheritdoc />
    public void Dispose() => http.Dispose();

    private async Task<LoadedFeed> LoadFeedAsync(GameUpdateRequest request, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(request.FeedUri, cancellationToken);
        response.EnsureSuccessStatusCode();
        var feed = await response.Content.ReadFromJsonAsync<UpdateFeed>(cancellationToken);
        if (feed is null || feed.SchemaVersion != 1 || feed.GameId != request.GameId ||
            string.IsNullOrEmpty(feed.LatestVersion) || feed.BuildFiles is null || feed.Patches is null ||
            feed.Patches.Any(patch => patch?.ToVersion is null || patch.PatchUrl is null || patch.PatchSha256 is null ||
                                      patch.SignatureUrl is null || patch.SignatureSha256 is null))
        {
            throw new InvalidDataException($"The update feed at {request.FeedUri} is not a valid feed for {request.GameId}.");
        }

        return new LoadedFeed(
            feed.GameId,
            feed.LatestVersion,
            feed.Patches.Select(patch => new ResolvedUpdatePatch(
                patch.FromVersion ?? "",
                patch.ToVersion,
                new Uri(request.FeedUri, patch.PatchUrl),
                patch.PatchSha256,
                patch.PatchSizeBytes,
                new Uri(request.FeedUri, patch.SignatureUrl),
                patch.SignatureSha256,
                patch.SignatureSizeBytes)).ToList(),
            feed.BuildFiles,
            feed.TargetSizeBytes,
            Text(feed.ReleaseNotes) ?? "",
            feed.ReleaseHistory.ValueKind == JsonValueKind.Array
                ? feed.ReleaseHistory.EnumerateArray()
                    .Where(entry => entry.ValueKind == JsonValueKind.Object && Property(entry, "version") is not null)
                    .Select(entry => new GameReleaseNote(Property(entry, "version")!, Property(entry, "notes") ?? ""))
                    .ToList()
                : []);
    }

    private static string? Text(JsonElement element) =>
        element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    private static string? Property(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var value) ? Text(value) : null;

    private static IReadOnlyList<ResolvedUpdatePatch>? FindPatches(LoadedFeed feed, string fromVersion)
    {
        var routes = new Dictionary<string, List<ResolvedUpdatePatch>> { [fromVersion] = [] };
        var pending = new Queue<string>([fromVersion]);
        while (pending.TryDequeue(out var version))
        {
            if (version == feed.LatestVersion)
            {
                return routes[version];
            }

            foreach (var patch in feed.Patches.Where(patch => patch.FromVersion == version && !routes.ContainsKey(patch.ToVersion)))
            {
                routes[patch.ToVersion] = [.. routes[version], patch];
                pending.Enqueue(patch.ToVersion);
            }
        }

        return null;
    }

    private async Task DownloadAsync(
        Uri uri,
        string path,
        long size,
        string sha256,
        Action<long> advance,
        CancellationToken cancellationToken)
    {
        using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                advance(read);
            }
        }

        await using var file = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        if (file.Length != size || !hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The download from {uri} does not match the size and SHA-256 in the update feed.");
        }
    }

    private async Task RunButlerAsync(
        GameUpdateRequest request,
        string[] arguments,
        string workingDirectory,
        string phase,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var result = await butler.RunAsync(request.ButlerPath, arguments, workingDirectory, phase, progress, cancellationToken);
        if (!result.Succeeded)
        {
            var error = result.StandardOutput.Split('\n').Select(ButlerProcessRunner.ReadLine)
                .LastOrDefault(line => line?.Type == "error")?.Message ?? result.StandardError.Trim();
            throw new InvalidOperationException(
                $"butler {arguments[1]} failed (exit code {result.ExitCode}). {error}".TrimEnd());
        }
    }

    private static void CopyPath(string source, string target)
    {
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
        }
        else if (Directory.Exists(source))
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                CopyPath(file, Path.Combine(target, Path.GetRelativePath(source, file)));
            }
        }
    }

    /// <summary>Moves the new build into place and returns a note about a kept backup, if any.</summary>
    private static string ReplaceInstall(string gameId, string install, string build, InstalledGameState? state)
    {
        if (!Directory.Exists(install))
        {
            Directory.Move(build, install);
            return "";
        }

        var backup = $"{install}.{DateTime.UtcNow:yyyyMMddHHmmss}.old";
        Directory.Move(install, backup);
        try
        {
            Directory.Move(build, install);
        }
        catch
        {
            try
            {
                Directory.Move(backup, install);
            }
            catch (Exception exception)
            {
                RetainBackup(gameId, install, backup, state, "restore-failed");
                throw new IOException($"The update could not be moved into place, and the previous files are kept in {backup}.", exception);
            }

            throw;
        }

        if (state is null)
        {
            RetainBackup(gameId, install, backup, state, "retained");
            return $" Files that were already in the folder are kept in {backup}.";
        }

        try
        {
            Directory.Delete(backup, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return "";
    }

    private static void RetainBackup(string gameId, string install, string backup, InstalledGameState? state, string status) =>
        WriteDocument(Path.Combine(backup, RetainedBackupFileName), new RetainedBackupDocument
        {
            Status = status,
            GameId = gameId,
            OriginalInstallPath = install,
            RetainedBackupDirectory = backup,
            Version = state?.Version ?? "",
            CreatedUtc = DateTimeOffset.UtcNow,
        });

    private static void WriteDocument<T>(string path, T document) =>
        File.WriteAllText(path, JsonSerializer.Serialize(document));
}
