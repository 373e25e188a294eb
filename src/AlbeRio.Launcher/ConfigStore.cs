/*
 * Reads the launcher's bundled catalog and distribution files from the application directory, and
 * reads and writes per-user settings as JSON, all through one shared serializer configuration.
 * ParseCatalog accepts a catalog only when every game passes checks on its ID, text lengths,
 * executable, preserved paths, process names and update address. Its path checks go through
 * IsSafeRelativePath. Settings live under a directory that an environment variable can override.
 * Loading with no settings file gives defaults, and saving writes a temporary file that is then
 * moved over the old one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlbeRio.Launcher;

internal static class ConfigStore
{
    /// <summary>
    /// Case-insensitive matching lets JSON property names differ in case from the C# properties;
    /// indented output keeps the saved settings file readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    internal static string SettingsDirectory
    {
        get
        {
            // An unset or empty variable falls back to the per-user local application data folder.
            var overridePath = Environment.GetEnvironmentVariable("KENT_LAUNCHER_STATE_DIR");
            return string.IsNullOrEmpty(overridePath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlbeRio", "Launcher")
                : overridePath;
        }
    }
    private static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    public static LibraryCatalog LoadCatalog()
    {
        // The catalog is read from the launcher's own directory; a missing file throws instead of
        // yielding an empty catalog.
        var path = Path.Combine(AppContext.BaseDirectory, "catalog.json");
        return ParseCatalog(File.ReadAllText(path));
    }

    public static LibraryCatalog ParseCatalog(string json)
    {
        var catalog = JsonSerializer.Deserialize<LibraryCatalog>(json, Options)
            ?? throw new InvalidDataException("The game catalog is empty.");
        // At most 512 games are allowed. IDs are compared ignoring case, so "Game" and "game"
        // count as duplicates. Null entries are rejected before g.Id is read.
        if (catalog.Games is null || catalog.Games.Count is 0 or > 512 ||
            catalog.Games.Any(g => g is null) ||
            catalog.Games.Select(g => g.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.Games.Count)
            throw new InvalidDataException("The game catalog is empty or contains duplicate game IDs.");
        foreach (var game in catalog.Games)
        {
            // An ID must be 1 to 64 characters of a-z, 0-9 or hyphen and must not start with a
            // hyphen; "kae-racer" passes, while "-x" and "Kae" fail.
            if (string.IsNullOrWhiteSpace(game.Name) || game.Name.Length > 100 ||
                game.Subtitle is null || game.Subtitle.Length > 120 ||
                game.Description is null || game.Description.Length > 500 ||
                game.FeedUrl is null || string.IsNullOrWhiteSpace(game.Id) ||
                game.Id.Length > 64 || game.Id[0] == '-' || game.Id.Any(c => !(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')) ||
                !IsSafeRelativePath(game.Executable) ||
                !game.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The game catalog contains an invalid game ID or executable path.");
            if (game.ProcessNames is null || game.ProcessNames.Length == 0 || game.PreservePaths is null ||
                game.ProcessNames.Any(p => string.IsNullOrWhiteSpace(p) || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ||
                game.PreservePaths.Any(p => !IsSafeRelativePath(p)))
                throw new InvalidDataException($"The catalog settings for {game.Name} are invalid.");
            // The Id test here is an exact ordinal match, while the Contains checks ignore case.
            if (game.Id == "kae-racer" && !game.PreservePaths.Contains("KAERacer/Saved", StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("KAE Racer must preserve KAERacer/Saved.");
            if (game.Id == "kae-racer" && !game.ProcessNames.Contains("KAERacer", StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("KAE Racer must identify its running game process.");
            // Both sides are normalised to '/' and trailing slashes are trimmed. A preserved path
            // "Data\" therefore blocks "Data/game.exe" through the "Data/" prefix test, and the
            // equality test catches a preserved path that names the executable itself.
            var executable = game.Executable.Replace('\\', '/');
            if (game.PreservePaths.Select(p => p.Replace('\\', '/').TrimEnd('/')).Any(p =>
                    executable.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                    executable.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"The executable for {game.Name} cannot be inside player data.");
            // An empty FeedUrl skips this check; any other value must be an absolute HTTPS URI
            // with no user info.
            if (game.FeedUrl.Length > 0 && (!Uri.TryCreate(game.FeedUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)))
                throw new InvalidDataException($"The update address for {game.Name} must be HTTPS.");
        }
        return catalog;
    }

    public static LauncherDistribution LoadDistribution()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        // A missing file or a JSON null gives defaults, but malformed JSON still throws.
        return !File.Exists(path)
            ? new LauncherDistribution()
            : JsonSerializer.Deserialize<LauncherDistribution>(File.ReadAllText(path), Options)
              ?? new LauncherDistribution();
    }

    public static bool IsSafeRelativePath(string value)
    {
        // Rejecting ':' blocks drive-qualified forms such as "C:game.exe", which are not rooted.
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) || value.Contains(':')) return false;
        // Empty segments reject "a//b" and trailing slashes. The device-name test uses the text
        // before the first dot, so "nul.txt" and "COM1" both fail.
        return value.Split('/', '\\').All(part =>
            part.Length > 0 && part is not "." and not ".." &&
            !part.EndsWith(' ') && !part.EndsWith('.') &&
            part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !part.Any(char.IsControl) &&
            !System.Text.RegularExpressions.Regex.IsMatch(part.Split('.')[0],
                "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
    }

    public static LauncherSettings LoadSettings()
    {
        string json;
        try
        {
            json = File.ReadAllText(SettingsPath);
        }
        catch (FileNotFoundException)
        {
            return new LauncherSettings();
        }
        catch (DirectoryNotFoundException)
        {
            return new LauncherSettings();
        }
        // An existing file that deserializes to null throws, unlike a missing file, which gives
        // defaults.
        return JsonSerializer.Deserialize<LauncherSettings>(json, Options)
             ?? throw new JsonException("Launcher settings are empty.");
    }

    public static void SaveSettings(LauncherSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        // Because the full text goes to the .tmp file before the overwrite-move, a failed write
        // leaves the previous settings.json in place.
        var temporary = SettingsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        File.Move(temporary, SettingsPath, true);
    }
}
