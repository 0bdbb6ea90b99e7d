using System.Collections.Concurrent;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;

/// <summary>
/// A thin wrapper around NLog's ILogger that exposes the
/// SelsaTix surface used elsewhere in the bridge.
///
/// The logger uses an application-specific "GarroVio\Logs" directory and
/// keeps three 5 MiB files.
/// </summary>
public class SelsaTix
{
    /// <summary>
    /// These limits are the ones used by the startup retention pass, and the file target is given
    /// the same 5 MiB and 3-archive values so both agree.
    /// </summary>
    private const int MaxFileSizeBytes = 5 * 1024 * 1024;
    private const int MaxArchiveFiles = 3;
    /// <summary>
    /// Messages longer than 65,536 characters are cut before reaching NLog, which keeps one call
    /// from filling most of a log file.
    /// </summary>
    private const int MaxMessageCharacters = 64 * 1024;

    // Singleton
    private static readonly Lazy<SelsaTix> _shared = new Lazy<SelsaTix>(() => new SelsaTix());
    public static SelsaTix Shared => _shared.Value;

    private readonly ILogger _logger;

    private SelsaTix()
    {
        var config = new LoggingConfiguration();

        var logDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)!;
        logDir = Path.Combine(logDir, "GarroVio", "Logs");
        Directory.CreateDirectory(logDir);
        var logFile = Path.Combine(logDir, "bridge.log");
        // Retention runs before the file target is created, so old archives are pruned and
        // oversized files shortened before NLog opens the log.
        LogFileRetention.Enforce(logFile, MaxFileSizeBytes, MaxArchiveFiles);

        var fileTarget = new FileTarget("file")
        {
            FileName = logFile,
            Layout = "${longdate} [${uppercase:${level}}] [${callsite:fileName=true}:${callsite-linenumber}]: ${message}",
            ArchiveAboveSize = MaxFileSizeBytes,
            MaxArchiveFiles = SelsaTix.MaxArchiveFiles,
        };

        var consoleTarget = new ConsoleTarget("console")
        {
            Layout = "${longdate} [${uppercase:${level}}] [${callsite:fileName=true}:${callsite-linenumber}]: ${message}",
        };

        config.AddTarget(fileTarget);
        config.AddTarget(consoleTarget);

        var minimumLevel = ResolveMinimumLogLevel();
        // Both targets share one threshold, so the console and the file always receive the same
        // levels.
        config.AddRule(minimumLevel, LogLevel.Fatal, fileTarget);
        config.AddRule(minimumLevel, LogLevel.Fatal, consoleTarget);

