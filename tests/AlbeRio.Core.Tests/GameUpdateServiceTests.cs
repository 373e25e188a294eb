using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlbeRio.Core.Updates;
using AlbeRio.Tests;
using Xunit;

namespace AlbeRio.Core.Tests;

public sealed class GameUpdateServiceTests : IDisposable
{
    /// <summary>
    /// The butler binary is expected beside the test assembly.
    /// </summary>
    private static readonly string ButlerPath =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "butler.exe" : "butler");

    private readonly string library = Directory.CreateTempSubdirectory("alberio-core-").FullName;
    private readonly LoopbackServer server = new();
    private readonly GameUpdateService service = new();

    private string Install => Path.Combine(library, "kae-racer");

    public void Dispose()
    {
        service.Dispose();
        server.Dispose();
        Directory.Delete(library, true);
    }

    [Fact]
    public async Task InstallsChecksAndUpdatesKeepingPlayerData()
    {
        // An empty fromVersion is the patch route used when nothing is installed yet.
        Publish("1.0", "v1", [""]);
        Assert.Equal(UpdateCheckStatus.NotInstalled, (await service.CheckAsync(Request(), default)).Status);

        var installed = await service.UpdateAsync(Request(), null, default);

        Assert.Equal(UpdateStatus.Updated, installed.Status);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(Install, "KAERacer.exe")));
        // Only the feed's build files are recorded, not the launcher's own state file.
        Assert.Equal(["KAERacer.exe"], service.ReadInstalledState("kae-racer", Install)!.BuildFiles);
        var check = await service.CheckAsync(Request(), default);
        Assert.Equal((UpdateCheckStatus.UpToDate, "1.0", "Notes for 1.0"), (check.Status, check.AvailableVersion, check.ReleaseNotes));
        Assert.Equal([new GameReleaseNote("1.0", "Notes for 1.0")], check.ReleaseHistory);

        // This save sits under the preserved path, so the update must carry it over unchanged.
        Directory.CreateDirectory(Path.Combine(Install, "KAERacer", "Saved"));
        File.WriteAllText(Path.Combine(Install, "KAERacer", "Saved", "slot1.sav"), "lap 3");
        // Offers both a fresh-install route and a route from the installed 1.0.
        Publish("1.1", "v2", ["", "1.0"]);
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await service.CheckAsync(Request(), default)).Status);

        var updated = await service.UpdateAsync(Request(), null, default);

        Assert.Equal(UpdateStatus.Updated, updated.Status);
        Assert.Contains("1.1", updated.Message);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(Install, "KAERacer.exe")));
        Assert.Equal("lap 3", File.ReadAllText(Path.Combine(Install, "KAERacer", "Saved", "slot1.sav")));
        Assert.Equal("1.1", service.ReadInstalledState("kae-racer", Install)!.Version);
        // A clean update leaves no backup or staging folder in the library.
        Assert.Equal([Install], Directory.GetDirectories(library));
        Assert.Equal(UpdateStatus.UpToDate, (await service.UpdateAsync(Request(), null, default)).Status);
    }

    [Fact]
    public async Task InstallingOverFilesTheLauncherDidNotPutThereKeepsThemAside()
    {
        // Files present before the first install are not in any recorded state, so they are moved
        // to a sibling folder named in the result message.
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "notes.txt"), "mine");
        Publish("1.0", "v1", [""]);

        var result = await service.UpdateAsync(Request(), null, default);

        Assert.Equal(UpdateStatus.Updated, result.Status);
        var backup = Assert.Single(Directory.GetDirectories(library), directory => directory != Install);
        Assert.Contains(backup, result.Message);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(backup, "notes.txt")));
        Assert.False(File.Exists(Path.Combine(Install, "notes.txt")));
    }

    [Theory]
    [InlineData("patch hash", "SHA-256")]
    [InlineData("butler verify", "KAERacer.exe differs")]
    [InlineData("game running", "Close the game")]
    [InlineData("another game", "not a valid feed")]
    [InlineData("no patch route", "no patches from 1.0")]
    public async Task FailedUpdatesLeaveTheInstallAsItWas(string fault, string message)
    {
        Publish("1.0", "v1", [""]);
        Assert.Equal(UpdateStatus.Updated, (await service.UpdateAsync(Request(), null, default)).Status);
        // Each fault changes one thing: wrong patch hash, wrong file hash in the signature, game
        // running, feed for another game id, or only a fresh-install route while 1.0 is installed.
        Publish(
            "1.1",
            "v2",
            fault == "no patch route" ? [""] : ["1.0"],
            fault == "another game" ? "other-game" : "kae-racer",
            wrongPatchHash: fault == "patch hash",
            wrongSignature: fault == "butler verify");

        var result = await service.UpdateAsync(Request(running: fault == "game running"), null, default);

        Assert.Equal(UpdateStatus.Failed, result.Status);
        Assert.Contains(message, result.Message);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(Install, "KAERacer.exe")));
        Assert.Equal("1.0", service.ReadInstalledState("kae-racer", Install)!.Version);
        // A failed update leaves no extra folders behind.
        Assert.Equal([Install], Directory.GetDirectories(library));
    }

    [Fact]
    public async Task DamagedOrForeignInstallStateIsRefused()
    {
        Publish("1.0", "v1", [""]);
        await service.UpdateAsync(Request(), null, default);
        // A folder with no install yields null rather than an exception.
        Assert.Null(service.ReadInstalledState("kae-racer", Path.Combine(library, "elsewhere")));
        // The state records its game id, so reading it as another game is refused.
        Assert.Throws<InvalidDataException>(() => service.ReadInstalledState("other-game", Install));

        // The only file besides the executable is the state file; corrupting it must make both
        // reading and checking fail.
        File.WriteAllText(Directory.GetFiles(Install).Single(file => !file.EndsWith("KAERacer.exe")), "{ damaged");

        Assert.Throws<InvalidDataException>(() => service.ReadInstalledState("kae-racer", Install));
        Assert.Equal(UpdateCheckStatus.Failed, (await service.CheckAsync(Request(), default)).Status);
    }

    /// <summary>
    /// The running callback stands for the game's process check; the saves folder is the one
    /// preserved path.
    /// </summary>
    private GameUpdateRequest Request(bool running = false) =>
        new("kae-racer", new Uri(server.Address, "feed.json"), Install, ButlerPath, ["KAERacer/Saved"], () => running);

    private void Publish(
        string version,
        string executable,
        string[] fromVersions,
        string gameId = "kae-racer",
        bool wrongPatchHash = false,
        bool wrongSignature = false)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("KAERacer.exe").Open()))
        {
            writer.Write(executable);
        }

        var patch = zip.ToArray();
        // A hash of a single zero byte never matches the executable, which produces the
        // "KAERacer.exe differs" failure.
        var signature = Encoding.UTF8.GetBytes(
            $"{(wrongSignature ? Sha([0]) : Sha(Encoding.UTF8.GetBytes(executable)))} KAERacer.exe\n");
        // Each publish keeps earlier versions' files under their own names but replaces the feed.
        server.Files[$"{version}.zip"] = patch;
        server.Files[$"{version}.sig"] = signature;
        server.Files["feed.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            gameId,
            latestVersion = version,
            buildFiles = new[] { "KAERacer.exe" },
            targetSizeBytes = 1024,
            releaseNotes = $"Notes for {version}",
            releaseHistory = new object[] { new { version, notes = $"Notes for {version}" }, "ignored" },
            patches = fromVersions.Select(from => new
            {
                fromVersion = from,
                toVersion = version,
                patchUrl = $"{version}.zip",
                patchSha256 = wrongPatchHash ? Sha([0]) : Sha(patch),
                patchSizeBytes = patch.Length,
                signatureUrl = $"{version}.sig",
                signatureSha256 = Sha(signature),
                signatureSizeBytes = signature.Length,
            }),
        });
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, 64 characters for SHA-256.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
