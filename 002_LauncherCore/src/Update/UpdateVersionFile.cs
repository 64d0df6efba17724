/*
 * Reads and increments a counter file that must hold one positive whole number.
 */
using System.Text;

namespace Launcher.Core.Update;

public static class UpdateVersionFile
{
    public const string DefaultFileName = "update.version";

    public static long Parse(string? content)
    {
        // After trimming, NumberStyles.None accepts digits only: "42\n" gives 42, while null, "0",
        // "+5" and "1,000" all throw.
        if (!long.TryParse(content?.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 1)
        {
            throw new InvalidDataException("update.version debe contener únicamente un número entero mayor que cero.");
        }
        return value;
    }

    public static async Task<long> IncrementAsync(string path, CancellationToken cancellationToken = default)
    {
        var current = File.Exists(path) ? Parse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)) : 0;
        var next = checked(current + 1);
        // A missing file counts as 0, so the first call writes 1. The value goes to a .tmp sibling
        // first and is then moved over the target, so a failed write leaves the old file intact.
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, next.ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
        return next;
    }
}
