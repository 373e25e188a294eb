// Stand-in for itch.io's butler, an outside program that no package registry serves.
// It takes the two commands that AlbeRio.Core runs and prints butler's --json lines:
//   butler --json apply <patch> <old build> --dir <new build>
//       The patch is a zip archive of the complete target build; the old build folder must exist.
//   butler --json verify <signature> <build>
//       The signature is UTF-8 text, one line a file: "<sha256 hex> <relative/path>".
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

static void Write(object line) => Console.WriteLine(JsonSerializer.Serialize(line));

static int Fail(string message)
{
    Write(new { type = "error", message });
    return 1;
}

if (args is ["--json", "apply", var patch, var oldBuild, "--dir", var newBuild])
{
    if (!Directory.Exists(oldBuild))
    {
        return Fail($"The old build folder {oldBuild} does not exist.");
    }

    try
    {
        using var archive = ZipFile.OpenRead(patch);
        Directory.CreateDirectory(newBuild);
        var done = 0;
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(newBuild, entry.FullName));
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }

            Write(new { type = "progress", percentage = ++done * 100.0 / archive.Entries.Count });
        }

        Write(new { type = "log", message = $"Patched {done} entries into {newBuild}." });
        return 0;
    }
    catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
    {
        return Fail($"Could not apply {patch}: {exception.Message}");
    }
}

if (args is ["--json", "verify", var signature, var build])
{
    var differences = new List<string>();
    var lines = File.ReadAllLines(signature).Where(line => line.Length > 0).ToArray();
    foreach (var line in lines)
    {
        var parts = line.Split(' ', 2);
        var file = Path.Combine(build, parts[^1]);
        if (!File.Exists(file))
        {
            differences.Add($"{parts[^1]} is missing");
        }
        else if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).Equals(parts[0], StringComparison.OrdinalIgnoreCase))
        {
            differences.Add($"{parts[^1]} differs");
        }
    }

    if (differences.Count > 0)
    {
        return Fail("Verification failed: " + string.Join(", ", differences) + ".");
    }

    Write(new { type = "log", message = $"Verified {lines.Length} files." });
    return 0;
}

return Fail("usage: butler --json apply <patch> <old> --dir <new> | butler --json verify <signature> <dir>");
