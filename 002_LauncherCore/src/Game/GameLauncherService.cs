/*
 * Starts the configured game executable with the configured arguments, using the game root as the
 * working directory, and logs the launch first.
 */
using System.Diagnostics;
using Launcher.Core.Configuration;
using Launcher.Core.Logging;

namespace Launcher.Core.Game;

public sealed class GameLauncherService
{
    private readonly string _gameRoot;
    private readonly LauncherSettings _settings;
    private readonly ILauncherLogger _logger;

    public GameLauncherService(string gameRoot, LauncherSettings settings, ILauncherLogger logger)
    {
        _gameRoot = Path.GetFullPath(gameRoot);
        _settings = settings;
        _logger = logger;
    }

    public async Task<Process> StartAsync(CancellationToken cancellationToken = default)
    {
        // The executable path from settings is resolved against the root fixed in the constructor,
        // and a missing file is reported before anything is logged.
        var executable = SafePathValidator.ResolveUnderRoot(_gameRoot, _settings.GameExecutable);
        if (!File.Exists(executable)) throw new FileNotFoundException($"No se encontró el ejecutable configurado '{_settings.GameExecutable}'.", executable);
        await _logger.InfoAsync("Iniciando juego: " + _settings.GameExecutable, cancellationToken).ConfigureAwait(false);
        var info = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = _settings.GameArguments,
            WorkingDirectory = _gameRoot,
            UseShellExecute = true
        };
        // With shell execution, Process.Start can return null instead of a process; that case
        // becomes an exception, so callers always receive a process.
        return Process.Start(info) ?? throw new InvalidOperationException("Windows no devolvió un proceso al iniciar el juego.");
    }
}
