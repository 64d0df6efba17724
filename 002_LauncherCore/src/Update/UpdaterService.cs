/*
 * Checks an install folder against a remote manifest and applies the files that need replacing.
 * CheckAsync first compares a server-published update number, then a fingerprint of the filtered
 * manifest, with the values in the state store. Only when neither shortcut applies does it hash
 * each local file to build the required list. ApplyAsync takes that result and, for each required
 * file, downloads it (raw or as an archive to extract) into an UpdateTransaction's staging folder,
 * validates it and swaps it in, then commits or rolls back the whole set. Every state change goes
 * through SetProgress, which updates State and raises ProgressChanged.
 */
using System.Net.Http.Headers;
using Launcher.Core.Configuration;
using Launcher.Core.Logging;
using Launcher.Core.Models;
using System.Diagnostics;

namespace Launcher.Core.Update;

public sealed class UpdaterService
{
    private readonly string _root;
    private readonly LauncherSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly ManifestClient _manifestClient;
    private readonly IntegrityVerifier _integrityVerifier;
    private readonly IArchiveExtractor _extractor;
    private readonly ILauncherLogger _logger;
    private readonly IUpdateStateStore _stateStore;

    public UpdaterService(
        string root,
        LauncherSettings settings,
        HttpClient httpClient,
        IArchiveExtractor extractor,
        ILauncherLogger logger,
        IUpdateStateStore? stateStore = null)
    {
        _root = Path.GetFullPath(root);
        _settings = settings;
        _httpClient = httpClient;
        _extractor = extractor;
        _logger = logger;
        // Without a store, the shared null implementation is used, so the rest of the class calls
        // the store without null checks.
        _stateStore = stateStore ?? NullUpdateStateStore.Instance;
        _manifestClient = new ManifestClient(httpClient, settings, logger);
        _integrityVerifier = new IntegrityVerifier(root);
    }

    /// <summary>
    /// Holds the state of the last report passed to SetProgress.
    /// </summary>
    public LauncherUpdateState State { get; private set; }
    public event EventHandler<UpdateProgress>? ProgressChanged;

