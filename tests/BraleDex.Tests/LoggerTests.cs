/*
 * Checks that Logger.FromConfig writes to the configured file only when file logging is enabled.
 * It must write one line per call, each starting with a date-and-time stamp and a bracketed level.
 * An exception's message follows the text after " - ". Each test points the log at a new temporary
 * folder.
 */
namespace BraleDex.Tests;

public class LoggerTests
{
    private const string Timestamp = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} ";

    [Fact]
    public void FromConfig_WritesLevelAndMessageLinesToTheConfiguredFile()
    {
        var logging = Config.Default.Logging;
        logging.File.Enabled = true;
        // The logs subfolder does not exist yet, so the logger must create it.
        logging.File.Path = Path.Combine(TestSupport.NewTempFolder(), "logs", "launcher.log");
        var logger = Logger.FromConfig(logging);

        logger.Info("Launcher started");
        logger.Error("Download failed", new IOException("disk full"));

        var lines = File.ReadAllLines(logging.File.Path);
        Assert.Equal(2, lines.Length);
        Assert.Matches(Timestamp + @"\[INFO\] Launcher started$", lines[0]);
        Assert.Matches(Timestamp + @"\[ERROR\] Download failed - disk full$", lines[1]);
    }

    [Fact]
    public void FromConfig_WritesNothingWhenFileLoggingIsOff()
    {
        var logging = Config.Default.Logging;
        // Enabled is left at its default, which this test expects to be off.
        logging.File.Path = Path.Combine(TestSupport.NewTempFolder(), "launcher.log");

        Logger.FromConfig(logging).Info("Launcher started");

        Assert.False(File.Exists(logging.File.Path));
    }
}
