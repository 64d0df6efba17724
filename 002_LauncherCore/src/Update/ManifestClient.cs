/*
 * Fetches the encrypted update.info with a cache-busting query and no-cache headers, then decrypts
 * it with UpdateInfoCipher and parses it with ManifestParser. The URL is checked first, before any
 * request is made. Network errors and timeouts are retried with exponential backoff. Caller
 * cancellation and bad data end the call at once.
 */
using System.Net.Http.Headers;
using Launcher.Core.Configuration;
using Launcher.Core.Logging;

namespace Launcher.Core.Update;

/// <summary>
/// Downloads update.info from ManifestUrl, decrypts it and parses the entries.
/// </summary>
public sealed class ManifestClient
{
    private readonly HttpClient _httpClient;
    private readonly LauncherSettings _settings;
    private readonly ILauncherLogger _logger;

    public ManifestClient(HttpClient httpClient, LauncherSettings settings, ILauncherLogger logger)
    {
        _httpClient = httpClient;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Network failures are retried RetryCount times with the same backoff as update.version; a
    /// file that does not decrypt or parse throws InvalidDataException at once.
    /// </summary>
    public async Task<IReadOnlyList<ManifestEntry>> DownloadAsync(CancellationToken cancellationToken = default)
    {
        // A rejected URL throws InvalidOperationException with no request and no retry.
        if (!UrlValidator.TryValidate(_settings.ManifestUrl, _settings.Patcher.AllowLegacyHttp, out var error))
        {
            throw new InvalidOperationException("URL del manifiesto rechazada: " + error);
        }
        Exception? last = null;
        // The loop makes RetryCount + 1 attempts: RetryCount 2 gives attempts 0, 1 and 2.
        for (var attempt = 0; attempt <= _settings.RetryCount; attempt++)
        {
            try
            {
                var separator = string.IsNullOrEmpty(new Uri(_settings.ManifestUrl).Query) ? "?" : "&";
                // The timestamp keeps intermediate caches from returning an old manifest.
                var requestUri = _settings.ManifestUrl + separator + "_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                await _logger.InfoAsync("Descargando manifiesto: " + _settings.ManifestUrl, cancellationToken).ConfigureAwait(false);
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which the catch filter below
                // retries.
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                // Decryption and parse failures throw InvalidDataException, which the filter does
                // not catch, so they escape on the first attempt.
                return ManifestParser.Parse(UpdateInfoCipher.Decrypt(content));
            }
            catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException or IOException) && !cancellationToken.IsCancellationRequested)
            {
                // Only the latest failure is kept, and it becomes the inner exception of the final
                // error.
                last = exception;
                // No delay follows the last attempt.
                if (attempt < _settings.RetryCount)
                {
                    // The wait doubles each time: 300 ms after attempt 0, 600 ms after attempt 1,
                    // 1200 ms after attempt 2.
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * Math.Pow(2, attempt)), cancellationToken).ConfigureAwait(false);
                }
            }
        }
        // Reached only when every attempt failed with a retryable error.
        throw new HttpRequestException("No fue posible descargar el manifiesto después de los reintentos.", last);
    }
}
