/*
 * Both hashers read the file through OpenRead and return uppercase hex. IntegrityVerifier uses the
 * CRC as its cheaper check and the SHA-256 only when an entry carries one.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace Launcher.Core.Update;

public static class Crc32
{
    /// <summary>
    /// The file's CRC-32 as eight uppercase hex digits.
    /// </summary>
    public static async Task<string> ComputeFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var crc = new System.IO.Hashing.Crc32();
        using (var stream = HashService.OpenRead(path))
        {
            await crc.AppendAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        // X8 pads with zeros, so a CRC of 0x1F becomes "0000001F" and the result always has eight
        // digits.
        return crc.GetCurrentHashAsUInt32().ToString("X8", CultureInfo.InvariantCulture);
    }
}

public static class HashService
{
    /// <summary>
    /// The file's SHA-256 as uppercase hex.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        using var stream = OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// FileShare.Read lets other readers open the file meanwhile but refuses writers; the stream
    /// buffer is 81920 bytes.
    /// </summary>
    internal static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
}
