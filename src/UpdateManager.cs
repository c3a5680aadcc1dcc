/*
 * Keeps a game folder in step with a server manifest. It fetches the JSON manifest, works out
 * which files are missing or stale, downloads them (decompressing .gz entries on the way) and
 * checks local files by existence, size and SHA-256. One HttpClient, one download semaphore and a
 * lazily loaded path-to-checksum cache on disk are shared by all operations. GetFilesToUpdateAsync
 * and every successful download write that cache back. The repair and update operations call
 * CheckWritePermissions before touching the network. ValidateAndRepairAsync chains validation,
 * RepairGameFilesAsync and a second validation, and progress reaches callers only through four
 * events and the logger.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BraleDex
{
  /// <summary>
  /// Manages game updates and file validation with checksummed verification
  /// </summary>
  public class UpdateManager
  {
    /// <summary>
    /// Game.InstallPath, the server URLs and most Update options are read at each use; Timeout and
    /// ConcurrentDownloads are read once, in the constructor.
    /// </summary>
    private readonly Config _config;
    private readonly Logger _logger;
    /// <summary>
    /// The manifest request and every file download share this one client, which Dispose releases.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Caps how many DownloadFileAsync bodies run at once. PerformUpdateAsync starts all downloads
    /// together and relies on this to queue them.
    /// </summary>
    private readonly SemaphoreSlim _downloadSemaphore;

    // Local checksum cache (stored in AppData)
    private Dictionary<string, string>? _localChecksumCache;
    /// <summary>
    /// Concurrent downloads update and save the checksum cache, so both take this lock
    /// </summary>
    private readonly object _checksumCacheLock = new object();
    /// <summary>
    /// The cache maps a manifest path (including any .gz suffix) to the checksum last accepted for
    /// it. It is kept per user under local application data, not inside the game folder.
    /// </summary>
    private string LocalChecksumCachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SerenityLauncher", "checksum_cache.json");

    /// <summary>
    /// Every path operation resolves through this getter. An unset InstallPath therefore throws
    /// InvalidOperationException at first use rather than at construction, and
    /// CheckWritePermissions returns that exception's message as its error.
    /// </summary>
    private string GameDirectory => 
      string.IsNullOrWhiteSpace(_config.Game.InstallPath) 
        ? throw new InvalidOperationException("Game folder path (InstallPath) is not set. Please select a game folder first.")
        : _config.Game.InstallPath;

    /// <summary>
    /// Timeout and ConcurrentDownloads are copied into the client and semaphore here, so changing
    /// them in Config later does not affect this instance.
    /// </summary>
    public UpdateManager(Config config, Logger logger)
    {
      _config = config;
      _logger = logger;
      _httpClient = new HttpClient();
      _httpClient.Timeout = TimeSpan.FromMilliseconds(_config.Update.Timeout);
      
      _downloadSemaphore = new SemaphoreSlim(_config.Update.ConcurrentDownloads);
    }

    /// <summary>
    /// Check if we have write permissions to the game directory
    /// </summary>
    /// <returns>True if write access is available, false otherwise with error message</returns>
    public (bool HasPermission, string ErrorMessage) CheckWritePermissions()
    {
      // Write access is proven by actually creating, writing one byte to and deleting a file,
      // because a folder existing says nothing about whether it can be written. A missing folder
      // is created first.
      try
      {
        var gameDir = GameDirectory;
        if (string.IsNullOrWhiteSpace(gameDir))
        {
          return (false, "Game folder path is not set. Please select a game folder first.");
        }

        // Try to create directory if it doesn't exist
        if (!Directory.Exists(gameDir))
        {
          try
          {
            Directory.CreateDirectory(gameDir);
            _logger.Info($"Created game directory: {gameDir}");
          }
          catch (UnauthorizedAccessException)
          {
            return (false, $"Cannot create folder '{gameDir}'. Administrator rights required.\n\nPlease run the launcher as Administrator or choose a different folder (e.g., outside Program Files).");
          }
          catch (Exception ex)
          {
            return (false, $"Cannot create folder '{gameDir}': {ex.Message}");
          }
        }

        // Try to write a test file
        var testFile = Path.Combine(gameDir, $".write_test_{Guid.NewGuid():N}");
        try
        {
          // The GUID name and FileShare.None keep two concurrent checks from touching the same
          // file. The file is deleted again before success is reported.
          using (var fs = new FileStream(testFile, FileMode.Create, FileAccess.Write, FileShare.None))
          {
            fs.WriteByte(0);
          }
          File.Delete(testFile);
          _logger.Info($"Write permission check passed for: {gameDir}");
          return (true, string.Empty);
        }
        catch (UnauthorizedAccessException)
        {
          // Contains is an ordinal, case-sensitive match. 'C:\Program Files\Game' gets the
          // protected-location text, while 'c:\program files\game' gets the general one.
          var isProgramFiles = gameDir.Contains("Program Files") || gameDir.Contains("Program Files (x86)") || gameDir.Contains("Windows");
          var message = isProgramFiles
            ? $"Cannot write to '{gameDir}'.\n\nThe folder is in a protected location (Program Files). Please either:\n• Run the launcher as Administrator\n• Choose a different installation folder (e.g., C:\\Games)"
            : $"Cannot write to '{gameDir}'.\n\nYou don't have write permissions for this folder. Please run the launcher as Administrator or choose a different folder.";
          return (false, message);
        }
        catch (IOException ex)
        {
          // Other I/O failures, such as a full disk or a locked file, are returned with the
          // system's own message.
          return (false, $"Cannot access folder '{gameDir}': {ex.Message}");
        }
      }
      catch (InvalidOperationException ex)
      {
        // Only reached through GameDirectory when InstallPath is blank, so the caller sees the
        // prompt to choose a folder.
        return (false, ex.Message);
      }
      catch (Exception ex)
      {
        _logger.Error($"Error checking write permissions", ex);
        return (false, $"Error checking folder permissions: {ex.Message}");
      }
    }

    /// <summary>
    /// Encodes a URL path segment by segment, encoding special characters but preserving forward slashes
    /// This ensures paths with spaces and other special characters work correctly
    /// </summary>
    private string EncodeUrlPath(string path)
    {
      // Null or empty input comes back unchanged.
      if (string.IsNullOrEmpty(path))
        return path;

      // Split by forward slash, encode each segment, then rejoin
      var segments = path.Split('/');
      // Each segment is escaped on its own so slashes survive as separators: 'System/My File.dat'
      // becomes 'System/My%20File.dat', and a '#' or '?' inside a name is escaped as well.
      var encodedSegments = segments.Select(segment => Uri.EscapeDataString(segment));
      return string.Join("/", encodedSegments);
    }

    #region Event Handlers
    /// <summary>
    /// Handlers run synchronously on the raising thread. During PerformUpdateAsync that can be
    /// several download continuations at once, so a UI subscriber has to marshal to its own thread.
    /// </summary>
    public event EventHandler<UpdateProgressEventArgs>? ProgressChanged;
    public event EventHandler<UpdateStatusEventArgs>? StatusChanged;
    public event EventHandler<ValidationProgressEventArgs>? ValidationProgressChanged;
    public event EventHandler<ValidationStatusEventArgs>? ValidationStatusChanged;
    #endregion

    #region Public Methods

    /// <summary>
    /// Basic validation that only checks for the presence of essential game files
    /// </summary>
    public async Task<ValidationResult> ValidateBasicGameFilesAsync()
    {
      // Checks existence only and reads the size of four fixed entries, with no manifest or
      // network access. That is why the manifest-based validation falls back to it.
      try
      {
        _logger.Info("Starting basic game file validation...");
        OnValidationStatusChanged("Checking basic game files...", 0, 4);

        // Essential game files that should always be present
        var essentialFiles = new[]
        {
          _config.Game.Executable,
          "System/l2.exe",
          "System/l2.bin", 
          "System/l2.ini"
        };

        var validationResults = new List<FileValidationResult>();
        var totalFiles = essentialFiles.Length;
        var processedFiles = 0;

        foreach (var filePath in essentialFiles)
        {
          try
          {
            // Status is raised before each check with the count done so far; progress is raised
            // after it.
            OnValidationStatusChanged($"Checking {filePath}...", processedFiles, totalFiles, filePath);

            var fullPath = Path.Combine(GameDirectory, filePath);
            if (File.Exists(fullPath))
            {
              var fileInfo = new FileInfo(fullPath);
              validationResults.Add(new FileValidationResult
              {
                FilePath = filePath,
                Status = FileValidationStatus.Valid,
                FileSize = fileInfo.Length
              });
            }
            else
            {
              validationResults.Add(new FileValidationResult
              {
                FilePath = filePath,
                Status = FileValidationStatus.Missing,
                ErrorMessage = "File does not exist"
              });
            }

            processedFiles++;
            // Example: with four entries, finishing the second gives 2 / 4 * 100 = 50.
            var percentage = (double)processedFiles / totalFiles * 100;
            OnValidationProgressChanged(percentage, $"Checking {filePath}...");

            // The 10 ms pause per entry gives the UI time to repaint; for four files it adds about
            // 40 ms.
            await Task.Delay(10); // Small delay for visual feedback
          }
          catch (Exception ex)
          {
            // A failure still counts as processed, so later percentages stay in step, but no
            // progress event is raised for it.
            _logger.Error($"Error checking file {filePath}", ex);
            validationResults.Add(new FileValidationResult
            {
              FilePath = filePath,
              Status = FileValidationStatus.Error,
              ErrorMessage = ex.Message
            });
            processedFiles++;
          }
        }

        // Calculate results
        var missingFilePaths = validationResults.Where(r => r.Status == FileValidationStatus.Missing).ToList();
        var validFiles = validationResults.Where(r => r.Status == FileValidationStatus.Valid).ToList();
        var errorFiles = validationResults.Where(r => r.Status == FileValidationStatus.Error).ToList();

        // IsValid needs both no missing and no error entries. CorruptedFiles is always 0 here
        // because file contents are never read.
        var result = new ValidationResult
        {
          IsValid = missingFilePaths.Count == 0 && errorFiles.Count == 0,
          TotalFiles = totalFiles,
          ValidFiles = validFiles.Count,
          MissingFiles = missingFilePaths.Count,
          CorruptedFiles = 0, // No corruption checking in basic mode
          MissingFilePaths = missingFilePaths.Select(f => f.FilePath).ToList(),
          CorruptedFilePaths = new List<string>(),
          ErrorMessage = missingFilePaths.Count > 0 || errorFiles.Count > 0
            ? $"Found {missingFilePaths.Count} missing and {errorFiles.Count} error files"
            : "Basic game files are present"
        };

        _logger.Info($"Basic validation completed: {validFiles.Count} valid, {missingFilePaths.Count} missing, {errorFiles.Count} errors");
        // The final status reports totalFiles of totalFiles even when entries were missing or
        // failed.
        OnValidationStatusChanged(result.ErrorMessage!, totalFiles, totalFiles);

        return result;
      }
      catch (Exception ex)
      {
        // Reached only when something outside the per-file try throws, such as an event handler.
        // The result then carries no counts.
        _logger.Error("Error during basic file validation", ex);
        OnValidationStatusChanged("Basic validation failed");
        return new ValidationResult
        {
          IsValid = false,
          ErrorMessage = $"Basic validation error: {ex.Message}"
        };
      }
    }

    /// <summary>
    /// Validates game files against the update manifest
    /// </summary>
    public async Task<ValidationResult> ValidateGameFilesAsync()
    {
      // Checks every manifest entry in order, one at a time, through ValidateFileAsync. A manifest
      // that cannot be fetched, or one without files, drops to the existence-only basic check.
      try
      {
        _logger.Info("Starting game file validation...");
        OnValidationStatusChanged("Starting file validation...", 0, 0);

        var manifest = await GetManifestAsync();
        if (manifest == null)
        {
          _logger.Warning("Failed to get update manifest for validation, falling back to basic validation");
          return await ValidateBasicGameFilesAsync();
        }

        if (manifest.Files == null || manifest.Files.Count == 0)
        {
          _logger.Warning("Update manifest contains no files, falling back to basic validation");
          return await ValidateBasicGameFilesAsync();
        }

        var validationResults = new List<FileValidationResult>();
        var totalFiles = manifest.Files.Count;
        var processedFiles = 0;

        _logger.Info($"Validating {totalFiles} game files...");
        OnValidationStatusChanged($"Validating {totalFiles} files...", 0, totalFiles);

        foreach (var file in manifest.Files)
        {
          try
          {
            OnValidationStatusChanged($"Validating {file.Path}...", processedFiles, totalFiles, file.Path);

            // ValidateFileAsync already turns its own exceptions into Error results, so the catch
            // below mainly covers the event handlers and the delay.
            var fileResult = await ValidateFileAsync(file);
            validationResults.Add(fileResult);

            processedFiles++;
            var percentage = (double)processedFiles / totalFiles * 100;
            OnValidationProgressChanged(percentage, $"Validating {file.Path}...");

            // Small delay to show progress
            await Task.Delay(10);
          }
          catch (Exception ex)
          {
            _logger.Error($"Error validating file {file.Path}", ex);
            validationResults.Add(new FileValidationResult
            {
              FilePath = file.Path,
              Status = FileValidationStatus.Error,
              ErrorMessage = ex.Message
            });
            processedFiles++;
          }
        }

        // Calculate results
        var missingFileResults = validationResults.Where(r => r.Status == FileValidationStatus.Missing).ToList();
        var corruptedFileResults = validationResults.Where(r => r.Status == FileValidationStatus.Corrupted).ToList();
        var validFilesList = validationResults.Where(r => r.Status == FileValidationStatus.Valid).ToList();
        var errorFilesList = validationResults.Where(r => r.Status == FileValidationStatus.Error).ToList();

        var missingFilePaths = missingFileResults.Select(f => f.FilePath).ToList();
        var corruptedFilePaths = corruptedFileResults.Select(f => f.FilePath).ToList();
        var validFilesCount = validFilesList.Count;

        // IsValid holds only when every entry came back Valid. Error entries appear in the message
        // but in neither path list, so a repair driven by this result leaves them alone.
        var result = new ValidationResult
        {
          IsValid = missingFilePaths.Count == 0 && corruptedFilePaths.Count == 0 && errorFilesList.Count == 0,
          TotalFiles = totalFiles,
          ValidFiles = validFilesCount,
          MissingFiles = missingFilePaths.Count,
          CorruptedFiles = corruptedFilePaths.Count,
          MissingFilePaths = missingFilePaths,
          CorruptedFilePaths = corruptedFilePaths,
          ErrorMessage = missingFilePaths.Count > 0 || corruptedFilePaths.Count > 0 || errorFilesList.Count > 0
            ? $"Found {missingFilePaths.Count} missing, {corruptedFilePaths.Count} corrupted, and {errorFilesList.Count} error files"
            : "All files are valid"
        };

        _logger.Info($"Validation completed: {validFilesCount} valid, {missingFilePaths.Count} missing, {corruptedFilePaths.Count} corrupted, {errorFilesList.Count} errors");
        OnValidationStatusChanged(result.ErrorMessage!, totalFiles, totalFiles);

        return result;
      }
      catch (Exception ex)
      {
        _logger.Error("Error during file validation", ex);
        OnValidationStatusChanged("Validation failed");
        return new ValidationResult
        {
          IsValid = false,
          ErrorMessage = $"Validation error: {ex.Message}"
        };
      }
    }

    /// <summary>
    /// Validates a single file
    /// </summary>
    public async Task<FileValidationResult> ValidateFileAsync(UpdateFile file)
    {
      // A .gz entry is checked against the decompressed file that the download writes, by
      // existence only. Its Size and Checksum are not compared with the local file.
      try
      {
        var localPath = Path.Combine(GameDirectory, file.Path);

        // For .gz files, check the uncompressed version
        if (file.Path.EndsWith(".gz"))
        {
          // Example: entry 'System/data.u.gz' is looked for as 'System/data.u'.
          localPath = localPath.Substring(0, localPath.Length - 3); // Remove .gz extension
        }

        // Check if file exists
        if (!File.Exists(localPath))
        {
          return new FileValidationResult
          {
            FilePath = file.Path,
            Status = FileValidationStatus.Missing,
            ErrorMessage = "File does not exist"
          };
        }

        var fileInfo = new FileInfo(localPath);
        
        // Verify file size matches expected size (unless .gz file)
        if (!file.Path.EndsWith(".gz"))
        {
          // Size is checked first because it is cheap; a mismatch skips hashing the whole file.
          if (fileInfo.Length != file.Size)
          {
            return new FileValidationResult
            {
              FilePath = file.Path,
              Status = FileValidationStatus.Corrupted,
              ErrorMessage = $"Size mismatch: expected {file.Size}, got {fileInfo.Length}"
            };
          }

          // Checksum verification if enabled
          if (_config.Update.VerifyChecksums && !string.IsNullOrEmpty(file.Checksum))
          {
            // The hash is lowercase hex and compared ordinally, so a manifest checksum written in
            // uppercase never matches.
            var actualChecksum = await CalculateChecksumAsync(localPath);
            if (actualChecksum != file.Checksum)
            {
              return new FileValidationResult
              {
                FilePath = file.Path,
                Status = FileValidationStatus.Corrupted,
                ErrorMessage = "Checksum mismatch: expected " + file.Checksum + ", got " + actualChecksum
              };
            }
          }
        }
        // For .gz files, we can't verify decompressed size without decompressing

        return new FileValidationResult
        {
          FilePath = file.Path,
          Status = FileValidationStatus.Valid,
          FileSize = fileInfo.Length,
          Checksum = file.Checksum
        };
      }
      catch (Exception ex)
      {
        // Any I/O or hashing failure, for example a file locked by another process, becomes an
        // Error result instead of propagating.
        _logger.Error($"Error validating file {file.Path}", ex);
        return new FileValidationResult
        {
          FilePath = file.Path,
          Status = FileValidationStatus.Error,
          ErrorMessage = ex.Message
        };
      }
    }

    /// <summary>
    /// Repairs corrupted or missing files
    /// </summary>
    public async Task<RepairResult> RepairGameFilesAsync(List<string> filesToRepair)
    {
      // Downloads the named files one after another and re-validates each right after its
      // download, so one bad file does not stop the rest.
      try
      {
        _logger.Info($"Starting repair of {filesToRepair.Count} files...");
        OnValidationStatusChanged($"Starting repair of {filesToRepair.Count} files...", 0, filesToRepair.Count);

        // Pre-flight permission check before attempting repairs
        var (hasPermission, permissionError) = CheckWritePermissions();
        // Returning here means no manifest is fetched and nothing is downloaded.
        if (!hasPermission)
        {
          _logger.Error($"Permission check failed for repair: {permissionError}", null);
          return new RepairResult
          {
            Success = false,
            ErrorMessage = permissionError
          };
        }

        var manifest = await GetManifestAsync();
        if (manifest == null)
        {
          return new RepairResult { Success = false, ErrorMessage = "Failed to get update manifest for repair" };
        }

        // Get files that need repair
        var filesToDownload = manifest.Files.Where(f => filesToRepair.Contains(f.Path)).ToList();
        // Only paths that appear exactly in the manifest are repaired; a requested path missing
        // from it is dropped without counting as failed. Totals use manifest Size, the same byte
        // count the download reports for both plain and .gz entries.
        var totalSize = filesToDownload.Sum(f => f.Size);
        var downloadedSize = 0L;
        var repairedFiles = 0;
        var failedFiles = new List<string>();
        var startTime = DateTime.Now;

        OnStatusChanged($"Repairing {filesToDownload.Count} files ({FormatFileSize(totalSize)})...", 
            totalSize, 0, null, 0, filesToDownload.Count);

        foreach (var file in filesToDownload)
        {
          try
          {
            OnStatusChanged($"Repairing {file.Path}...", totalSize, downloadedSize, null, repairedFiles, filesToDownload.Count, file.Path);

            // Download the file
            var fileStartTime = DateTime.Now;
            await DownloadFileAsync(file,
              progress =>
              {
                // downloadedSize accumulates chunk byte counts across all files. Repairs run
                // sequentially, so plain addition is enough here.
                downloadedSize += progress;
                var currentTime = DateTime.Now;
                var timeSinceFileStart = currentTime - fileStartTime;
                var speed = timeSinceFileStart.TotalSeconds > 0 ? (progress / 1024.0 / 1024.0) / timeSinceFileStart.TotalSeconds : 0;

                // Calculate overall speed
                var totalTimeElapsed = (currentTime - startTime).TotalSeconds;
                // Worked example: 40 MB done in 20 s gives 2 MB/s overall. With 100 MB in total,
                // the remaining 60 MB give an ETA of 30 s.
                var overallSpeed = totalTimeElapsed > 0 ? (downloadedSize / 1024.0 / 1024.0) / totalTimeElapsed : 0;

                // Calculate ETA
                var remainingBytes = totalSize - downloadedSize;
                var eta = overallSpeed > 0 ? TimeSpan.FromSeconds(remainingBytes / 1024.0 / 1024.0 / overallSpeed) : TimeSpan.Zero;

                OnStatusChanged($"Repairing {file.Path}...", totalSize, downloadedSize, overallSpeed, repairedFiles, filesToDownload.Count, file.Path, eta);
              });

            // Verify repair
            var validationResult = await ValidateFileAsync(file);
            if (validationResult.Status != FileValidationStatus.Valid)
            {
              failedFiles.Add(file.Path);
              _logger.Error($"Failed to repair {file.Path}: {validationResult.ErrorMessage}", null);
            }
            else
            {
              repairedFiles++;
              _logger.Info($"Successfully repaired {file.Path}");
            }
          }
          catch (Exception ex)
          {
            // DownloadFileAsync has already logged the failure and rewritten its message; here it
            // only marks the file failed.
            failedFiles.Add(file.Path);
            _logger.Error($"Error repairing {file.Path}", ex);
          }
        }

        // Success means nothing failed. An empty request, or one with no manifest match, therefore
        // reports success with zero files repaired.
        var result = new RepairResult
        {
          Success = failedFiles.Count == 0,
          RepairedFiles = repairedFiles,
          FailedFiles = failedFiles.Count,
          FailedFilePaths = failedFiles,
          ErrorMessage = failedFiles.Count > 0 
            ? $"Repair completed with {failedFiles.Count} failures"
            : "All files repaired successfully"
        };

        _logger.Info($"Repair completed: {repairedFiles} repaired, {failedFiles.Count} failed");
        OnStatusChanged(result.ErrorMessage!, totalSize, downloadedSize, null, repairedFiles, filesToDownload.Count);

        return result;
      }
      catch (Exception ex)
      {
        _logger.Error("Error during file repair", ex);
        OnValidationStatusChanged("Repair failed");
        return new RepairResult
        {
          Success = false,
          ErrorMessage = $"Repair error: {ex.Message}"
        };
      }
    }

    /// <summary>
    /// Performs validation and repair in one operation
    /// </summary>
    public async Task<ValidationResult> ValidateAndRepairAsync()
    {
      // Validates, repairs the missing and corrupted paths, then validates again if the repair
      // succeeded. The second pass is returned so the caller sees fresh counts.
      try
      {
        _logger.Info("Starting validation and repair process...");
        OnValidationStatusChanged("Validating game files...");

        // First, validate all files
        var validationResult = await ValidateGameFilesAsync();
        if (validationResult.IsValid)
        {
          _logger.Info("All files are valid, no repair needed");
          OnValidationStatusChanged("All files are valid");
          return validationResult;
        }

        // Repair corrupted files
        var filesToRepair = new List<string>();
        // Paths from Error results are not added, so files that could not be read during
        // validation are not downloaded.
        filesToRepair.AddRange(validationResult.MissingFilePaths);
        filesToRepair.AddRange(validationResult.CorruptedFilePaths);

        OnValidationStatusChanged("Repairing corrupted files...");

        var repairResult = await RepairGameFilesAsync(filesToRepair);
        if (repairResult.Success)
        {
          // Re-validate after repair
          _logger.Info("Re-validating files after repair...");
          OnValidationStatusChanged("Re-validating files...");
          
          return await ValidateGameFilesAsync();
        }

        // When the repair fails, its failed paths are reported as missing and the corrupted list
        // is emptied, while ValidFiles still comes from the first pass.
        return new ValidationResult
        {
          IsValid = false,
          TotalFiles = validationResult.TotalFiles,
          ValidFiles = validationResult.ValidFiles,
          MissingFiles = repairResult.FailedFiles,
          CorruptedFiles = 0,
          MissingFilePaths = repairResult.FailedFilePaths,
          CorruptedFilePaths = new List<string>(),
          ErrorMessage = repairResult.ErrorMessage
        };
      }
      catch (Exception ex)
      {
        _logger.Error("Error during validation and repair", ex);
        OnValidationStatusChanged("Validation and repair failed");
        return new ValidationResult
        {
          IsValid = false,
          ErrorMessage = $"Validation and repair error: {ex.Message}"
        };
      }
    }

    /// <summary>
    /// Checks for available game updates
    /// </summary>
    public async Task<bool> CheckForUpdatesAsync()
    {
      // Returns true only when at least one file needs updating. A manifest failure or any
      // exception also yields false, so false alone does not mean the game is current. Through
      // GetFilesToUpdateAsync it also saves newly accepted checksums to the cache file.
      try
      {
        _logger.Update("Checking for game updates...");
        OnStatusChanged("Checking for updates...");

        var manifest = await GetManifestAsync();
        if (manifest == null)
        {
          _logger.Warning("Failed to get update manifest");
          return false;
        }

        var filesToUpdate = await GetFilesToUpdateAsync(manifest);
        if (filesToUpdate.Count == 0)
        {
          _logger.Info("No updates required");
          OnStatusChanged("Game is up to date");
          return false;
        }

        var totalSize = filesToUpdate.Sum(f => f.Size);
        _logger.Info($"Found {filesToUpdate.Count} files to update ({FormatFileSize(totalSize)})");
        OnStatusChanged($"Found {filesToUpdate.Count} files to update ({FormatFileSize(totalSize)})", totalSize, 0, null, 0, filesToUpdate.Count);
        
        return true;
      }
      catch (Exception ex)
      {
        _logger.Error("Error checking for updates", ex);
        OnStatusChanged("Error checking for updates");
        return false;
      }
    }

    /// <summary>
    /// Performs the actual file updates
    /// </summary>
    public async Task<bool> PerformUpdateAsync()
    {
      // Starts one DownloadFileAsync task per stale file at once and lets the semaphore limit how
      // many transfer. Task.WhenAll waits for every task, then rethrows the first failure, which
      // the catch turns into false; files that did finish stay on disk.
      try
      {
        _logger.Update("Starting game update...");
        OnStatusChanged("Starting update...");

        // Pre-flight permission check before attempting updates
        var (hasPermission, permissionError) = CheckWritePermissions();
        if (!hasPermission)
        {
          _logger.Error($"Permission check failed: {permissionError}", null);
          OnStatusChanged("Update failed: No write permission", null, null, null, null, null);
          // This exception is caught by the method's own catch, so callers get false and an
          // 'Update failed' status, not the exception.
          throw new UnauthorizedAccessException(permissionError);
        }

        var manifest = await GetManifestAsync();
        if (manifest == null)
          return false;

        // The list is computed afresh rather than reused from CheckForUpdatesAsync.
        var filesToUpdate = await GetFilesToUpdateAsync(manifest);
        var totalProgressSize = filesToUpdate.Sum(f => f.Size);
        var downloadedSize = 0L;
        var startTime = DateTime.Now;

        OnStatusChanged($"Starting update of {filesToUpdate.Count} files ({FormatFileSize(totalProgressSize)})...", 
            totalProgressSize, 0, null, 0, filesToUpdate.Count);

        // Backup existing files if configured
        if (_config.Update.BackupFiles)
        {
          OnStatusChanged("Creating backup...", totalProgressSize, 0, null, 0, filesToUpdate.Count);
          // The backup is taken before any download. CreateBackupAsync logs and swallows its own
          // errors, so the update proceeds without a backup if copying fails.
          await CreateBackupAsync();
        }

        // Download and apply updates
        var downloadTasks = new List<Task>();
        var filesCompleted = 0;

        foreach (var file in filesToUpdate)
        {
          // The completion callback runs in DownloadFileAsync's finally, so filesCompleted counts
          // failed downloads as well as successful ones.
          var task = DownloadFileAsync(file, 
            progress =>
            {
              // Interlocked.Add is used because several downloads report progress at the same
              // time.
              Interlocked.Add(ref downloadedSize, progress);
              var elapsed = DateTime.Now - startTime;
              // Speed is overall MB/s since the update started, and the ETA divides the remaining
              // MB by it. Example: 30 MB in 10 s is 3 MB/s; with 120 MB in total, the remaining 90
              // MB give 30 s.
              var speed = elapsed.TotalSeconds > 0 ? (downloadedSize / 1024.0 / 1024.0) / elapsed.TotalSeconds : 0;
              var remainingBytes = totalProgressSize - downloadedSize;
              var eta = speed > 0 ? TimeSpan.FromSeconds(remainingBytes / 1024.0 / 1024.0 / speed) : TimeSpan.Zero;
              
              OnStatusChanged("Downloading updates...", totalProgressSize, downloadedSize, speed, filesCompleted, filesToUpdate.Count, null, eta);
            },
            () => Interlocked.Increment(ref filesCompleted)
          );
          downloadTasks.Add(task);
        }

        await Task.WhenAll(downloadTasks);

        _logger.Update("Game update completed successfully");
        OnStatusChanged("Update completed successfully", totalProgressSize, downloadedSize, null, filesToUpdate.Count, filesToUpdate.Count);
        
        return true;
      }
      catch (Exception ex)
      {
        _logger.Error("Error performing update", ex);
        OnStatusChanged("Update failed");
        return false;
      }
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Returns null after logging on any network, HTTP status or JSON failure, and also when the
    /// body is the JSON literal null. Every caller treats null as having no manifest.
    /// </summary>
    private async Task<UpdateManifest?> GetManifestAsync()
    {
      try
      {
        // Add timestamp to bypass Nginx caching - ensures fresh manifest on every request
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var manifestUrl = _config.Server.ManifestUrl;
        
        // Append timestamp as query parameter (if URL doesn't already have query parameters)
        if (!string.IsNullOrWhiteSpace(manifestUrl))
        {
          // Example: 'host/manifest.json' becomes 'host/manifest.json?_=<seconds>', and
          // 'host/m?x=1' becomes 'host/m?x=1&_=<seconds>'. The value changes each second, so
          // caches in between see a new URL.
          manifestUrl += manifestUrl.Contains("?") ? $"&_={timestamp}" : $"?_={timestamp}";
        }
        
        var json = await _httpClient.GetStringAsync(manifestUrl);
        return JsonConvert.DeserializeObject<UpdateManifest>(json);
      }
      catch (Exception ex)
      {
        _logger.Error("Failed to get update manifest", ex);
        return null;
      }
    }

    /// <summary>
    /// Loads the local checksum cache from disk
    /// This allows skipping file size checks for files with a matching cached checksum
    /// </summary>
    private void LoadChecksumCache()
    {
      // Loads at most once per instance; after that the in-memory dictionary is used and later
      // changes to the file are not seen. A missing, unreadable or corrupt file, or JSON null,
      // leaves an empty cache instead of failing.
      try
      {
        if (_localChecksumCache != null)
          return; // Already loaded

        if (File.Exists(LocalChecksumCachePath))
        {
          var json = File.ReadAllText(LocalChecksumCachePath);
          _localChecksumCache = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
          _logger.Info($"Loaded checksum cache with {_localChecksumCache.Count} entries");
        }
        else
        {
          _localChecksumCache = new Dictionary<string, string>();
        }
      }
      catch (Exception ex)
      {
        _logger.Warning($"Failed to load checksum cache: {ex.Message}");
        _localChecksumCache = new Dictionary<string, string>();
      }
    }

    /// <summary>
    /// Saves the checksum cache to disk
    /// </summary>
    private void SaveChecksumCache()
    {
      // The whole dictionary is serialized under the lock, so a concurrent UpdateChecksumCache
      // cannot change it mid-write. Failures are only logged and leave the in-memory cache as it
      // is.
      try
      {
        if (_localChecksumCache == null)
          return;

        // Creates the cache folder on the first save.
        var directory = Path.GetDirectoryName(LocalChecksumCachePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
          Directory.CreateDirectory(directory);
        }

        lock (_checksumCacheLock)
        {
          var json = JsonConvert.SerializeObject(_localChecksumCache, Formatting.Indented);
          File.WriteAllText(LocalChecksumCachePath, json);
        }
        _logger.Info($"Saved checksum cache with {_localChecksumCache.Count} entries");
      }
      catch (Exception ex)
      {
        _logger.Warning($"Failed to save checksum cache: {ex.Message}");
      }
    }

    /// <summary>
    /// Updates the checksum cache entry for a file
    /// </summary>
    private void UpdateChecksumCache(string filePath, string checksum)
    {
      // Called from concurrent downloads; the lock orders them with each other and with
      // SaveChecksumCache. The new entry is held only in memory until the next save.
      lock (_checksumCacheLock)
      {
        if (_localChecksumCache == null)
          LoadChecksumCache();

        _localChecksumCache![filePath] = checksum;
      }
    }

    /// <summary>
    /// Decides each manifest entry in this order: missing local file, then cached checksum, then
    /// size. No file is hashed here. Entries that pass the size check get the server checksum
    /// recorded, so on later runs the cache alone decides. Example: an entry whose cached checksum
    /// equals the manifest's is skipped even if the local file's size has since changed.
    /// </summary>
    private async Task<List<UpdateFile>> GetFilesToUpdateAsync(UpdateManifest manifest)
    {
      var filesToUpdate = new List<UpdateFile>();
      
      // Load local checksum cache first
      LoadChecksumCache();
      
      // Check files on a background thread
      await Task.Run(() =>
      {
        foreach (var file in manifest.Files)
        {
          // .gz entries are judged by the decompressed file, using OriginalChecksum and
          // OriginalSize instead of Checksum and Size.
          var localPath = Path.Combine(GameDirectory, file.Path);
          
          // Handle .gz files - check the decompressed version
          if (file.Path.EndsWith(".gz"))
          {
            localPath = localPath.Substring(0, localPath.Length - 3); // Remove .gz
          }
          
          // Skip further checks if file doesn't exist
          if (!File.Exists(localPath))
          {
            // A missing file is queued before the cache is consulted, so deleting a file always
            // brings it back.
            _logger.Info($"File missing: {file.Path}");
            lock (filesToUpdate)
              filesToUpdate.Add(file);
            continue;
          }
          
          // Determine expected checksum to use for cache validation
          // For .gz files we validate the ORIGINAL target path checksum
          var expectedChecksum = file.Path.EndsWith(".gz")
            ? file.OriginalChecksum
            : file.Checksum;

          // TRUST LOCAL CHECKSUM CACHE: If we have a cached checksum matching server checksum,
          // the file is treated as valid without a size check
          if (_localChecksumCache!.TryGetValue(file.Path, out var cachedChecksum))
          {
            // Cache values are checksums this code stored, not hashes of the local files. A match
            // therefore means the server entry is unchanged since it was last accepted.
            if (cachedChecksum == expectedChecksum)
            {
              // File hasn't changed, no need to check anything
              continue;
            }
            else
            {
              // Checksum changed, file needs update
              _logger.Info($"Checksum changed for {file.Path}: cached={cachedChecksum}, server={expectedChecksum}");
              lock (filesToUpdate)
                filesToUpdate.Add(file);
              continue;
            }
          }
          
          // No cached checksum - check file size as first quick check
          var fileInfo = new FileInfo(localPath);
          // For a .gz entry without OriginalSize the size test is skipped; plain entries always
          // compare Size.
          var expectedSize = file.Path.EndsWith(".gz") 
            ? file.OriginalSize  // Check decompressed size
            : file.Size;          // Regular file size
            
          if (expectedSize != null && fileInfo.Length != expectedSize)
          {
            _logger.Info($"Size mismatch for {file.Path}: expected {expectedSize}, got {fileInfo.Length}");
            lock (filesToUpdate)
              filesToUpdate.Add(file);
            continue; // No need to check checksum if size is wrong
          }
          
          // Size is correct but no cached checksum
          // Store this in cache for future runs to avoid size checks
          if (!string.IsNullOrEmpty(expectedChecksum))
          {
            // An entry without a checksum is never cached, so it goes through the size check on
            // every run.
            _localChecksumCache![file.Path] = expectedChecksum;
          }
        }
      });
      
      // Save updated cache for next run
      SaveChecksumCache();
      
      return filesToUpdate;
    }

    /// <summary>
    /// Waits for a semaphore slot and resolves the target inside the game folder. It then streams
    /// the HTTP body to disk in ChunkSize pieces, decompressing .gz entries on the way, records the
    /// entry's checksum and saves the cache. Errors are logged and rethrown, with friendlier
    /// messages for access and network failures, and the finally releases the slot and calls
    /// completionCallback either way.
    /// </summary>
    private async Task DownloadFileAsync(UpdateFile file, Action<long> progressCallback, Action? completionCallback = null)
    {
      await _downloadSemaphore.WaitAsync();

      try
      {
        // Throws for manifest paths such as '..\x' that escape the game folder, before any network
        // request is made.
        var localPath = GetPathInGameDirectory(file.Path);
        var directory = Path.GetDirectoryName(localPath);
        
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
          Directory.CreateDirectory(directory);
        }

        // Manually encode the path segment by segment to handle spaces and special characters
        // This ensures URLs work correctly even if the server has issues with automatic encoding
        var encodedPath = EncodeUrlPath(file.Path);
        
        // Construct download URL
        var downloadUrl = !string.IsNullOrEmpty(file.Url) ? file.Url : _config.Server.FilesBaseUrl + encodedPath;

        // Add version parameter if available for cache busting
        // This ensures downloads work even if Nginx caches with wrong MIME types
        if (!string.IsNullOrWhiteSpace(file.Checksum))
        {
          // Example: with Checksum 'ab12', 'base/a.dat' becomes 'base/a.dat?v=ab12', so the URL
          // changes whenever the manifest checksum does. An explicit Url that already has a query
          // gets '&v=' instead.
          downloadUrl += (downloadUrl.Contains("?") ? "&" : "?") + $"v={Uri.EscapeDataString(file.Checksum)}";
        }
        else
        {
          // Fallback: timestamp for cache busting
          var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
          downloadUrl += (downloadUrl.Contains("?") ? "&" : "?") + $"_={timestamp}";
        }

        _logger.Debug($"Downloading from URL: {downloadUrl}");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory. A non-success status throws HttpRequestException on the next line.
        using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync();
        
        // Handle .gz files
        if (file.Path.EndsWith(".gz"))
        {
          // The output goes to the path without '.gz', and FileMode.Create overwrites any existing
          // file there.
          var uncompressedPath = localPath.Substring(0, localPath.Length - 3);
          long compressedBytesRead = 0;
          // Progress counts compressed bytes as they arrive from the network, which matches the
          // manifest Size that the totals are built from.
          var progressStream = new ProgressTrackingStream(stream, bytesRead =>
          {
            compressedBytesRead += bytesRead;
            progressCallback?.Invoke(bytesRead);
          });

          using var gzipStream = new System.IO.Compression.GZipStream(progressStream, System.IO.Compression.CompressionMode.Decompress);
          using var fileStream = new FileStream(uncompressedPath, FileMode.Create, FileAccess.Write);
          var buffer = new byte[_config.Update.ChunkSize];
          
          int bytesDecompressed;
          while ((bytesDecompressed = await gzipStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
          {
            await fileStream.WriteAsync(buffer, 0, bytesDecompressed);
          }
          
          _logger.Download($"Downloaded and decompressed {file.Path} -> {Path.GetFileName(uncompressedPath)} ({FormatFileSize(compressedBytesRead)} compressed)");
          
          // Store the checksum of the uncompressed file for future validation
          if (!string.IsNullOrEmpty(file.OriginalChecksum))
          {
            // OriginalChecksum is stored under the .gz path, which is exactly the pair
            // GetFilesToUpdateAsync compares for .gz entries.
            UpdateChecksumCache(file.Path, file.OriginalChecksum);
          }
        }
        else
        {
          using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
          var buffer = new byte[_config.Update.ChunkSize];
          long totalBytesRead = 0;
          int bytesRead;

          while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
          {
            await fileStream.WriteAsync(buffer, 0, bytesRead);
            totalBytesRead += bytesRead;
            
            progressCallback?.Invoke(bytesRead);
          }
          
          _logger.Download($"Downloaded {file.Path}");
          
          // Store the checksum for non-compressed files
          if (!string.IsNullOrEmpty(file.Checksum))
          {
            // Stored only after the whole body has been written. An exception earlier leaves the
            // cache entry as it was.
            UpdateChecksumCache(file.Path, file.Checksum);
          }
        }
        
        // Save cache after successful download
        SaveChecksumCache();
      }
      catch (UnauthorizedAccessException ex)
      {
        var friendlyMessage = $"Permission denied writing '{file.Path}'. Please run the launcher as Administrator or choose a different installation folder.";
        _logger.Error(friendlyMessage, ex);
        // Wrapping keeps the original exception as InnerException while callers see the shorter
        // message.
        throw new UnauthorizedAccessException(friendlyMessage, ex);
      }
      catch (IOException ex) when (ex.Message.Contains("access") || ex.Message.Contains("denied"))
      {
        // The filter matches message text, so only messages containing lowercase 'access' or
        // 'denied' get this wording. Other IOExceptions fall through to the general catch and are
        // rethrown unchanged.
        var friendlyMessage = $"Cannot write file '{file.Path}'. The file may be in use or you don't have permission to write to this location.";
        _logger.Error(friendlyMessage, ex);
        throw new IOException(friendlyMessage, ex);
      }
      catch (HttpRequestException ex)
      {
        // Also reached for HTTP error statuses such as 404 through EnsureSuccessStatusCode, which
        // get the same internet-connection message.
        var friendlyMessage = $"Failed to download '{file.Path}'. Please check your internet connection.";
        _logger.Error(friendlyMessage, ex);
        throw new HttpRequestException(friendlyMessage, ex);
      }
      catch (Exception ex)
      {
        _logger.Error($"Failed to download {file.Path}", ex);
        // throw; keeps the original stack trace. An HttpClient timeout arrives here as
        // TaskCanceledException.
        throw;
      }
      finally
      {
        // Runs on every path, so a failed download never keeps its slot. The slot is released
        // before the callback runs.
        _downloadSemaphore.Release();
        completionCallback?.Invoke();
      }
    }

    /// <summary>
    /// Normalizes both paths with GetFullPath and requires the result to start with the base plus a
    /// separator, compared case-insensitively. Example: base 'C:\Games\L2' and '..\L2x\f.dat'
    /// resolve to 'C:\Games\L2x\f.dat', which lacks the prefix 'C:\Games\L2\' and throws, while
    /// 'System\l2.ini' passes.
    /// </summary>
    private string GetPathInGameDirectory(string relativePath)
    {
      var baseDir = Path.GetFullPath(GameDirectory);
      var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
      var basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
      if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidOperationException($"File path '{relativePath}' resolves outside the game folder.");
      }
      return fullPath;
    }

    /// <summary>
    /// SHA-256 as lowercase hex; LauncherUpdateManager checks the launcher zip with it too
    /// </summary>
    internal static async Task<string> CalculateChecksumAsync(string filePath)
    {
      using var sha256 = SHA256.Create();
      using var stream = File.OpenRead(filePath);
      // Hashing runs on a thread-pool thread, so a large file does not block the caller.
      var hash = await Task.Run(() => sha256.ComputeHash(stream));
      // BitConverter gives 'AB-CD-…'; removing the dashes and lowering yields the 64-character
      // lowercase form that manifest checksums are compared against.
      return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    private async Task CreateBackupAsync()
    {
      try
      {
        // The backup folder is a timestamped subfolder of the game folder itself.
        var backupDir = Path.Combine(GameDirectory, "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        
        if (Directory.Exists(GameDirectory))
        {
          await Task.Run(() => CopyDirectory(GameDirectory, backupDir));
          _logger.Update($"Backup created at {backupDir}");
        }
      }
      catch (Exception ex)
      {
        _logger.Error("Failed to create backup", ex);
      }
    }

    /// <summary>
    /// Subdirectories are listed before destDir is created, so at the top level the new backup
    /// folder is not copied into itself. CopyTo with overwrite false throws if a target file
    /// already exists, which ends the whole copy.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destDir)
    {
      var dir = new DirectoryInfo(sourceDir);
      var dirs = dir.GetDirectories();

      if (!Directory.Exists(destDir))
      {
        Directory.CreateDirectory(destDir);
      }

      foreach (var file in dir.GetFiles())
      {
        var destFile = Path.Combine(destDir, file.Name);
        file.CopyTo(destFile, false);
      }

      foreach (var subdir in dirs)
      {
        var destSubDir = Path.Combine(destDir, subdir.Name);
        CopyDirectory(subdir.FullName, destSubDir);
      }
    }

    protected virtual void OnProgressChanged(double percentage)
    {
      ProgressChanged?.Invoke(this, new UpdateProgressEventArgs(percentage));
    }

    /// <summary>
    /// Wraps every argument in one UpdateStatusEventArgs. Callers pass null for any value not known
    /// at that point.
    /// </summary>
    protected virtual void OnStatusChanged(string status, long? totalSize = null, long? downloadedSize = null, double? downloadSpeed = null, int? filesCompleted = null, int? totalFiles = null, string? currentFile = null, TimeSpan? estimatedTimeRemaining = null)
    {
      StatusChanged?.Invoke(this, new UpdateStatusEventArgs(status, totalSize, downloadedSize, downloadSpeed, filesCompleted, totalFiles, currentFile, estimatedTimeRemaining));
    }

    protected virtual void OnValidationProgressChanged(double percentage, string status)
    {
      ValidationProgressChanged?.Invoke(this, new ValidationProgressEventArgs(percentage, status));
    }

    /// <summary>
    /// Validation status uses counts of files rather than bytes; null means the count does not
    /// apply to this message.
    /// </summary>
    protected virtual void OnValidationStatusChanged(string status, int? filesCompleted = null, int? totalFiles = null, string? currentFile = null)
    {
      ValidationStatusChanged?.Invoke(this, new ValidationStatusEventArgs(status, filesCompleted, totalFiles, currentFile));
    }

    /// <summary>
    /// Disposes the update manager and releases resources
    /// </summary>
    public void Dispose()
    {
      // After this the client and semaphore cannot be used, so no other method of this instance
      // should run.
      _httpClient?.Dispose();
      _downloadSemaphore?.Dispose();
    }

    /// <summary>
    /// Formats file size for display
    /// </summary>
    private string FormatFileSize(long bytes)
    {
      // Divides by 1024 until the value is under 1024 or the unit is GB. Example: 1536 gives '1.5
      // KB', 1024 gives '1 KB' because '0.##' drops trailing zeros, and 3 TB stays in GB as '3072
      // GB'.
      string[] sizes = { "B", "KB", "MB", "GB" };
      double len = bytes;
      int order = 0;
      while (len >= 1024 && order < sizes.Length - 1)
      {
        order++;
        len = len / 1024;
      }
      return $"{len:0.##} {sizes[order]}";
    }
    #endregion
  }

  /// <summary>
  /// The patch manifest the server publishes at Config.Server.ManifestUrl
  /// </summary>
  public class UpdateManifest
  {
    /// <summary>
    /// Defaults to an empty list, but JSON with "Files": null sets it to null, which
    /// ValidateGameFilesAsync checks for.
    /// </summary>
    public List<UpdateFile> Files { get; set; } = new List<UpdateFile>();
  }

  /// <summary>
  /// One manifest entry. Path is relative to the game folder; a path ending in ".gz" is stored
  /// compressed on the server, and OriginalChecksum and OriginalSize then describe the
  /// decompressed file.
  /// </summary>
  public class UpdateFile
  {
    public string Path { get; set; } = "";
    /// <summary>
    /// For plain entries this is compared with the local length. For .gz entries it is only summed
    /// into the download totals.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Compared as-is with the lowercase hex from CalculateChecksumAsync, and sent as the v= query
    /// value when downloading.
    /// </summary>
    public string? Checksum { get; set; }
    /// <summary>
    /// Full download address; when empty the file is fetched from FilesBaseUrl plus Path.
    /// </summary>
    public string? Url { get; set; }
    public string? OriginalChecksum { get; set; }
    /// <summary>
    /// When null on a .gz entry, GetFilesToUpdateAsync skips the size test for it.
    /// </summary>
    public long? OriginalSize { get; set; }
  }

  public class ValidationResult
  {
    /// <summary>
    /// On an exception only IsValid and ErrorMessage are set, and every count stays zero.
    /// </summary>
    public bool IsValid { get; set; }
    public int TotalFiles { get; set; }
    public int ValidFiles { get; set; }
    public int MissingFiles { get; set; }
    public int CorruptedFiles { get; set; }
    public List<string> MissingFilePaths { get; set; } = new List<string>();
    public List<string> CorruptedFilePaths { get; set; } = new List<string>();
    public string? ErrorMessage { get; set; }
  }

  public class FileValidationResult
  {
    public string FilePath { get; set; } = "";
    public FileValidationStatus Status { get; set; }
    /// <summary>
    /// Set only on Valid results. For a .gz entry it is the size of the decompressed file on disk.
    /// </summary>
    public long FileSize { get; set; }
    public string? Checksum { get; set; }
    public string? ErrorMessage { get; set; }
  }

  public class RepairResult
  {
    public bool Success { get; set; }
    public int RepairedFiles { get; set; }
    /// <summary>
    /// Equals FailedFilePaths.Count whenever it is filled from a repair run.
    /// </summary>
    public int FailedFiles { get; set; }
    public List<string> FailedFilePaths { get; set; } = new List<string>();
    public string? ErrorMessage { get; set; }
  }

  #region Event Args Classes
  public class UpdateProgressEventArgs : EventArgs
  {
    /// <summary>
    /// Percentage on a 0 to 100 scale.
    /// </summary>
    public double Percentage { get; }

    public UpdateProgressEventArgs(double percentage)
    {
      Percentage = percentage;
    }
  }

  /// <summary>
  /// Every value but Status is optional; MainWindow shows byte progress when both sizes are set
  /// and file progress when only the file counts are.
  /// </summary>
  public class UpdateStatusEventArgs : EventArgs
  {
    public string Status { get; }
    public long? TotalSize { get; }
    /// <summary>
    /// Bytes received so far. For .gz entries these are compressed bytes, counted before
    /// decompression.
    /// </summary>
    public long? DownloadedSize { get; }
    /// <summary>
    /// In MB/s.
    /// </summary>
    public double? DownloadSpeed { get; }
    /// <summary>
    /// In PerformUpdateAsync this includes downloads that failed, since it is counted in a finally.
    /// </summary>
    public int? FilesCompleted { get; }
    public int? TotalFiles { get; }
    public string? CurrentFile { get; }
    public TimeSpan? EstimatedTimeRemaining { get; }

    public UpdateStatusEventArgs(string status, long? totalSize, long? downloadedSize, double? downloadSpeed, int? filesCompleted, int? totalFiles, string? currentFile, TimeSpan? estimatedTimeRemaining)
    {
      Status = status;
      TotalSize = totalSize;
      DownloadedSize = downloadedSize;
      DownloadSpeed = downloadSpeed;
      FilesCompleted = filesCompleted;
      TotalFiles = totalFiles;
      CurrentFile = currentFile;
      EstimatedTimeRemaining = estimatedTimeRemaining;
    }
  }

  public class ValidationProgressEventArgs : EventArgs
  {
    /// <summary>
    /// Percentage on a 0 to 100 scale, computed as processed / total * 100.
    /// </summary>
    public double Percentage { get; }
    public string Status { get; }

    public ValidationProgressEventArgs(double percentage, string status)
    {
      Percentage = percentage;
      Status = status;
    }
  }

  public class ValidationStatusEventArgs : EventArgs
  {
    public string Status { get; }
    public int? FilesCompleted { get; }
    public int? TotalFiles { get; }
    public string? CurrentFile { get; }

    public ValidationStatusEventArgs(string status, int? filesCompleted, int? totalFiles, string? currentFile)
    {
      Status = status;
      FilesCompleted = filesCompleted;
      TotalFiles = totalFiles;
      CurrentFile = currentFile;
    }
  }
  #endregion

  /// <summary>
  /// Read-only wrapper that passes each read's byte count to a callback, so a download can report
  /// progress while another stream (such as GZipStream) consumes it.
  /// </summary>
  public class ProgressTrackingStream : Stream
  {
    /// <summary>
    /// The wrapped stream is not disposed by this wrapper.
    /// </summary>
    private readonly Stream _innerStream;
    private readonly Action<int> _bytesReadCallback;

    public ProgressTrackingStream(Stream innerStream, Action<int> bytesReadCallback)
    {
      _innerStream = innerStream;
      _bytesReadCallback = bytesReadCallback;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Length and Position throw because the stream is forward-only, so readers must not rely on
    /// knowing the total size.
    /// </summary>
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
      get => throw new NotSupportedException();
      set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      var bytesRead = _innerStream.Read(buffer, offset, count);
      // Also called with 0 at end of stream; adding 0 leaves the totals unchanged.
      _bytesReadCallback(bytesRead);
      return bytesRead;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
      // Reads through Memory<byte> are counted the same way as the synchronous overload.
      var bytesRead = await _innerStream.ReadAsync(buffer, cancellationToken);
      _bytesReadCallback(bytesRead);
      return bytesRead;
    }

    /// <summary>
    /// Flush does nothing because the stream is read-only.
    /// </summary>
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
  }
}