    /// <summary>
    /// Checks run cheapest first: the update number, then the manifest fingerprint, then a per-file
    /// integrity pass. With forceRepair both shortcuts are skipped and every manifest entry becomes
    /// required.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(bool forceRepair = false, CancellationToken cancellationToken = default)
    {
        SetProgress(new UpdateProgress(forceRepair ? LauncherUpdateState.Repairing : LauncherUpdateState.Checking, forceRepair ? "Preparando reparación…" : "Consultando número de actualización…", null, 0, 0, 0, 0, 0, 0, 0, null));
        try
        {
            var updateNumber = await DownloadUpdateNumberAsync(cancellationToken).ConfigureAwait(false);
            var previousUpdateNumber = _stateStore.ReadCompletedUpdateNumber();
            // Example: stored number 7 and server number 7 or 6 returns at once with empty lists
            // and the saved fingerprint. If the server has no version file (null) or no number is
            // stored, this shortcut is skipped.
            if (!forceRepair && updateNumber.HasValue && previousUpdateNumber.HasValue && updateNumber.Value <= previousUpdateNumber.Value)
            {
                SetProgress(new UpdateProgress(LauncherUpdateState.Ready, $"Actualización #{previousUpdateNumber.Value} instalada. Esperando una nueva.", null, 0, 0, 0, 0, 0, 0, 0, null));
                return new UpdateCheckResult(Array.Empty<ManifestEntry>(), Array.Empty<ManifestEntry>(), 0,
                    _stateStore.ReadCompletedManifestFingerprint() ?? string.Empty, updateNumber);
            }

            SetProgress(new UpdateProgress(forceRepair ? LauncherUpdateState.Repairing : LauncherUpdateState.Checking, "Descargando manifiesto…", null, 0, 0, 0, 0, 0, 0, 0, null));
            var manifestEntries = await _manifestClient.DownloadAsync(cancellationToken).ConfigureAwait(false);
            // Excluded paths are dropped before fingerprinting, so the fingerprint and every later
            // step see the same filtered list.
            IReadOnlyList<ManifestEntry> manifest = manifestEntries.Where(entry => !UpdateFileFilter.IsExcluded(entry.RelativePath, UpdateFileFilter.DefaultPatterns)).ToArray();
            var fingerprint = ManifestFingerprint.Compute(manifest);
            // A matching fingerprint means the last completed update used this exact manifest, so
            // no file is rehashed; the update number is saved so the next check can stop at the
            // first shortcut.
            if (!forceRepair && string.Equals(_stateStore.ReadCompletedManifestFingerprint(), fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                SetProgress(new UpdateProgress(LauncherUpdateState.Ready, "No hay una actualización nueva. El juego está listo.", null, manifest.Count, manifest.Count, 0, 0, 0, 0, 0, null));
                if (updateNumber.HasValue)
                {
                    _stateStore.WriteCompletedUpdateNumber(updateNumber.Value);
                }

                return new UpdateCheckResult(manifest, Array.Empty<ManifestEntry>(), 0, fingerprint, updateNumber);
            }

            var required = new List<ManifestEntry>();
            var totalBytes = manifest.Sum(entry => entry.Size);
            var checkedBytes = 0L;
            for (var i = 0; i < manifest.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = manifest[i];
                SetProgress(new UpdateProgress(forceRepair ? LauncherUpdateState.Repairing : LauncherUpdateState.Checking,
                    "Verificando " + entry.RelativePath, entry.RelativePath, i, manifest.Count, 0, entry.Size, checkedBytes, totalBytes, 0, null));
                // With forceRepair the || short-circuits, so no file is read and every entry is
                // downloaded again.
                if (forceRepair || !await _integrityVerifier.IsValidAsync(entry, cancellationToken).ConfigureAwait(false))
                {
                    required.Add(entry);
                }
                // checkedBytes counts the entries already examined, valid or not, so the progress
                // bar tracks checking work rather than bytes found wrong.
                checkedBytes += entry.Size;
            }
            var requiredState = required.Count > 0 ? LauncherUpdateState.Available : LauncherUpdateState.Ready;
            var message = required.Count > 0
                ? $"{required.Count} archivo(s) requieren actualización."
                : "El juego está actualizado.";
            var currentFileIndex = manifest.Count;
            var totalFiles = manifest.Count;
            SetProgress(new UpdateProgress(requiredState, message, null, totalFiles, currentFileIndex, 0, 0, checkedBytes, totalBytes, 0, null));
            // State is saved only when nothing is required, so a result that still needs applying
            // never marks the update as done.
            if (required.Count == 0)
            {
                _stateStore.WriteCompletedManifestFingerprint(fingerprint);
                if (updateNumber.HasValue)
                {
                    _stateStore.WriteCompletedUpdateNumber(updateNumber.Value);
                }
            }
            // The third value sums the sizes of the required entries; ApplyAsync uses it as the
            // denominator for overall download progress.
            return new UpdateCheckResult(manifest, required, required.Sum(entry => entry.Size), fingerprint, updateNumber);
        }
        catch (OperationCanceledException)
        {
            SetProgress(new UpdateProgress(LauncherUpdateState.Cancelled, "Operación cancelada.", null, 0, 0, 0, 0, 0, 0, 0, null));
            throw;
        }
        catch (HttpRequestException offline)
        {
            SetProgress(new UpdateProgress(LauncherUpdateState.Offline, offline.Message, null, 0, 0, 0, 0, 0, 0, 0, null));
            throw;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("Error durante la verificación.", exception, cancellationToken).ConfigureAwait(false);
            SetProgress(new UpdateProgress(LauncherUpdateState.Error, exception.Message, null, 0, 0, 0, 0, 0, 0, 0, null));
            throw;
        }
    }

    public async Task ApplyAsync(UpdateCheckResult check, CancellationToken cancellationToken = default)
    {
        // A result with nothing to apply only reports Ready; no transaction or temporary folder is
        // created.
        if (!check.HasUpdates)
        {
            SetProgress(new UpdateProgress(LauncherUpdateState.Ready, "El juego está actualizado.", null, 0, 0, 0, 0, 0, 0, 0, null));
            return;
        }

        // await using rolls back on any exit that did not commit; the explicit RollbackAsync calls
        // in the catch blocks run first and mark the transaction done, so disposal adds nothing.
        await using var transaction = new UpdateTransaction(_root, _logger);
        try
        {
            var totalCompleted = 0L;
            for (var index = 0; index < check.Required.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = check.Required[index];
                var directFiles = _settings.Patcher.DirectFiles;
                // In direct mode the download lands on the staged path itself. Otherwise it lands
                // on that path plus ArchiveExtension, and the file is then extracted beside it
                // under the entry's own path.
                var archivePath = directFiles
                    ? transaction.GetStagedFile(entry.RelativePath)
                    : transaction.GetStagedFile(entry.RelativePath + _settings.Patcher.ArchiveExtension);
                Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
                await DownloadArchiveAsync(entry, archivePath, index, check.Required.Count, totalCompleted, check.RequiredBytes, cancellationToken).ConfigureAwait(false);

                var stagedFile = directFiles ? archivePath : transaction.GetStagedFile(entry.RelativePath);
                if (!directFiles)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(stagedFile)!);
                    SetProgress(new UpdateProgress(LauncherUpdateState.Extracting, "Extrayendo " + entry.RelativePath, entry.RelativePath, index, check.Required.Count, 0, 0, totalCompleted, check.RequiredBytes, 0, null));
                    // Only the member named by the entry's file name is taken from the archive,
                    // and the archive is deleted so staging holds just the extracted file.
                    await _extractor.ExtractSingleFileAsync(archivePath, stagedFile, Path.GetFileName(entry.RelativePath), cancellationToken).ConfigureAwait(false);
                    File.Delete(archivePath);
                }

                SetProgress(new UpdateProgress(LauncherUpdateState.Verifying, "Validando " + entry.RelativePath, entry.RelativePath, index, check.Required.Count, 0, 0, totalCompleted, check.RequiredBytes, 0, null));
                // A verifier rooted at the staging folder resolves the entry's relative path to
                // the staged copy, so the file is checked against the manifest before it touches
                // the install.
                var stagedVerifier = new IntegrityVerifier(transaction.StagingRoot);
                if (!await stagedVerifier.IsValidAsync(entry, cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidDataException("El archivo extraído '" + entry.RelativePath + "' no coincide con el manifiesto.");
                }

                await transaction.ReplaceAsync(stagedFile, entry.RelativePath, cancellationToken).ConfigureAwait(false);
                totalCompleted += entry.Size;
            }
            // The optional final pass rechecks every manifest entry under the install root, not
            // only the replaced ones; any mismatch throws and rolls back every replacement.
            if (_settings.Patcher.VerifyAfterUpdate)
            {
                foreach (var entry in check.Manifest)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!await _integrityVerifier.IsValidAsync(entry, cancellationToken).ConfigureAwait(false))
                    {
                        throw new InvalidDataException("La verificación final falló para '" + entry.RelativePath + "'.");
                    }
                }
            }
            // Commit comes before the state is saved, so a state-store failure is only logged and
            // the installed files stay, since a rollback after commit does nothing.
            transaction.Commit();
            try
            {
                _stateStore.WriteCompletedManifestFingerprint(check.ManifestFingerprint);
                if (check.UpdateNumber.HasValue)
                {
                    _stateStore.WriteCompletedUpdateNumber(check.UpdateNumber.Value);
                }
            }
            catch (Exception stateException)
            {
                await _logger.WarningAsync("La actualización se instaló, pero no se pudo guardar su estado: " + stateException.Message, CancellationToken.None).ConfigureAwait(false);
            }
            SetProgress(new UpdateProgress(LauncherUpdateState.Ready, "Actualización verificada. El juego está listo.", null, check.Required.Count, check.Required.Count, 0, 0, check.RequiredBytes, check.RequiredBytes, 0, null));
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None is passed so that a cancelled caller token cannot interrupt
            // restoring the files.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            SetProgress(new UpdateProgress(LauncherUpdateState.Cancelled, "Actualización cancelada y revertida.", null, 0, 0, 0, 0, 0, 0, 0, null));
            throw;
        }
        catch (Exception exception)
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await _logger.ErrorAsync("La actualización falló y fue revertida.", exception, CancellationToken.None).ConfigureAwait(false);
            SetProgress(new UpdateProgress(LauncherUpdateState.Error, exception.Message, null, 0, 0, 0, 0, 0, 0, 0, null));
            throw;
        }
    }


