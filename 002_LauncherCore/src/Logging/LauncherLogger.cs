/*
 * Appends timestamped, level-tagged lines to a per-day log file under a Logs folder, and builds a
 * diagnostic report from environment details plus that file's text. A single-slot semaphore
 * serializes the appends and the report read within one instance. Messages and exception messages
 * pass through Redact before they are written.
 */
using System.Text;

namespace Launcher.Core.Logging;

public sealed class LauncherLogger : ILauncherLogger
{
    private readonly string _logDirectory;
    private readonly string _logPath;
    private readonly string _launcherVersion;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LauncherLogger(string baseDirectory, string launcherVersion)
    {
        _logDirectory = Path.Combine(baseDirectory, "Logs");
        // The date in the file name is taken once here, so one instance keeps writing to the same
        // file for its whole lifetime.
        _logPath = Path.Combine(_logDirectory, $"launcher-{DateTime.Now:yyyyMMdd}.log");
        _launcherVersion = launcherVersion;
    }

    public Task InfoAsync(string message, CancellationToken cancellationToken = default) => WriteAsync("INFO", message, null, cancellationToken);
    public Task WarningAsync(string message, CancellationToken cancellationToken = default) => WriteAsync("WARN", message, null, cancellationToken);
    /// <summary>
    /// Only the exception's type name and redacted message are recorded, not its stack trace or
    /// inner exceptions.
    /// </summary>
    public Task ErrorAsync(string message, Exception? exception = null, CancellationToken cancellationToken = default) => WriteAsync("ERROR", message, exception, cancellationToken);

    public async Task<string> CreateDiagnosticReportAsync(CancellationToken cancellationToken = default)
    {
        var builder = new StringBuilder()
            .AppendLine($"Launcher: {_launcherVersion}")
            .AppendLine($"Windows: {Environment.OSVersion}")
            .AppendLine($".NET: {Environment.Version}")
            .AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}")
            .AppendLine($"64-bit process: {Environment.Is64BitProcess}")
            .AppendLine($"Timestamp UTC: {DateTimeOffset.UtcNow:O}")
            .AppendLine();
        // The read takes the same gate as the appends, so it never opens the file while a line is
        // being written.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing log file leaves the report with the header only.
            if (File.Exists(_logPath)) builder.Append(await File.ReadAllTextAsync(_logPath, cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _gate.Release();
        }
        return builder.ToString();
    }

    private async Task WriteAsync(string level, string message, Exception? exception, CancellationToken cancellationToken)
    {
        var sanitized = Redact(message);
        // The line is built outside the gate, so only the directory check and the file append are
        // serialized.
        var line = $"{DateTimeOffset.Now:O} [{level}] {sanitized}";
        if (exception is not null) line += Environment.NewLine + exception.GetType().Name + ": " + Redact(exception.Message);
        line += Environment.NewLine;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creating the folder on every write recreates it if it is removed while the launcher
            // runs.
            Directory.CreateDirectory(_logDirectory);
            await File.AppendAllTextAsync(_logPath, line, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string Redact(string value)
    {
        // Every occurrence of each key is masked; the search resumes after the inserted mask.
        var keys = new[] { "token=", "password=", "passwd=", "secret=", "apikey=", "api_key=" };
        foreach (var key in keys)
        {
            // Keys match case-insensitively, so TOKEN= is masked as well.
            var index = value.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                var start = index + key.Length;
                // A value ends at the first ampersand, space or line break, or else at the end of
                // the text. For example, user=a&token=abc1&x=1 becomes
                // user=a&token=[REDACTADO]&x=1.
                var end = value.IndexOfAny(['&', ' ', '\r', '\n'], start);
                if (end < 0) end = value.Length;
                value = value[..start] + "[REDACTADO]" + value[end..];
                index = value.IndexOf(key, start + "[REDACTADO]".Length, StringComparison.OrdinalIgnoreCase);
            }
        }
        return value;
    }
}