        LogManager.Configuration = config;
        _logger = LogManager.GetCurrentClassLogger();
    }

    private static LogLevel ResolveMinimumLogLevel()
    {
        // An explicit level takes precedence over the debug flag; an unrecognised value falls back
        // to Info rather than failing.
        var explicitLevel = Environment.GetEnvironmentVariable("AQUA_BRIDGE_LOG_LEVEL")?.Trim();
        if (!string.IsNullOrEmpty(explicitLevel))
        {
            // "notice" and "critical" are mapped onto NLog's Info and Fatal, matching the Notice
            // and Critical methods below.
            return explicitLevel.ToLowerInvariant() switch
            {
                "trace" => LogLevel.Trace,
                "debug" => LogLevel.Debug,
                "info" => LogLevel.Info,
                "notice" => LogLevel.Info,
                "warn" => LogLevel.Warn,
                "warning" => LogLevel.Warn,
                "error" => LogLevel.Error,
                "fatal" => LogLevel.Fatal,
                "critical" => LogLevel.Fatal,
                _ => LogLevel.Info,
            };
        }

        // Only "1", "true", "yes" or "on" in any case enable Debug; any other value, or none,
        // leaves Info.
        var debug = Environment.GetEnvironmentVariable("AQUA_BRIDGE_DEBUG")?.Trim().ToLowerInvariant();
        var verboseDebug = debug is "1" or "true" or "yes" or "on";
        return verboseDebug ? LogLevel.Debug : LogLevel.Info;
    }

    public void Debug(string message) => _logger.Debug(BoundMessage(message));
    public void Info(string message) => _logger.Info(BoundMessage(message));
    public void Notice(string message) => _logger.Info(BoundMessage(message));
    public void Warning(string message) => _logger.Warn(BoundMessage(message));
    public void Error(string message) => _logger.Error(BoundMessage(message));
    public void Critical(string message) => _logger.Fatal(BoundMessage(message));

    /// <summary>
    /// Items are joined with single spaces, so the params overloads log e.g. ("count", 3) as "count
    /// 3".
    /// </summary>
    public void Debug(params object[] items) => Debug(string.Join(" ", items));
    public void Info(params object[] items) => Info(string.Join(" ", items));
    public void Notice(params object[] items) => Notice(string.Join(" ", items));
    public void Warning(params object[] items) => Warning(string.Join(" ", items));
    public void Error(params object[] items) => Error(string.Join(" ", items));
    public void Critical(params object[] items) => Critical(string.Join(" ", items));

    private static string BoundMessage(string message)
    {
        return message.Length <= MaxMessageCharacters
            ? message
            : message.Substring(0, MaxMessageCharacters) + " ...[truncated]";
    }
}

internal static class LogFileRetention
{
    internal static void Enforce(string logPath, int maximumFileSize, int maximumArchiveFiles)
    {
        var directoryPath = Path.GetDirectoryName(logPath);
        List<string> archives;
        try
        {
            // Archives are newest first by write time, so Skip deletes the oldest ones beyond the
            // allowed count.
            archives = Directory.GetFiles(directoryPath)
                .Where(path => IsArchive(path, logPath))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();
        }
        catch (Exception error)
        {
            // Retention problems go to stderr because the logger is not configured yet at this
            // point.
            Console.Error.WriteLine($"Failed to discover log archives in {directoryPath}: {error.Message}");
            return;
        }

        // Each file is handled separately through Try, so one locked or missing file does not stop
        // the rest.
        foreach (var path in archives.Skip(maximumArchiveFiles))
        {
            Try(() => File.Delete(path), path);
        }

        foreach (var path in new[] { logPath }.Concat(archives.Take(maximumArchiveFiles)))
        {
            Try(() => TrimToRecentBytes(path, maximumFileSize), path);
        }
    }

    private static bool IsArchive(string path, string logPath)
    {
        if (string.Equals(path, logPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fileName = Path.GetFileName(path);
        var baseName = Path.GetFileNameWithoutExtension(logPath);
        var extension = Path.GetExtension(logPath);
        var prefix = baseName + ".";
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The part between "bridge." and ".log" must be a plain non-negative integer with no sign,
        // spaces or leading zeros, e.g. "bridge.2.log" matches but "bridge.02.log" does not.
        var index = fileName[prefix.Length..^extension.Length];
        return int.TryParse(
            index,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number)
            && index == number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void TrimToRecentBytes(string path, int maximumFileSize)
    {
        if (!File.Exists(path))
        {
            return;
        }

        byte[] preserved;
        using (var stream = new FileStream(
                   path,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            // Files at or under the limit are left alone; larger ones keep only their last
            // maximumFileSize bytes, the newest entries.
            if (stream.Length <= maximumFileSize)
            {
                return;
            }

            preserved = new byte[maximumFileSize];
            // The read stream is closed before the rewrite so WriteAllBytes can open the same file
            // for writing.
            stream.Seek(-maximumFileSize, SeekOrigin.End);
            stream.ReadExactly(preserved);
        }

        File.WriteAllBytes(path, preserved);
    }

    private static void Try(Action action, string path)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"Failed to enforce log retention for {path}: {error.Message}");
        }
    }
}
