/*
 * Stages replacement files in a per-transaction temporary folder and swaps them into an install
 * root, keeping backups so a failed update can be undone. The constructor creates a unique folder
 * that holds a staging subfolder and a backup subfolder. Callers write verified files under
 * StagingRoot and then call ReplaceAsync once per file, which backs up the current target, records
 * it and copies the staged file over it. Commit keeps the new files, while RollbackAsync restores
 * the recorded files in reverse order; either one deletes the temporary folders. Disposing the
 * transaction before either has run triggers a rollback.
 */
using Launcher.Core.Configuration;
using Launcher.Core.Logging;

namespace Launcher.Core.Update;

public sealed class UpdateTransaction : IAsyncDisposable
{
    private readonly string _root;
    private readonly string _transactionRoot;
    private readonly string _backupRoot;
    private readonly ILauncherLogger _logger;
    private readonly List<Replacement> _replacements = new();
    /// <summary>
    /// Set by Commit or by a finished rollback, which turns any later rollback, including the one
    /// run on dispose, into a no-op.
    /// </summary>
    private bool _completed;

    public UpdateTransaction(string root, ILauncherLogger logger)
    {
        _root = Path.GetFullPath(root);
        _logger = logger;
        // The "N" format gives 32 hex digits with no dashes, so each transaction gets its own
        // folder and parallel updates never share staging or backups.
        var id = Guid.NewGuid().ToString("N");
        _transactionRoot = Path.Combine(Path.GetTempPath(), "DrataLix-Launcher", "Updates", id);
        StagingRoot = Path.Combine(_transactionRoot, "staging");
        _backupRoot = Path.Combine(_transactionRoot, "backup");
        Directory.CreateDirectory(StagingRoot);
        Directory.CreateDirectory(_backupRoot);
    }

    public string StagingRoot { get; }

    public string GetStagedFile(string relativePath) => SafePathValidator.ResolveUnderRoot(StagingRoot, relativePath);

    public async Task ReplaceAsync(string stagedFile, string relativePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(stagedFile))
        {
            throw new FileNotFoundException("No existe el archivo verificado en staging.", stagedFile);
        }
        // Both paths go through the validator so a relative path cannot resolve outside the
        // install root or the backup folder; the backup mirrors the target's relative layout.
        var target = SafePathValidator.ResolveUnderRoot(_root, relativePath);
        var backup = SafePathValidator.ResolveUnderRoot(_backupRoot, relativePath);
        var existed = File.Exists(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (existed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(target, backup, overwrite: true);
        }
        // The record is added before the staged copy overwrites the target, so a failure during
        // that copy is still undone by a rollback.
        _replacements.Add(new Replacement(target, backup, existed));
        File.Copy(stagedFile, target, overwrite: true);
        File.Delete(stagedFile);
        await _logger.InfoAsync("Reemplazo verificado: " + relativePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        if (_completed) return;
        // Reverse order takes later replacements off first. Files that existed before are restored
        // from their backups, and files this transaction created are deleted.
        foreach (var replacement in _replacements.AsEnumerable().Reverse())
        {
            if (replacement.Existed && File.Exists(replacement.Backup))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(replacement.Target)!);
                File.Copy(replacement.Backup, replacement.Target, overwrite: true);
            }
            else if (File.Exists(replacement.Target))
            {
                File.Delete(replacement.Target);
            }
        }
        await _logger.WarningAsync("Rollback de actualización completado.", cancellationToken).ConfigureAwait(false);
        _completed = true;
        Cleanup();
    }

    public void Commit()
    {
        _completed = true;
        Cleanup();
    }

    public async ValueTask DisposeAsync()
    {
        if (!_completed)
        {
            await RollbackAsync().ConfigureAwait(false);
        }
    }

    private void Cleanup()
    {
        // Removes this transaction's folder, then deletes its parent and grandparent folders only
        // if they are empty, leaving the folders of other running updates in place.
        TryDeleteDirectory(_transactionRoot);
        var parent = Path.GetDirectoryName(_transactionRoot);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            TryDeleteEmptyDirectory(parent);
            var grandParent = Path.GetDirectoryName(parent);
            if (!string.IsNullOrWhiteSpace(grandParent)) TryDeleteEmptyDirectory(grandParent);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { /* No interrumpir el cierre de una actualización verificada por limpiar temporales. */ }
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path) || Directory.EnumerateFileSystemEntries(path).Any()) return;
            Directory.Delete(path, recursive: false);
        }
        catch { /* Puede haber actualizaciones paralelas; no se debe borrar contenido ajeno. */ }
    }

    private sealed record Replacement(string Target, string Backup, bool Existed);
}
