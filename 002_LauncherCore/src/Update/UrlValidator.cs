namespace Launcher.Core.Update;

public static class UrlValidator
{
    /// <summary>
    /// Accepts an absolute https URL, and an http one only when legacy http is allowed.
    /// </summary>
    public static bool TryValidate(string? url, bool allowLegacyHttp, out string error)
    {
        error = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
        {
            error = $"'{url}' no es una URL absoluta.";
            return false;
        }
        if (uri.Scheme == Uri.UriSchemeHttps || (allowLegacyHttp && uri.Scheme == Uri.UriSchemeHttp)) return true;
        error = uri.Scheme == Uri.UriSchemeHttp
            ? $"'{url}' usa http; active AllowLegacyHttp o use https."
            : $"'{url}' debe usar https.";
        return false;
    }
}
