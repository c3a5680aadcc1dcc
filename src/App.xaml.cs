/*
 * Sets up the WPF application. It points DOTNET_BUNDLE_EXTRACT_BASE_DIR at a fixed folder under
 * the temp path, lets only one copy run through a named mutex, and clears leftover folders from
 * the temp path. A second copy shows a notice, brings the first copy's window forward and shuts
 * down before any cleanup or handler setup. The first copy runs five cleanup passes at startup,
 * then a DispatcherTimer repeats a narrower pass every 30 seconds. OnExit repeats two of the
 * passes and frees the mutex. Each pass deletes a folder only after an age check, and all but one
 * pass also try to open its files exclusively, so a folder with a file held open elsewhere is
 * kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BraleDex
{
    public partial class App : Application
    {
        /// <summary>
        /// Created in OnStartup and kept for the life of the process. OnExit disposes it, and
        /// releases it first when this copy owns it. It stays null until OnStartup reaches the
        /// mutex step.
        /// </summary>
        private static Mutex? _mutex = null;
        /// <summary>
        /// True only when this process created the mutex and, with it, took ownership. OnExit calls
        /// ReleaseMutex only in that case, because ReleaseMutex throws when the calling thread does
        /// not own the mutex.
        /// </summary>
        private static bool _ownsMutex = false;
        /// <summary>
        /// The name has no Global\ prefix, so it goes in the session's local namespace. A copy
        /// running in another logon session does not see it.
        /// </summary>
        private const string MutexName = "BraleDex_SingleInstance";

        /// <summary>
        /// Runs once, before App is first used, so the variable is already set when OnStartup reads
        /// it. EnvironmentVariableTarget.Process changes only this process's environment block, not
        /// the user or machine settings. A failure to create the folder or set the variable is
        /// logged to the console and ignored.
        /// </summary>
        static App()
        {
            try
            {
                // GetTempPath ends with a separator, so this gives temp\.NET\Serenity Launcher.
                // The cleanup passes build the same path and exclude it from their deletes,
                // working only on folders beside it or inside it.
                string extractFolder = Path.Combine(Path.GetTempPath(), ".NET", "Serenity Launcher");
                if (!Directory.Exists(extractFolder))
                {
                    Directory.CreateDirectory(extractFolder);
                }
                Environment.SetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR", extractFolder, EnvironmentVariableTarget.Process);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Could not set extraction directory in static constructor: {ex.Message}");
            }
        }

        /// <summary>
        /// The order of steps matters. The mutex check comes before any cleanup, so a second copy
        /// never deletes folders at startup. The timer and both exception handlers are attached
        /// before base.OnStartup raises the Startup event.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {

            try
            {
                // The static constructor normally sets this variable already. So this branch acts
                // only if that attempt failed or the variable was cleared in between.
                string? extractDir = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
                if (string.IsNullOrEmpty(extractDir))
                {
                    string extractFolder = Path.Combine(Path.GetTempPath(), ".NET", "Serenity Launcher");
                    if (!Directory.Exists(extractFolder))
                    {
                        Directory.CreateDirectory(extractFolder);
                    }
                    Environment.SetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR", extractFolder, EnvironmentVariableTarget.Process);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Could not verify/set extraction directory: {ex.Message}");
            }


            bool createdNew;
            // initiallyOwned is true, but ownership is granted only when createdNew comes back
            // true. If another process already holds the name, this call neither waits nor takes
            // ownership.
            _mutex = new Mutex(true, MutexName, out createdNew);
            _ownsMutex = createdNew;

            if (!createdNew)
            {
                CustomMessageBox.Show("Serenity Launcher is already running!\n\nThe existing window will be brought to the front.", 
                    "Launcher Already Running", 
                    CustomMessageBox.MessageBoxType.Information);
                
                // Only the first other process with the same name is raised. Any exception from
                // the lookup is logged inside BringExistingInstanceToFront, so Shutdown still
                // runs.
                BringExistingInstanceToFront();
                // Shutdown does not leave this method by itself, hence the return. That return
                // skips the cleanups, the timer, the handlers and base.OnStartup. OnExit still
                // runs for this copy, so its two cleanup passes run here too, and the mutex is
                // disposed without release because _ownsMutex is false.
                Shutdown();
                return;
            }
            // Startup passes run in this order: temp root folders, folders beside the running
            // executable, the temp\.NET subfolders, the old no-space folder, then duplicates and
            // the random subfolders. Example: a temp\.NET subfolder named 'Serenity Launcher 2',
            // last written 10 minutes ago, is skipped by CleanupDotNetTempFolders because it is
            // not over an hour old. CleanupDuplicateExtractionFolders then removes it, since it is
            // at least 5 minutes old, provided no file in it is held open.
            CleanupTempFolders();
            CleanupDotNetExtractionFolders();
            CleanupDotNetTempFolders();
            CleanupOldSerenityLauncherFolder();
            CleanupDuplicateExtractionFolders();
            // The timer is held only in this local variable. A started DispatcherTimer stays
            // referenced by its dispatcher, so it keeps ticking until the app exits, and nothing
            // stops it. Ticks run on the UI thread, so each scan and delete also runs there.
            var cleanupTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            cleanupTimer.Tick += (s, args) => CleanupRandomSubfolders();
            cleanupTimer.Start();
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);
        }

        /// <summary>
        /// Finds processes with the current process name, skips its own Id, and acts on the first
        /// match only, because of the break. Any exception during the lookup or the window calls is
        /// logged and ignored.
        /// </summary>
        private void BringExistingInstanceToFront()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName(currentProcess.ProcessName);
                
                foreach (var proc in processes)
                {
                    if (proc.Id != currentProcess.Id)
                    {
                        // The window is brought to the foreground first, then shown with
                        // SW_RESTORE, the ShowWindow value that returns a minimized or maximized
                        // window to its normal size. The return values of both calls are ignored.
                        SetForegroundWindow(proc.MainWindowHandle);
                        ShowWindow(proc.MainWindowHandle, SW_RESTORE);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not bring existing instance to front: {ex.Message}");
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;

        /// <summary>
        /// Runs the root temp pass and the .NET temp pass again, then frees the mutex. The other
        /// three startup passes and the timer pass do not run here. ReleaseMutex must come before
        /// Dispose, and it runs only when this copy owns the mutex.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            CleanupTempFolders();
            CleanupDotNetTempFolders();
            
            if (_mutex != null)
            {
                if (_ownsMutex)
                {
                    _mutex.ReleaseMutex();
                }
                _mutex.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Handles exceptions thrown on the UI dispatcher. The text holds the outer message, only
        /// the first inner exception's message (deeper ones are left out) and the stack trace.
        /// Setting Handled keeps the application running instead of ending it.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string errorMessage = $"Unhandled application error:\n\n{e.Exception.Message}";
            
            if (e.Exception.InnerException != null)
            {
                errorMessage += $"\n\nInner exception: {e.Exception.InnerException.Message}";
            }
            
            errorMessage += $"\n\nStack trace:\n{e.Exception.StackTrace}";
            
            CustomMessageBox.Show(
                errorMessage,
                "Application Error",
                CustomMessageBox.MessageBoxType.Error);
            
            e.Handled = true;
            Console.WriteLine($"Unhandled exception: {e.Exception}");
        }

        /// <summary>
        /// Raised for exceptions that nothing else caught, on any thread. Unlike the dispatcher
        /// handler, it cannot mark them handled, so the process may still end once the box returns.
        /// ExceptionObject need not be an Exception; then the text reads 'Unknown error' and has no
        /// stack trace.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            string errorMessage = $"Fatal application error:\n\n{ex?.Message ?? "Unknown error"}";
            
            if (ex?.InnerException != null)
            {
                errorMessage += $"\n\nInner exception: {ex.InnerException.Message}";
            }
            
            if (ex != null)
            {
                errorMessage += $"\n\nStack trace:\n{ex.StackTrace}";
            }
            
            CustomMessageBox.Show(
                errorMessage,
                "Fatal Application Error",
                CustomMessageBox.MessageBoxType.Error);
            
            Console.WriteLine($"Fatal unhandled exception: {ex}");
        }

        /// <summary>
        /// Deletes top-level temp folders whose names fit either pattern, that were created more
        /// than an hour ago, and whose probed files all open exclusively. Age here comes from
        /// CreationTime, not LastWriteTime as in the other passes. Example: a folder created 90
        /// minutes ago qualifies (1.5 &gt; 1) even if it was written a moment ago. One created
        /// exactly an hour ago does not, because the test is strict.
        /// </summary>
        private void CleanupTempFolders()
        {
            try
            {
                var tempPath = Path.GetTempPath();
                var currentProcessName = Process.GetCurrentProcess().ProcessName;
                // A name such as 'SerenityLauncher' fits both patterns, since each wildcard may
                // match nothing. Concat keeps both result sets exactly as they come.
                var tempFolders = Directory.GetDirectories(tempPath, "*Serenity*Launcher*", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetDirectories(tempPath, "*SerenityLauncher*", SearchOption.TopDirectoryOnly))
                    .Where(dir => 
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(dir);
                            bool isOldEnough = (DateTime.Now - dirInfo.CreationTime).TotalHours > 1;
                            
                            bool seemsInUse = false;
                            try
                            {
                                // Only the first five files returned are probed, so a lock on any
                                // later file is not checked. Opening with FileShare.None throws an
                                // IOException while another handle is open. FileNotFoundException
                                // and DirectoryNotFoundException also derive from IOException, so
                                // a file that vanishes during the probe counts as in use.
                                foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories).Take(5))
                                {
                                    try
                                    {
                                        using (var fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                        {
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        seemsInUse = true;
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                                // Any other failure, such as an access denial while listing or
                                // opening, also counts as in use here, so the folder is kept.
                                seemsInUse = true;
                            }
                            
                            return isOldEnough && !seemsInUse;
                        }
                        catch
                        {
                            // A failure while reading the folder's information keeps the folder
                            // out of the list.
                            return false;
                        }
                    })
                    .ToList();

                foreach (var folder in tempFolders)
                {
                    try
                    {
                        // The delete is recursive. A failure on one folder, for example from a
                        // file opened after the probe, is logged and the loop goes on to the next
                        // folder.
                        Directory.Delete(folder, true);
                        Console.WriteLine($"Cleaned up temp folder: {folder}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to delete temp folder {folder}: {ex.Message}");
                    }
                }

                // The count is of folders selected, including any whose delete failed.
                if (tempFolders.Count > 0)
                {
                    Console.WriteLine($"Cleaned up {tempFolders.Count} old temp folders");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during temp folder cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes folders beside the running executable whose names are 20 to 60 characters of
        /// letters, digits, '+', '/' or '='. Only age counts: more than 5 minutes since the last
        /// write. Files are not probed first, so a delete that fails on a file in use is just
        /// logged. Example: a 44-character name made of letters and digits, last written 6 minutes
        /// ago, is deleted; a 19-character name never is.
        /// </summary>
        private void CleanupDotNetExtractionFolders()
        {
            try
            {
                // This searches the folder holding the running executable, and only when that
                // folder lies inside the temp folder.
                string? assemblyLocation = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(assemblyLocation))
                    return;

                string? tempBaseDir = Path.GetDirectoryName(assemblyLocation);
                if (string.IsNullOrEmpty(tempBaseDir) || !Directory.Exists(tempBaseDir) ||
                    !tempBaseDir.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                    return;

                var extractionFolders = Directory.GetDirectories(tempBaseDir)
                    .Where(dir => 
                    {
                        var folderName = Path.GetFileName(dir);
                        if (folderName.Length < 20) return false;
                        // char.IsLetterOrDigit also accepts non-Latin letters and digits, so such
                        // names pass too. Any space, dot, '_' or '-' fails the test.
                        bool isBase64Like = folderName.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=');
                        return isBase64Like && folderName.Length >= 20 && folderName.Length <= 60;
                    })
                    .ToList();

                foreach (var folder in extractionFolders)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(folder);
                        if ((DateTime.Now - dirInfo.LastWriteTime).TotalMinutes > 5)
                        {
                            Directory.Delete(folder, true);
                            Console.WriteLine($"Cleaned up .NET extraction folder: {folder}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Could not delete extraction folder {folder}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during .NET extraction folder cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks in temp\.NET for subfolders other than the fixed extraction folder. A subfolder is
        /// chosen if its name contains 'Serenity' (except the two exact launcher names) or fits the
        /// 20 to 60 character rule. A chosen subfolder not written to for over an hour, with no
        /// file open elsewhere, is deleted. 'SerenityLauncher' is left to
        /// CleanupOldSerenityLauncherFolder. An empty subfolder passes the probe.
        /// </summary>
        private void CleanupDotNetTempFolders()
        {
            try
            {
                var dotNetFolder = Path.Combine(Path.GetTempPath(), ".NET");

                if (Directory.Exists(dotNetFolder))
                {
                    try
                    {
                        string fixedExtractFolder = Path.Combine(dotNetFolder, "Serenity Launcher");
                        
                        var subdirectories = Directory.GetDirectories(dotNetFolder)
                            .Where(subfolder => 
                            {
                                // Full paths are compared, ignoring case. Both sides come from
                                // Path.Combine on the same temp path, so they match when the entry
                                // is the fixed folder.
                                if (string.Equals(subfolder, fixedExtractFolder, StringComparison.OrdinalIgnoreCase))
                                    return false;
                                
                                string folderName = Path.GetFileName(subfolder);
                                
                                bool isOldLauncherFolder = folderName.IndexOf("Serenity", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                                           !folderName.Equals("Serenity Launcher", StringComparison.OrdinalIgnoreCase) &&
                                                           !folderName.Equals("SerenityLauncher", StringComparison.OrdinalIgnoreCase);
                                
                                bool isBase64LikeFolder = folderName.Length >= 20 && 
                                                          folderName.Length <= 60 &&
                                                          folderName.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=');
                                
                                // Example: 'Serenity_Old' qualifies by its name. A 19-character
                                // name with no 'Serenity' in it does not, and neither does a
                                // 30-character name containing a dot.
                                return isOldLauncherFolder || isBase64LikeFolder;
                            })
                            .ToList();
                        
                        foreach (var subfolder in subdirectories)
                        {
                            try
                            {
                                var dirInfo = new DirectoryInfo(subfolder);
                                
                                // Strictly over one hour since the last write. A subfolder written
                                // 59 minutes ago is kept until a later run.
                                if ((DateTime.Now - dirInfo.LastWriteTime).TotalHours > 1)
                                {
                                    bool seemsInUse = false;
                                    try
                                    {
                                        // Every file is probed, in subfolders too. An empty
                                        // folder counts as not in use.
                                        var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                                        foreach (var file in files)
                                        {
                                            try
                                            {
                                                using (var fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                                {
                                                }
                                            }
                                            catch (IOException)
                                            {
                                                seemsInUse = true;
                                                break;
                                            }
                                        }
                                    }
                                    catch { }
                                    
                                    if (!seemsInUse)
                                    {
                                        Directory.Delete(subfolder, true);
                                        Console.WriteLine($"Cleaned up .NET subfolder: {subfolder}");
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Could not access .NET folder: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during .NET temp folder cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the single folder temp\.NET\SerenityLauncher (no space). This happens only when
        /// it was last written over an hour ago and every file in it, in subfolders too, opens
        /// exclusively. A failure is logged, and the folder stays for a later run.
        /// </summary>
        private void CleanupOldSerenityLauncherFolder()
        {
            try
            {
                string tempPath = Path.GetTempPath();
                string dotNetPath = Path.Combine(tempPath, ".NET");
                string oldFolderWithoutSpace = Path.Combine(dotNetPath, "SerenityLauncher");
                
                if (Directory.Exists(oldFolderWithoutSpace))
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(oldFolderWithoutSpace);
                        
                        if ((DateTime.Now - dirInfo.LastWriteTime).TotalHours > 1)
                        {
                            bool seemsInUse = false;
                            try
                            {
                                var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                                foreach (var file in files)
                                {
                                    try
                                    {
                                        using (var fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                        {
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        seemsInUse = true;
                                        break;
                                    }
                                }
                            }
                            catch { }
                            
                            if (!seemsInUse)
                            {
                                Directory.Delete(oldFolderWithoutSpace, true);
                                Console.WriteLine($"Cleaned up old 'SerenityLauncher' folder (without space): {oldFolderWithoutSpace}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Could not delete old 'SerenityLauncher' folder: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during old folder cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Works in two steps. First, it deletes siblings of the fixed folder in temp\.NET whose
        /// names begin with 'Serenity Launcher' and are at least 5 minutes old. Second, it deletes
        /// name-matched subfolders inside the fixed folder that are over 5 minutes old. Each folder
        /// goes only when no file in it is open elsewhere.
        /// </summary>
        private void CleanupDuplicateExtractionFolders()
        {
            try
            {
                string tempPath = Path.GetTempPath();
                string dotNetPath = Path.Combine(tempPath, ".NET");
                string fixedExtractFolder = Path.Combine(dotNetPath, "Serenity Launcher");
                
                if (!Directory.Exists(dotNetPath))
                    return;
                
                // The wildcard also matches the fixed folder itself, hence the filter. It matches
                // names such as 'Serenity Launcher (1)' or 'Serenity Launcher_old' as well.
                var duplicateFolders = Directory.GetDirectories(dotNetPath, "Serenity Launcher*")
                    .Where(dir => !string.Equals(dir, fixedExtractFolder, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                
                foreach (var folder in duplicateFolders)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(folder);
                        var age = DateTime.Now - dirInfo.LastWriteTime;
                        
                        // At least 5 minutes here, so a folder last written exactly 5 minutes ago
                        // qualifies. The subfolder step below needs strictly more than 5.
                        if (age.TotalMinutes >= 5)
                        {
                            bool seemsInUse = false;
                            try
                            {
                                var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                                foreach (var file in files)
                                {
                                    try
                                    {
                                        using (var fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                        {
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        seemsInUse = true;
                                        break;
                                    }
                                }
                            }
                            catch { }
                            
                            if (!seemsInUse)
                            {
                                Directory.Delete(folder, true);
                                Console.WriteLine($"Cleaned up duplicate 'Serenity Launcher' folder: {folder}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Could not delete duplicate folder {folder}: {ex.Message}");
                    }
                }
                
                // Same name rule and probe of every file as CleanupRandomSubfolders, with '_' and
                // '-' allowed. This pass waits 5 minutes, where the timer waits 2 minutes.
                if (Directory.Exists(fixedExtractFolder))
                {
                    try
                    {
                        var allSubfolders = Directory.GetDirectories(fixedExtractFolder);
                        foreach (var subfolder in allSubfolders)
                        {
                            var folderName = Path.GetFileName(subfolder);
                            // Check if it's a random extraction subfolder
                            if (folderName.Length >= 20 && 
                                folderName.Length <= 60 &&
                                folderName.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=' || c == '_' || c == '-'))
                            {
                                try
                                {
                                    var dirInfo = new DirectoryInfo(subfolder);
                                    var age = DateTime.Now - dirInfo.LastWriteTime;
                                    
                                    if (age.TotalMinutes > 5)
                                    {
                                        bool seemsInUse = false;
                                        try
                                        {
                                            var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                                            foreach (var file in files)
                                            {
                                                try
                                                {
                                                    using (var fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                                    {
                                                    }
                                                }
                                                catch (IOException)
                                                {
                                                    seemsInUse = true;
                                                    break;
                                                }
                                            }
                                        }
                                        catch { }
                                        
                                        if (!seemsInUse)
                                        {
                                            Directory.Delete(subfolder, true);
                                            Console.WriteLine($"Cleaned up random extraction subfolder: {subfolder}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"Could not delete random subfolder {subfolder}: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error cleaning random subfolders in {fixedExtractFolder}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during duplicate folder cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Timer pass, run every 30 seconds. It removes subfolders of the fixed extraction folder
        /// whose names are 20 to 60 characters of letters, digits, '+', '/', '=', '_' or '-', last
        /// written over 2 minutes ago, with no file open elsewhere. Example: a 32-character
        /// subfolder last written 3 minutes ago, with no open files, is removed on the next tick.
        /// At 90 seconds old it is skipped and checked again 30 seconds later. Errors are swallowed
        /// without any log line.
        /// </summary>
        private void CleanupRandomSubfolders()
        {
            try
            {
                string tempPath = Path.GetTempPath();
                string fixedExtractFolder = Path.Combine(tempPath, ".NET", "Serenity Launcher");
                
                // If the fixed folder is missing, for example because the static constructor could
                // not create it, the pass returns without doing anything.
                if (!Directory.Exists(fixedExtractFolder))
                    return;
                
                var allSubfolders = Directory.GetDirectories(fixedExtractFolder);
                foreach (var subfolder in allSubfolders)
                {
                    var folderName = Path.GetFileName(subfolder);
                    if (folderName.Length >= 20 && 
                        folderName.Length <= 60 &&
                        folderName.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=' || c == '_' || c == '-'))
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(subfolder);
                            var age = DateTime.Now - dirInfo.LastWriteTime;
                            
                            if (age.TotalMinutes > 2)
                            {
                                bool seemsInUse = false;
                                try
                                {
                                    // Every file is probed, in subfolders too. An empty folder
                                    // counts as not in use.
                                    var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                                    foreach (var file in files)
                                    {
                                        try
                                        {
                                            using (var fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                            {
                                            }
                                        }
                                        catch (IOException)
                                        {
                                            seemsInUse = true;
                                            break;
                                        }
                                    }
                                }
                                catch { }
                                
                                if (!seemsInUse)
                                {
                                    // The delete is recursive. A failure here, for example from a
                                    // file opened after the probe, falls into the empty catch, and
                                    // the loop goes on to the next subfolder.
                                    Directory.Delete(subfolder, true);
                                    Console.WriteLine($"Periodic cleanup: Removed random subfolder: {subfolder}");
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
