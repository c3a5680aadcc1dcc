/*
 * Tests how ContentService fetches news, events and changelog JSON from a local server, keeps a
 * cached copy and falls back to built-in entries. Each test gets its own LocalServer and service.
 * The constructor clears the service's cache first, so a response cached by an earlier test cannot
 * answer for this one. Payloads are envelopes with a success flag and a data array. Dispose shuts
 * down the service before the server.
 */
namespace BraleDex.Tests;

/// <summary>
/// ContentService as MainWindow creates it, with Config.Default's content URL pointed at a local
/// server.
/// </summary>
public class ContentServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own port and its own
    /// Files.
    /// </summary>
    private readonly LocalServer _server = new();
    private readonly ContentService _contentService;

    public ContentServiceTests()
    {
        var config = Config.Default;
        // Only ContentUrl is redirected. BaseUrl keeps its default and is passed through
        // unchanged.
        config.Server.ContentUrl = _server.BaseUrl + "/content";
        _contentService = new ContentService(Logger.FromConfig(config.Logging), config.Server.BaseUrl, config.Server.ContentUrl);
        _contentService.ClearAllCache();
    }

    /// <summary>
    /// Publishes a changelog with a single entry of the given version, so a test can tell which
    /// fetch answered from the version it gets back.
    /// </summary>
    private void PublishChangelog(string version) =>
        _server.Put("/content/changelog.json", "{\"success\":true,\"data\":[{\"version\":\"" + version + "\",\"title\":\"Server changelog\",\"changes\":[\"One change\"]}]}");

    [Fact]
    public async Task ReturnsTheServersNewsEventsAndChangelog()
    {
        _server.Put("/content/news.json", "{\"success\":true,\"data\":[{\"id\":7,\"title\":\"Server news\",\"summary\":\"Short\",\"tags\":[\"pvp\"]}]}");
        _server.Put("/content/events.json", "{\"success\":true,\"data\":[{\"id\":8,\"title\":\"Server event\",\"status\":\"ongoing\"}]}");
        PublishChangelog("3.0.0");

        Assert.Equal("Server news", Assert.Single(await _contentService.GetNewsAsync()).Title);
        Assert.Equal("Server event", Assert.Single(await _contentService.GetEventsAsync()).Title);
        // Changes is compared element by element: the single entry must carry exactly the one
        // published change.
        Assert.Equal(new[] { "One change" }, Assert.Single(await _contentService.GetChangelogAsync()).Changes);
    }

    [Fact]
    public async Task ServesTheCachedCopyOnceTheServerIsGone()
    {
        _server.Put("/content/news.json", "{\"success\":true,\"data\":[{\"id\":7,\"title\":\"Server news\"}]}");
        // This fetch runs while the server still answers and fills the cache that the call after
        // Dispose must read from.
        await _contentService.GetNewsAsync();

        _server.Dispose();

        Assert.Equal("Server news", Assert.Single(await _contentService.GetNewsAsync()).Title);
    }

    [Fact]
    public async Task ReturnsTheBuiltInEntriesWithoutUsableServerData()
    {
        // An empty list and a failed response count as no data
        _server.Put("/content/news.json", "{\"success\":true,\"data\":[]}");
        _server.Put("/content/events.json", "{\"success\":false,\"data\":[{\"id\":8,\"title\":\"Server event\"}]}");
        // Three built-in items are expected each time, so neither the empty news list nor the
        // event in the success:false payload is passed through.
        Assert.Equal(3, (await _contentService.GetNewsAsync()).Count);
        Assert.Equal(3, (await _contentService.GetEventsAsync()).Count);

        // Neither server nor cache
        _server.Dispose();
        // changelog.json was never published and the constructor cleared the cache, so the
        // built-in changelog comes back with 2.1.0 as its first entry.
        Assert.Equal("2.1.0", (await _contentService.GetChangelogAsync()).First().Version);
    }

    [Fact]
    public async Task GetChangelog_WithForceRefresh_GoesToTheServerAgain()
    {
        PublishChangelog("3.0.0");
        await _contentService.GetChangelogAsync();
        PublishChangelog("3.1.0");

        // Without forceRefresh the cached 3.0.0 is returned even though the server now holds
        // 3.1.0. Passing true fetches 3.1.0.
        Assert.Equal("3.0.0", Assert.Single(await _contentService.GetChangelogAsync()).Version);
        Assert.Equal("3.1.0", Assert.Single(await _contentService.GetChangelogAsync(true)).Version);
    }

    public void Dispose()
    {
        _contentService.Dispose();
        _server.Dispose();
    }
}
