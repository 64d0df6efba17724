using System.Globalization;
using System.Text;
using Launcher.Core.Configuration;

namespace Launcher.Core.Update;

/// <summary>
/// One file of a client folder: its relative path, CRC-32 in hex, size in bytes and, optionally,
/// its SHA-256 in hex.
/// </summary>
public sealed record ManifestEntry(string RelativePath, string Crc, long Size, string? Sha256 = null);

/// <summary>
/// The manifest text holds one line per entry: "crc|size|sha256|relativePath". The path comes
/// last so it may hold any character a file name allows; the SHA-256 field is empty when absent.
/// </summary>
public static class ManifestParser
{
    private const char Separator = '|';

    public static string Serialize(IEnumerable<ManifestEntry> entries, bool includeSha256)
    {
        var builder = new StringBuilder();
        foreach (var entry in entries)
        {
            builder.Append(entry.Crc).Append(Separator)
                .Append(entry.Size.ToString(CultureInfo.InvariantCulture)).Append(Separator)
                .Append(includeSha256 ? entry.Sha256 : null).Append(Separator)
                .Append(entry.RelativePath).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Blank lines are skipped; any other line that does not hold the four fields, a size and a
    /// safe relative path makes the whole manifest invalid.
    /// </summary>
    public static IReadOnlyList<ManifestEntry> Parse(string text)
    {
        var entries = new List<ManifestEntry>();
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(lines[index])) continue;
            var fields = lines[index].TrimEnd('\r').Split([Separator], 4);
            if (fields.Length != 4
                || fields[0].Length == 0
                || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                || !SafePathValidator.IsSafeRelativePath(fields[3]))
            {
                throw new InvalidDataException($"La línea {index + 1} del manifiesto no es válida.");
            }
            entries.Add(new ManifestEntry(fields[3], fields[0], size, fields[2].Length == 0 ? null : fields[2]));
        }
        return entries;
    }
}
