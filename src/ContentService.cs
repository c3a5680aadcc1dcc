/*
 * Loads news, events and changelog lists as JSON from a content address and keeps each list as a
 * file in a per-user cache for 30 minutes. Each public getter builds a file URL under the content
 * address and calls GetContentAsync. That method returns a fresh cache file when one exists, and
 * otherwise downloads the body, parses it into a ContentResponse and writes it to the cache.
 * Download and parse failures are logged and rethrown, and the getters catch them and return a
 * built-in fallback list, as they also do for an unsuccessful or empty response. The content-type
 * string doubles as the cache file name, and ClearCache relies on that.
 */
using System.IO;
using Newtonsoft.Json;

namespace BraleDex
{
    public class ContentService
    {
        /// <summary>
        /// Created once per instance in the constructor and released only by Dispose.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient;
        private readonly Logger _logger;
        private readonly string _baseUrl;
        private readonly string _contentUrl;
        private readonly string _cacheDirectory;
        /// <summary>
        /// GetCachedContent measures this against the cache file's last write time, and each
        /// successful download rewrites the file, which restarts the window.
        /// </summary>
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Sets a 30-second request timeout, after which GetStringAsync fails with
        /// TaskCanceledException, and places the cache under the user's local application data.
        /// </summary>
        public ContentService(Logger logger, string baseUrl, string contentUrl)
        {
            try
            {
                _httpClient = new System.Net.Http.HttpClient();
                _httpClient.Timeout = TimeSpan.FromSeconds(30);
                _logger = logger;
                _baseUrl = baseUrl;
                _contentUrl = contentUrl;
                
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _cacheDirectory = Path.Combine(localAppData, "SerenityLauncher", "cache", "content");
                
                // Ensure cache directory exists
                try
                {
                    // A failure here is only logged and the service still works. Cache reads then
                    // find no file, and each cache write fails and is logged, so every request
                    // goes to the server.
                    Directory.CreateDirectory(_cacheDirectory);
                }
                catch (Exception dirEx)
                {
                    _logger.Warning($"Failed to create cache directory: {dirEx.Message}");
                }
                
                _logger.Info($"ContentService initialized with content URL: {_contentUrl}");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to initialize ContentService", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the fallback list when Success is false, when there are no items, or when
        /// GetContentAsync throws. A body with "data": null leaves Data null, so Count throws
        /// inside the try and also ends in the fallback.
        /// </summary>
        public async Task<List<NewsItem>> GetNewsAsync()
        {
            try
            {
                string newsUrl = $"{_contentUrl}/news.json";
                var response = await GetContentAsync<NewsItem>(newsUrl, "news");
                
                if (response.Success && response.Data.Count > 0)
                {
                    _logger.Info($"Successfully loaded {response.Data.Count} news items");
                    return response.Data;
                }
                
                return GetFallbackNews();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load news from server", ex);
                return GetFallbackNews();
            }
        }

        /// <summary>
        /// Same flow as GetNewsAsync with the events file and fallback. There is no refresh switch,
        /// so getting a fresh server copy needs ClearCache("events") first.
        /// </summary>
        public async Task<List<EventItem>> GetEventsAsync()
        {
            try
            {
                string eventsUrl = $"{_contentUrl}/events.json";
                var response = await GetContentAsync<EventItem>(eventsUrl, "events");
                
                if (response.Success && response.Data.Count > 0)
                {
                    _logger.Info($"Successfully loaded {response.Data.Count} events");
                    return response.Data;
                }
                
                return GetFallbackEvents();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load events from server", ex);
                return GetFallbackEvents();
            }
        }

        /// <summary>
        /// With forceRefresh the cache file is deleted before the fetch, so GetContentAsync has to
        /// go to the server. If that download fails, the caller gets the fallback list, because the
        /// old cached copy is already gone.
        /// </summary>
        public async Task<List<ChangelogItem>> GetChangelogAsync(bool forceRefresh = false)
        {
            try
            {
                // Clear cache if force refresh is requested
                if (forceRefresh)
                {
                    // This name must match the contentType passed to GetContentAsync below,
                    // because both map to the same cache file.
                    ClearCache("changelog");
                }
                
                string changelogUrl = $"{_contentUrl}/changelog.json";
                var response = await GetContentAsync<ChangelogItem>(changelogUrl, "changelog");
                
                if (response.Success && response.Data.Count > 0)
                {
                    _logger.Info($"Successfully loaded {response.Data.Count} changelog items");
                    return response.Data;
                }
                
                return GetFallbackChangelog();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load changelog from server", ex);
                return GetFallbackChangelog();
            }
        }

        /// <summary>
        /// Deletes the single cache file named after contentType, which must be the same string the
        /// getters pass: "news", "events" or "changelog". An unknown name or a missing file does
        /// nothing, and delete errors are logged rather than thrown.
        /// </summary>
        public void ClearCache(string contentType)
        {
            try
            {
                string cacheFile = Path.Combine(_cacheDirectory, $"{contentType}.json");
                if (File.Exists(cacheFile))
                {
                    File.Delete(cacheFile);
                    _logger.Info($"Cleared cache for {contentType}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to clear cache for {contentType}", ex);
            }
        }

        /// <summary>
        /// Removes every .json file in the cache directory. A failure on one file ends the loop and
        /// skips the success log line, so the files after it stay in place.
        /// </summary>
        public void ClearAllCache()
        {
            try
            {
                if (Directory.Exists(_cacheDirectory))
                {
                    var files = Directory.GetFiles(_cacheDirectory, "*.json");
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                    _logger.Info("Cleared all content cache");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to clear all cache", ex);
            }
        }

        /// <summary>
        /// Checks the cache before the network, so a fresh file hides newer server content for up
        /// to 30 minutes. Any non-null parsed response is cached whatever its Success flag. An
        /// unsuccessful or empty reply is therefore also served from the cache until it expires,
        /// and the getters keep returning their fallback for that time.
        /// </summary>
        private async Task<ContentResponse<T>> GetContentAsync<T>(string url, string contentType)
        {
            try
            {
                _logger.Info($"Attempting to fetch {contentType} from {url}");
                
                // First: Try to get from cache
                var cachedResponse = GetCachedContent<T>(contentType);
                if (cachedResponse != null)
                {
                    _logger.Info($"Using cached {contentType} data");
                    return cachedResponse;
                }

                // Second: If not cached, try to get from server
                _logger.Info($"Fetching {contentType} from server...");
                // GetStringAsync throws HttpRequestException for a non-success status code as well
                // as for network errors. A timeout surfaces as TaskCanceledException.
                var response = await _httpClient.GetStringAsync(url);
                // Newtonsoft.Json matches property names case-insensitively here, so "success" and
                // "data" fill Success and Data. Malformed JSON throws and reaches the general
                // catch.
                var contentResponse = JsonConvert.DeserializeObject<ContentResponse<T>>(response);
                
                if (contentResponse != null)
                {
                    _logger.Info($"Successfully fetched {contentType} from server");
                    CacheContent(contentType, contentResponse);
                }
                else
                {
                    _logger.Warning($"Received null response for {contentType}");
                }

                // A body that is JSON null yields an empty response with Success false, which the
                // getters turn into their fallback.
                return contentResponse ?? new ContentResponse<T>();
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                // Every catch here logs and rethrows. Nothing is cached on these paths, and the
                // getter's own catch supplies the fallback.
                _logger.Warning($"HTTP request failed for {contentType} from {url}: {httpEx.Message}");
                throw; // Re-throw to be handled by caller
            }
            catch (TaskCanceledException timeoutEx)
            {
                _logger.Warning($"Request timeout for {contentType} from {url}: {timeoutEx.Message}");
                throw; // Re-throw to be handled by caller
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to fetch {contentType} from {url}", ex);
                throw; // Re-throw to be handled by caller
            }
        }

        /// <summary>
        /// Returns null, which sends the caller to the server, when the file is missing, expired,
        /// unreadable or holds JSON null.
        /// </summary>
        private ContentResponse<T> GetCachedContent<T>(string contentType)
        {
            try
            {
                string cacheFile = Path.Combine(_cacheDirectory, $"{contentType}.json");
                if (File.Exists(cacheFile))
                {
                    var fileInfo = new FileInfo(cacheFile);
                    // For example, a file last written 29 minutes ago passes (29 ≤ 30) and is
                    // parsed, while one written 31 minutes ago is deleted and null is returned.
                    // Deleting it means a failed download afterwards yields the fallback, not the
                    // stale copy. Times are local, and a last write time in the future gives a
                    // negative age, which counts as fresh.
                    if (DateTime.Now - fileInfo.LastWriteTime <= _cacheExpiration)
                    {
                        var cachedData = File.ReadAllText(cacheFile);
                        return JsonConvert.DeserializeObject<ContentResponse<T>>(cachedData);
                    }
                    else
                    {
                        // Cache expired, delete file
                        File.Delete(cacheFile);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // A corrupt file is only logged and left in place. The caller then downloads, and
                // a successful download overwrites the file.
                _logger.Error($"Failed to read cached {contentType}", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the whole response as indented JSON, replacing any earlier file, which resets its
        /// last write time and with it the 30-minute window. A write failure is only logged, and
        /// the fetched data still reaches the caller.
        /// </summary>
        private void CacheContent<T>(string contentType, ContentResponse<T> content)
        {
            try
            {
                string cacheFile = Path.Combine(_cacheDirectory, $"{contentType}.json");
                string jsonData = JsonConvert.SerializeObject(content, Formatting.Indented);
                File.WriteAllText(cacheFile, jsonData);
                _logger.Info($"Cached {contentType} data");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to cache {contentType}", ex);
            }
        }

        /// <summary>
        /// Builds a new list on each call, with dates computed from DateTime.Now at that moment, so
        /// the items read as two, five and eight days old, newest first.
        /// </summary>
        private List<NewsItem> GetFallbackNews()
        {
            return new List<NewsItem>
            {
                new NewsItem
                {
                    Id = 1,
                    Title = "🎉 Grand Opening Event!",
                    Content = "Join us for the grand opening celebration with epic rewards, special events, and exclusive prizes for all players! Experience the ultimate PvP adventure with custom events, daily rewards, and a thriving community. Don't miss out on this incredible opportunity!",
                    Summary = "Join us for the grand opening celebration with epic rewards and exclusive prizes!",
                    Date = DateTime.Now.AddDays(-2),
                    Category = "event",
                    Author = "Serenity Team",
                    IsImportant = true,
                    Tags = new List<string> { "event", "opening", "rewards" }
                },
                new NewsItem
                {
                    Id = 2,
                    Title = "⚔️ PvP Tournament Announced",
                    Content = "Get ready for the most epic PvP tournament in Serenity history! Compete against the best players and win amazing prizes including exclusive items, titles, and more. Registration opens next week!",
                    Summary = "Epic PvP tournament with amazing prizes and exclusive rewards!",
                    Date = DateTime.Now.AddDays(-5),
                    Category = "tournament",
                    Author = "Serenity Team",
                    IsImportant = true,
                    Tags = new List<string> { "pvp", "tournament", "prizes" }
                },
                new NewsItem
                {
                    Id = 3,
                    Title = "🔧 Server Maintenance & Updates",
                    Content = "We will be performing scheduled maintenance on Sunday from 2:00 AM to 4:00 AM UTC. During this time, the server will be offline for updates and improvements including performance optimizations, new custom items, balance adjustments, and enhanced anti-cheat system.",
                    Summary = "Scheduled maintenance with performance improvements and new features.",
                    Date = DateTime.Now.AddDays(-8),
                    Category = "maintenance",
                    Author = "Serenity Team",
                    IsImportant = false,
                    Tags = new List<string> { "maintenance", "updates", "performance" }
                }
            };
        }

        /// <summary>
        /// Dates are offsets from the current time, so on every call the first and third items lie
        /// in the future and the second is in progress, matching their Status strings.
        /// </summary>
        private List<EventItem> GetFallbackEvents()
        {
            return new List<EventItem>
            {
                new EventItem
                {
                    Id = 1,
                    Title = "⚔️ PvP Tournament",
                    Description = "Epic PvP tournament with amazing rewards and exclusive prizes for all participants. Compete against the best players and prove your skills!",
                    StartDate = DateTime.Now.AddDays(7),
                    EndDate = DateTime.Now.AddDays(9),
                    Status = "upcoming",
                    Type = "tournament",
                    Rewards = "Exclusive items, titles, and special rewards",
                    Participants = 0,
                    MaxParticipants = 100,
                    IsRegistrationRequired = true
                },
                new EventItem
                {
                    Id = 2,
                    Title = "🎁 Daily Rewards Event",
                    Description = "Log in daily to receive amazing rewards including experience boosters, special items, and exclusive cosmetics!",
                    StartDate = DateTime.Now.AddDays(-5),
                    EndDate = DateTime.Now.AddDays(25),
                    Status = "ongoing",
                    Type = "special",
                    Rewards = "Daily login rewards and exclusive items",
                    Participants = 150,
                    MaxParticipants = -1,
                    IsRegistrationRequired = false
                },
                new EventItem
                {
                    Id = 3,
                    Title = "🔧 Server Maintenance",
                    Description = "Scheduled maintenance for server improvements and updates. The server will be offline during this time.",
                    StartDate = DateTime.Now.AddDays(3),
                    EndDate = DateTime.Now.AddDays(3).AddHours(2),
                    Status = "upcoming",
                    Type = "maintenance",
                    Rewards = "Compensation rewards after maintenance",
                    Participants = 0,
                    MaxParticipants = 0,
                    IsRegistrationRequired = false
                }
            };
        }

        /// <summary>
        /// Entries run from the newest version to the oldest, dated 3, 15 and 30 days before the
        /// call, and each call builds new objects.
        /// </summary>
        private List<ChangelogItem> GetFallbackChangelog()
        {
            return new List<ChangelogItem>
            {
                new ChangelogItem
                {
                    Version = "2.1.0",
                    Date = DateTime.Now.AddDays(-3),
                    Title = "Content Management System",
                    Description = "Major update introducing dynamic content management for news, events, and changelog.",
                    Changes = new List<string>
                    {
                        "Added dynamic news system with JSON integration",
                        "Implemented events management with real-time updates",
                        "Enhanced changelog with version tracking",
                        "Improved UI responsiveness and animations",
                        "Added content caching for offline support",
                        "Fixed various bugs and performance issues"
                    },
                    Type = "major",
                    IsRequired = false
                },
                new ChangelogItem
                {
                    Version = "2.0.0",
                    Date = DateTime.Now.AddDays(-15),
                    Title = "Launcher Redesign",
                    Description = "Complete redesign of the launcher with modern UI and enhanced features.",
                    Changes = new List<string>
                    {
                        "Complete UI redesign with modern aesthetics",
                        "Added particle effects and animations",
                        "Implemented footer fade overlay",
                        "Enhanced navigation and user experience",
                        "Improved performance and stability",
                        "Added comprehensive error handling"
                    },
                    Type = "major",
                    IsRequired = true
                },
                new ChangelogItem
                {
                    Version = "1.9.5",
                    Date = DateTime.Now.AddDays(-30),
                    Title = "Performance Improvements",
                    Description = "Minor update focusing on performance optimizations and bug fixes.",
                    Changes = new List<string>
                    {
                        "Optimized startup time and memory usage",
                        "Fixed progress bar display issues",
                        "Improved update system reliability",
                        "Enhanced logging and error reporting",
                        "Minor UI improvements and bug fixes"
                    },
                    Type = "minor",
                    IsRequired = false
                }
            };
        }

        /// <summary>
        /// The class declares no IDisposable, so this runs only when the owner calls it. After it,
        /// downloads fail, and the getters return cached data while it is fresh and their fallback
        /// otherwise.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// The body of news.json, events.json and changelog.json: {"success": true, "data": [...]}.
    /// </summary>
    public class ContentResponse<T>
    {
        /// <summary>
        /// When the JSON omits this flag it stays false, and the getters then use their fallback
        /// even if Data has items.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Starts as an empty list, but an explicit "data": null in the JSON replaces it with null.
        /// </summary>
        public List<T> Data { get; set; } = new List<T>();
    }

    public class NewsItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>
        /// The short text the Home page shows; the News page shows Content instead.
        /// </summary>
        public string Summary { get; set; } = "";
        public DateTime Date { get; set; }
        public string Category { get; set; } = "";
        public string Author { get; set; } = "";
        public bool IsImportant { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }

    public class EventItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// "upcoming", "ongoing" or "completed".
        /// </summary>
        public string Status { get; set; } = "";
        public string Type { get; set; } = "";
        public string Rewards { get; set; } = "";
        public int Participants { get; set; }
        /// <summary>
        /// Zero or less means no limit, and the Events page then shows no participant count.
        /// </summary>
        public int MaxParticipants { get; set; }
        public bool IsRegistrationRequired { get; set; }
    }

    public class ChangelogItem
    {
        /// <summary>
        /// A plain string; the service does not compare versions, so entries keep the order of the
        /// JSON they came from.
        /// </summary>
        public string Version { get; set; } = "";
        public DateTime Date { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Changes { get; set; } = new List<string>();
        public string Type { get; set; } = "";
        public bool IsRequired { get; set; }
    }
}
