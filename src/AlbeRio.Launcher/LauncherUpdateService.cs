using System.IO;
using Velopack;
using Velopack.Sources;

namespace AlbeRio.Launcher;

/// <summary>Checks for and prepares launcher updates from the Velopack feed that launcher.json names.</summary>
internal static class LauncherUpdateService
{
    /// <summary>Returns Velopack's update manager for the feed.</summary>
    public static UpdateManager CreateManager(Uri feed, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return new UpdateManager(new SimpleWebSource(feed));
    }

    /// <summary>Checks the feed; a copy that Velopack did not install gets no update and a line that says so.</summary>
    /// <exception cref="InvalidDataException">launcher.json names no update feed.</exception>
    public static async Task<(Uri Feed, UpdateInfo? Update, string Message)> CheckAsync(CancellationToken cancellationToken)
    {
        var address = ConfigStore.LoadDistribution().UpdateUrl;
        if (string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address, UriKind.Absolute, out var feed))
        {
            throw new InvalidDataException("launcher.json does not name an address for launcher updates.");
        }

        var manager = CreateManager(feed, cancellationToken);
        if (!manager.IsInstalled)
        {
            return (feed, null, "This copy of the launcher was not installed by its setup, so it can't update itself.");
        }

        var update = await manager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
        return (feed, update, update is null
            ? $"The launcher is up to date (version {manager.CurrentVersion})."
            : $"Launcher {update.TargetFullRelease.Version} is available.");
    }

    /// <summary>
    /// Throws when the game library or the settings folder lies inside the launcher's own folder,
    /// which a launcher update replaces.
    /// </summary>
    public static void EnsureDataOutsideInstallation(string? libraryDirectory, string settingsDirectory)
    {
        var installation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        foreach (var (directory, name) in new[] { (libraryDirectory, "game library"), (settingsDirectory, "settings folder") })
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            if (full.Equals(installation, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(installation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"The {name} {full} is inside the launcher's folder, which a launcher update replaces. Move it elsewhere first.");
            }
        }
    }
}
