/*
 * Decides whether a relative path should be left out of an update by matching it against wildcard
 * patterns, ignoring case. A pattern that contains a slash is matched against the whole path and
 * everything beneath it. A pattern without one is matched against each path segment, so a bare
 * name excludes that name at any depth. ParsePatterns turns free text into the pattern list that
 * IsExcluded takes.
 */
namespace Launcher.Core.Update;

public static class UpdateFileFilter
{
    public static IReadOnlyList<string> DefaultPatterns { get; } =
    [
        "Logs", ".launcher-tmp", ".launcher-backup", "Update-*",
        "Launcher.exe", "Launcher.Configurator.exe", "Launcher.Designer.exe", "Launcher.UpdateBuilder.exe", "UpdateBuilder.exe", "DrataLix.UpdateInfoGenerator.exe",
        "unrar.dll", "unrarX.dll",
        "update.info", "update.version", "LEEME-HOSTING.txt", ".ht*", "cgi-bin", "php.ini",
        "Data/Local/Launcher", "*.log", "*.tmp", "Thumbs.db", "desktop.ini"
    ];

    public static bool IsExcluded(string relativePath, IEnumerable<string> patterns)
    {
        // Both separator kinds become '/' and outer slashes are dropped, so Windows and Unix paths
        // compare alike.
        string normalized = Normalize(relativePath).Trim('/');
        // An empty or root-only path is never excluded.
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        string[] segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawPattern in patterns ?? [])
        {
            string pattern = Normalize(rawPattern.Trim()).Trim('/');
            // Blank and '#' entries are skipped here as well, so raw lists that were not passed
            // through ParsePatterns still work.
            if (string.IsNullOrWhiteSpace(pattern) || pattern.StartsWith('#')) continue;
            if (pattern.Contains('/'))
            {
                if (WildcardMatch(normalized, pattern) || WildcardMatch(normalized, pattern + "/*")) return true;
            }
            else if (segments.Any(segment => WildcardMatch(segment, pattern))) return true;
        }
        return false;
    }

    /// <summary>
    /// Splits on CR, LF or ';', trims, drops blanks and '#' comments, and keeps the first of any
    /// duplicates that differ only by case.
    /// </summary>
    public static IReadOnlyList<string> ParsePatterns(string text) =>
        (text ?? string.Empty).Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries).Select(pattern => pattern.Trim()).Where(pattern => !string.IsNullOrWhiteSpace(pattern) && !pattern.StartsWith('#')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static bool WildcardMatch(string value, string pattern)
    {
        // Only '*' and '?' act as wildcards and the match is anchored at both ends, e.g.
        // "Update-*" matches "update-2" but not "MyUpdate-2".
        string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    private static string Normalize(string path) => path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
}
