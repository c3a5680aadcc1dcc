/*
 * Tests LauncherUpdateManager's version check against a published launcher-update.json, and its
 * download, checksum check and staging of a zipped launcher. PublishUpdateInfo serves the JSON
 * that CheckForUpdatesAsync reads. PublishZip serves the zip and returns the LauncherUpdateInfo
 * passed straight to DownloadAndInstallUpdateAsync. A successful install leaves
 * restart_launcher.bat in the base directory of the test binaries. The constructor and Dispose
 * both delete it, so no test sees a script that another one wrote.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BraleDex.Tests;

/// <summary>
/// LauncherUpdateManager as SplashScreen creates it, with Config.Default's launcher update URL
/// pointed at a local server.
/// </summary>
public class LauncherUpdateManagerTests : IDisposable
{
    private const string ZipPath = "/files/launcher-updates/launcher.zip";
    private readonly LocalServer _server = new();
    private readonly LauncherUpdateManager _updateManager;
    /// <summary>
    /// The install is expected to write its restart script here, next to the running assembly.
    /// </summary>
    private readonly string _restartScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restart_launcher.bat");

    public LauncherUpdateManagerTests()
    {
        var config = Config.Default;
        config.App.AutoUpdate.LauncherUpdateUrl = _server.BaseUrl + "/files/launcher-updates/launcher-update.json";
        _updateManager = new LauncherUpdateManager(Logger.FromConfig(config.Logging), config.App.AutoUpdate.LauncherUpdateUrl);
        File.Delete(_restartScript);
    }

    private void PublishUpdateInfo(string version) =>
        _server.Put("/files/launcher-updates/launcher-update.json", JsonConvert.SerializeObject(new LauncherUpdateInfo { Version = version, DownloadUrl = _server.BaseUrl + ZipPath }));

    /// <summary>
    /// Serves a zip holding one file of the new launcher and returns the update that points at it.
    /// </summary>
    private LauncherUpdateInfo PublishZip(string checksum = "")
    {
        using var zip = new MemoryStream();
        // The archive is disposed before ToArray so the zip's central directory is written.
        // Without that, the served bytes would not be a complete zip.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
        using (var entry = new StreamWriter(archive.CreateEntry("BraleDex.dll").Open()))
        {
            entry.Write("new launcher");
        }
        _server.Files[ZipPath] = zip.ToArray();
        // An empty checksum argument means the lowercase SHA-256 hex of the exact bytes served.
        // Any other value is passed through as given, which lets a test force a mismatch.
        return new LauncherUpdateInfo { Version = "2.1.0", DownloadUrl = _server.BaseUrl + ZipPath, Checksum = checksum == "" ? TestSupport.Sha256(zip.ToArray()) : checksum };
    }

    [Fact]
    public async Task CheckForUpdates_ReturnsOnlyANewerVersion()
    {
        PublishUpdateInfo("2.1.0");
        Assert.Equal("2.1.0", (await _updateManager.CheckForUpdatesAsync())?.Version);

        // The launcher's own version is 2.0.0
        PublishUpdateInfo("2.0.0");
        // An equal version does not count as newer, so null comes back.
        Assert.Null(await _updateManager.CheckForUpdatesAsync());
    }

    [Fact]
    public async Task CheckForUpdates_ThrowsWhenTheUpdateFileCannotBeRead()
    {
        // Nothing is published, so the request gets a 404; SplashScreen catches it and starts
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => _updateManager.CheckForUpdatesAsync());
    }

    [Fact]
    public async Task DownloadAndInstall_WithAMatchingChecksum_StagesTheFilesAndWritesTheRestartScript()
    {
        var updateInfo = PublishZip();
        var progress = new List<int>();
        LauncherUpdateEventArgs? completed = null;
        _updateManager.UpdateProgress += (s, e) => progress.Add(e.Progress);
        _updateManager.UpdateCompleted += (s, e) => completed = e;

        // Each progress event is recorded, and the last value reported must be 100.
        Assert.True(await _updateManager.DownloadAndInstallUpdateAsync(updateInfo));

        Assert.Same(updateInfo, completed?.UpdateInfo);
        Assert.Equal(100, progress.Last());
        var script = File.ReadAllText(_restartScript);
        // The script must name this test process's id.
        Assert.Contains($"PID eq {Environment.ProcessId}", script);
        // The staging folder is read from the script's xcopy line, taking everything between the
        // opening quote and \*. Its path must contain SerenityLauncher.
        var stagingDir = Regex.Match(script, @"xcopy ""(.+)\\\*""").Groups[1].Value;
        Assert.Matches("SerenityLauncher", stagingDir);
        // The zip's single entry must be extracted unchanged into that folder.
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(stagingDir, "BraleDex.dll")));
    }

    [Fact]
    public async Task DownloadAndInstall_WithAWrongChecksum_RaisesUpdateErrorAndWritesNoScript()
    {
        // This checksum is taken over other bytes, so it cannot match the served zip.
        var updateInfo = PublishZip(checksum: TestSupport.Sha256(Encoding.UTF8.GetBytes("another launcher")));
        LauncherUpdateErrorEventArgs? error = null;
        _updateManager.UpdateError += (s, e) => error = e;

        Assert.False(await _updateManager.DownloadAndInstallUpdateAsync(updateInfo));

        Assert.Contains("Checksum mismatch", error?.Message);
        // The constructor removed any earlier script, so its absence here shows that this call
        // wrote none.
        Assert.False(File.Exists(_restartScript));
    }

    public void Dispose()
    {
        _updateManager.Dispose();
        _server.Dispose();
        File.Delete(_restartScript);
    }
}
