/*
 * Builds a Serilog logger that writes every event passing the chosen minimum level to rolling
 * files in the application's logs directory, while events from sources under "Microsoft" are kept
 * only at Warning or above.
 */
using System.Globalization;
using Serilog;
using Serilog.Events;

namespace ZenmeTor.Infrastructure.Logging;

/// <summary>Builds the application's Serilog logger.</summary>
public static class LoggingConfiguration
{
    /// <summary>File-name prefix for the rolling log files.</summary>
    public const string LogFilePrefix = "zenmetor-";

    /// <summary>
    /// The file sink is set to Verbose, so the level passed here alone decides what reaches the
    /// file.
    /// </summary>
    public static ILogger CreateLogger(AppPaths paths, LogEventLevel minimumLevel = LogEventLevel.Information)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Serilog adds a date to the "zenmetor-.log" name before the extension. A new file starts
        // each day or at 20,971,520 bytes (20 MB), and at most 30 files are kept.
        return new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore.Database.Command", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: Path.Combine(paths.LogsDirectory, LogFilePrefix + ".log"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture,
                fileSizeLimitBytes: 20 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 30)
            .CreateLogger();
    }
}
