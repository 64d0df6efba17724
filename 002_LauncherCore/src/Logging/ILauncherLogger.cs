/*
 * Asynchronous logging contract with info, warning and error levels plus a diagnostic report;
 * every call takes an optional cancellation token.
 */
namespace Launcher.Core.Logging;

public interface ILauncherLogger
{
    Task InfoAsync(string message, CancellationToken cancellationToken = default);
    Task WarningAsync(string message, CancellationToken cancellationToken = default);
    Task ErrorAsync(string message, Exception? exception = null, CancellationToken cancellationToken = default);
    Task<string> CreateDiagnosticReportAsync(CancellationToken cancellationToken = default);
}