/// <summary>
/// Resolving VersionFileName against ManifestUrl replaces the URL's last path segment, so the
/// version file is read from beside the manifest. A 404 returns null, which makes CheckAsync fall
/// back to the fingerprint check; an unparsable body throws InvalidDataException, which is not
/// retried.
/// </summary>
private async Task<long?> DownloadUpdateNumberAsync(CancellationToken cancellationToken)
{
    var baseUri = new Uri(_settings.ManifestUrl, UriKind.Absolute);
    var versionUri = new Uri(baseUri, Uri.EscapeDataString(_settings.Patcher.VersionFileName));
    Exception? last = null;
    for (var attempt = 0; attempt <= _settings.RetryCount; attempt++)
    {
        try
        {
            var separator = string.IsNullOrEmpty(versionUri.Query) ? "?" : "&";
            // A millisecond-timestamp query and no-cache, no-store headers keep caches from
            // serving a stale number.
            var requestUri = versionUri + separator + "_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _logger.InfoAsync($"Consultando versión: {versionUri}", cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                await _logger.WarningAsync("El servidor todavía no publicó update.version; se usará el control compatible por update.info.", cancellationToken).ConfigureAwait(false);
                return null;
            }
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return UpdateVersionFile.Parse(content);
        }
        catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException or IOException) && !cancellationToken.IsCancellationRequested)
        {
            last = exception;
            if (attempt < _settings.RetryCount)
            {
                // The wait doubles on each attempt: with RetryCount 3 the waits are 300, 600 and
                // 1200 ms, and no wait follows the last of the 4 attempts.
                await Task.Delay(TimeSpan.FromMilliseconds(300 * Math.Pow(2, attempt)), cancellationToken).ConfigureAwait(false);
            }
        }
    }
    // Reached only when every attempt failed; the last error is kept as the inner exception.
    throw new HttpRequestException("No fue posible consultar update.version después de los reintentos.", last);
}


    /// <summary>
    /// Streams one entry into destination and reports progress after each buffer write. Retries
    /// follow the same filter and backoff as DownloadUpdateNumberAsync, and FileMode.Create
    /// truncates any partial file a failed attempt left behind.
    /// </summary>
    private async Task DownloadArchiveAsync(ManifestEntry entry, string destination, int index, int count, long completedBytes, long totalBytes, CancellationToken cancellationToken)
    {
        Exception? last = null;
        for (var attempt = 0; attempt <= _settings.RetryCount; attempt++)
        {
            try
            {
                // In archive mode the server publishes each file as its archive, under the name
                // ApplyAsync saves it as.
                var remotePath = _settings.Patcher.DirectFiles ? entry.RelativePath : entry.RelativePath + _settings.Patcher.ArchiveExtension;
                var uri = BuildDownloadUri(_settings.BaseDownloadUrl, remotePath, _settings.Patcher.CacheBufferVersion);
                await _logger.InfoAsync("Descargando " + uri, cancellationToken).ConfigureAwait(false);
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk rather than buffered in memory.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, _settings.Patcher.BufferSize, FileOptions.SequentialScan);
                var buffer = new byte[_settings.Patcher.BufferSize];
                long current = 0;
                var sw = Stopwatch.StartNew();
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    current += read;
                    // Elapsed time is clamped to at least 1 ms so the division is safe. Example:
                    // 2,000,000 bytes after 1,000 ms gives 2,000,000 B/s, and with Size 6,000,000
                    // the ETA is 2 s.
                    var t = Math.Max(1, sw.ElapsedMilliseconds);
                    var seconds = TimeSpan.FromMilliseconds(t).TotalSeconds;
                    var speed = seconds <= 0 ? 0 : current / seconds;
                    var eta = speed <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((entry.Size - current) / speed);
                    // completedBytes + current gives the overall position across all required
                    // files.
                    SetProgress(new UpdateProgress(LauncherUpdateState.Updating, "Descargando " + entry.RelativePath, entry.RelativePath, index, count, current, entry.Size, completedBytes + current, totalBytes, speed, eta));
                }
                return;
            }
            catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException or IOException) && !cancellationToken.IsCancellationRequested)
            {
                last = exception;
                if (attempt < _settings.RetryCount)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * Math.Pow(2, attempt)), cancellationToken).ConfigureAwait(false);
                }
            }
        }
        throw new HttpRequestException("No fue posible descargar " + entry.RelativePath, last);
    }

    private Uri BuildDownloadUri(string baseUrl, string relativePath, string version)
    {
        // A rejected base URL throws InvalidOperationException, which is outside the retry filter,
        // so the download fails on the first attempt.
        if (!UrlValidator.TryValidate(baseUrl, _settings.Patcher.AllowLegacyHttp, out var error))
        {
            throw new InvalidOperationException("URL base rechazada: " + error);
        }
        // Without a trailing slash, resolving against the base would replace its last segment
        // instead of appending to it.
        var safeBase = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        // Backslashes become slashes and each segment is escaped on its own, so separators stay
        // intact while spaces and reserved characters in names are encoded.
        var path = string.Join('/', relativePath.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        var builder = new UriBuilder(new Uri(new Uri(safeBase, UriKind.Absolute), path))
        {
            // The v query carries CacheBufferVersion, so changing that setting changes every
            // download URL.
            Query = "v=" + Uri.EscapeDataString(version)
        };
        return builder.Uri;
    }

    private void SetProgress(UpdateProgress progress)
    {
        // State is assigned before the handlers run, so a handler that reads State sees the new
        // value; handlers run synchronously on the calling thread.
        State = progress.State;
        ProgressChanged?.Invoke(this, progress);
    }
}
