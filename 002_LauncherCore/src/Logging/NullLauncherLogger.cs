/*
 * Implements the logger interface with no effect: each log call completes at once and the
 * diagnostic report is an empty string, for callers that need a logger without file output.
 */
namespace Launcher.Core.Logging;

public sealed class NullLauncherLogger : ILauncherLogger
{
    public Task InfoAsync(string message, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task WarningAsync(string message, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task ErrorAsync(string message, Exception? exception = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<string> CreateDiagnosticReportAsync(CancellationToken cancellationToken = default) => Task.FromResult(string.Empty);
}
