/*
 * Exercises GameManager's update check, update, validation, repair, launch and process handling
 * against a local server. Publish keeps an in-memory manifest: each call adds or replaces one
 * entry keyed by its plain path, serves that file's bytes and re-serves the whole manifest. A
 * later Publish of the same path therefore changes its checksum. WriteGameFile and ReadGameFile
 * work inside a new temporary install folder for each test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace BraleDex.Tests;

/// <summary>
/// GameManager as MainWindow creates it, with Config.Default's server addresses pointed at a local
/// server that publishes a manifest and the files it lists.
/// </summary>
public class GameManagerTests : IDisposable
{
    private readonly LocalServer _server = new();
    private readonly string _gameDir = TestSupport.NewTempFolder();
    private readonly Config _config = Config.Default;
    /// <summary>
    /// Keyed by the unpacked path, so a gzip entry whose Path gains .gz is still replaced by a
    /// later Publish of the same path.
    /// </summary>
    private readonly Dictionary<string, UpdateFile> _manifest = new();

    public GameManagerTests()
    {
        // FilesBaseUrl ends with a slash so that relative file paths resolve under /files/ instead
        // of replacing its last segment.
        _config.Server.ManifestUrl = _server.BaseUrl + "/files/patch-manifest.json";
        _config.Server.FilesBaseUrl = _server.BaseUrl + "/files/";
        _config.Game.InstallPath = _gameDir;

        // Each test starts without the checksums an earlier one cached
        var checksumCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SerenityLauncher", "checksum_cache.json");
        // LocalApplicationData follows the XDG_DATA_HOME that TestSupport sets, so this deletes
        // the test run's copy of the cache.
        if (File.Exists(checksumCache))
        {
            File.Delete(checksumCache);
        }
    }

    private GameManager NewGameManager() => new GameManager(_config, Logger.FromConfig(_config.Logging));

    /// <summary>
    /// Serves the content under the files URL and lists it in the manifest; with gzip, it is
    /// served compressed as path + ".gz".
    /// </summary>
    private void Publish(string path, string content, bool gzip = false)
    {
        var original = Encoding.UTF8.GetBytes(content);
        var served = original;
        var file = new UpdateFile { Path = path };
        // For gzip, the manifest lists the .gz path with the Size and Checksum of the compressed
        // bytes, plus the OriginalSize and OriginalChecksum of the text that PerformUpdate should
        // end up writing. For "packed text", OriginalSize is 11.
        if (gzip)
        {
            using var compressed = new MemoryStream();
            // The GZipStream is closed before ToArray so its final block and footer are in the
            // buffer.
            using (var gzipStream = new GZipStream(compressed, CompressionMode.Compress))
            {
                gzipStream.Write(original);
            }
            served = compressed.ToArray();
            file.Path = path + ".gz";
            file.OriginalChecksum = TestSupport.Sha256(original);
            file.OriginalSize = original.Length;
        }
        file.Size = served.Length;
        file.Checksum = TestSupport.Sha256(served);

        _manifest[path] = file;
        // The served path is worked out the way a client resolves file.Path against FilesBaseUrl.
        // For "../outside.txt" this gives /outside.txt, outside /files/.
        _server.Files[new Uri(new Uri(_config.Server.FilesBaseUrl), file.Path).AbsolutePath] = served;
        // The whole manifest is re-serialized on every Publish, so it lists every file published
        // so far.
        _server.Put("/files/patch-manifest.json", JsonConvert.SerializeObject(new UpdateManifest { Files = _manifest.Values.ToList() }));
    }

    private void WriteGameFile(string path, string content)
    {
        var fullPath = Path.Combine(_gameDir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, content);
    }

    private string ReadGameFile(string path) => File.ReadAllText(Path.Combine(_gameDir, path));

    [Fact]
    public async Task CheckForUpdates_IsTrueWhileAFileIsMissingOrOfAnotherSize()
    {
        Publish("System/data.dat", "new content");
        var gameManager = NewGameManager();

        // Nothing is on disk yet, so the missing file counts as an update.
        Assert.True(await gameManager.CheckForUpdatesAsync());

        WriteGameFile("System/data.dat", "old");
        // "old" is 3 bytes against 11 for "new content", so the sizes differ.
        Assert.True(await gameManager.CheckForUpdatesAsync());

        WriteGameFile("System/data.dat", "new content");
        Assert.False(await gameManager.CheckForUpdatesAsync());
    }

    [Fact]
    public async Task CheckForUpdates_TrustsACachedChecksumThatMatchesTheManifest()
    {
        // Each check below uses a new GameManager, so the only thing carried between them is the
        // checksum cache on disk.
        Publish("System/data.dat", "new content");
        WriteGameFile("System/data.dat", "new content");
        Assert.False(await NewGameManager().CheckForUpdatesAsync());

        // Once its checksum is cached, the file is not checked again, not even its size
        WriteGameFile("System/data.dat", "changed on disk");
        Assert.False(await NewGameManager().CheckForUpdatesAsync());

        // A checksum in the manifest that differs from the cached one is an update
        Publish("System/data.dat", "newer content");
        Assert.True(await NewGameManager().CheckForUpdatesAsync());
    }

    [Fact]
    public async Task PerformUpdate_WritesPlainAndDecompressedFiles()
    {
        Publish("System/plain.txt", "plain text");
        Publish("System/packed.txt", "packed text", gzip: true);
        var gameManager = NewGameManager();
        var statuses = new ConcurrentQueue<string>();
        gameManager.UpdateStatusChanged += (s, e) => statuses.Enqueue(e.Status);

        // The .gz download must be unpacked to the plain path, and no .gz file may be left behind.
        Assert.True(await gameManager.PerformUpdateAsync());

        Assert.Equal("plain text", ReadGameFile("System/plain.txt"));
        Assert.Equal("packed text", ReadGameFile("System/packed.txt"));
        Assert.False(File.Exists(Path.Combine(_gameDir, "System/packed.txt.gz")));
        Assert.Contains("Update completed successfully", statuses);
        // After the update, the same manager finds nothing left to update.
        Assert.False(await gameManager.CheckForUpdatesAsync());
    }

    [Fact]
    public async Task PerformUpdate_WritesNothingOutsideTheGameFolder()
    {
        // This manifest path climbs out of the install folder. The whole update must then fail,
        // and no file may appear next to the game folder.
        Publish("../outside.txt", "escaped");

        Assert.False(await NewGameManager().PerformUpdateAsync());

        Assert.False(File.Exists(Path.Combine(_gameDir, "..", "outside.txt")));
    }

    [Fact]
    public async Task ValidateAndRepair_FindsMissingAndCorruptedFilesAndRepairsThem()
    {
        Publish("System/missing.dat", "missing");
        Publish("System/short.dat", "right size");
        Publish("System/tampered.dat", "same size");
        // "short" is 5 bytes against 10 for "right size", which is a size mismatch.
        WriteGameFile("System/short.dat", "short");
        // "SAME SIZE" and "same size" are both 9 bytes, so only a checksum comparison can catch
        // this one.
        WriteGameFile("System/tampered.dat", "SAME SIZE");
        var gameManager = NewGameManager();

        var validation = await gameManager.ValidateGameFilesAsync();

        Assert.False(validation.IsValid);
        // Missing and corrupted files come back as separate lists of manifest paths with forward
        // slashes, and the test expects them in the order they were published.
        Assert.Equal(new[] { "System/missing.dat" }, validation.MissingFilePaths);
        Assert.Equal(new[] { "System/short.dat", "System/tampered.dat" }, validation.CorruptedFilePaths);

        // The repair is given both lists together, so 1 missing plus 2 corrupted gives the 3
        // repaired files asserted below.
        var repair = await gameManager.RepairGameFilesAsync(validation.MissingFilePaths.Concat(validation.CorruptedFilePaths).ToList());

        Assert.True(repair.Success);
        Assert.Equal(3, repair.RepairedFiles);
        Assert.Equal("same size", ReadGameFile("System/tampered.dat"));
        Assert.True((await gameManager.ValidateGameFilesAsync()).IsValid);
    }

    [Fact]
    public async Task UpdateManagerValidateAndRepair_LeavesTheGameValid()
    {
        Publish("System/missing.dat", "missing");

        // UpdateManager takes the same config and logger inputs and validates and repairs in one
        // call. The result it returns must already be valid once the missing file has been
        // downloaded.
        var validation = await new UpdateManager(_config, Logger.FromConfig(_config.Logging)).ValidateAndRepairAsync();

        Assert.True(validation.IsValid);
        Assert.Equal("missing", ReadGameFile("System/missing.dat"));
    }

    [Fact]
    public async Task Validate_FallsBackToTheEssentialFilesWhenTheManifestIsUnreachable()
    {
        // Nothing is published, so the manifest request gets a 404
        WriteGameFile("System/l2.exe", "game");

        // With no manifest, validation counts a built-in list of four files. Only l2.exe is
        // written, and exactly l2.bin and l2.ini are expected as missing.
        var validation = await NewGameManager().ValidateGameFilesAsync();

        Assert.False(validation.IsValid);
        Assert.Equal(4, validation.TotalFiles);
        Assert.Equal(new[] { "System/l2.bin", "System/l2.ini" }, validation.MissingFilePaths);
    }

    [Fact]
    public async Task Validate_CountsNoFileValidWithoutAGameFolder()
    {
        Publish("System/data.dat", "content");
        // An empty InstallPath means there is no game folder, so no file may count as valid even
        // though a manifest is reachable.
        _config.Game.InstallPath = "";

        var validation = await NewGameManager().ValidateGameFilesAsync();

        Assert.False(validation.IsValid);
        Assert.Equal(0, validation.ValidFiles);
    }

    [Fact]
    public async Task Launch_WithoutTheExecutable_ReturnsFalseAndRaisesGameError()
    {
        var gameManager = NewGameManager();
        var errors = new List<string>();
        gameManager.GameError += (s, e) => errors.Add(e.Error);

        // No executable was written into the temporary folder, so the launch fails and GameError
        // carries the reason.
        Assert.False(await gameManager.LaunchGameAsync());

        Assert.Contains(errors, error => error.Contains("Game executable not found"));
    }

    [Fact]
    public void KillAllGameProcesses_FindsTheGameByItsNameWithoutExe()
    {
        // Windows names the process of l2.exe "l2"; a copy of sleep called l2 stands in for it
        var gameExecutable = Path.Combine(_gameDir, "l2");
        // /bin/sleep exists only on Unix-like systems, so this test depends on running there.
        File.Copy("/bin/sleep", gameExecutable);
        // It sleeps 60 seconds, long enough to be found and killed. WaitForExit(5000) below limits
        // how long the test waits for the kill.
        using var game = Process.Start(gameExecutable, "60");
        var gameManager = NewGameManager();

        Assert.Contains(gameManager.GetRunningGameProcesses(), process => process.Id == game.Id);

        gameManager.KillAllGameProcesses();
        Assert.True(game.WaitForExit(5000));
    }

    public void Dispose() => _server.Dispose();
}
