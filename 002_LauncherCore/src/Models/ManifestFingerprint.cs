using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Update;

namespace Launcher.Core.Models;

public static class ManifestFingerprint
{
    /// <summary>
    /// SHA-256 of the serialized list: the same entries in the same order give the same hex
    /// string, and any changed path, size or checksum gives another.
    /// </summary>
    public static string Compute(IEnumerable<ManifestEntry> entries) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ManifestParser.Serialize(entries, includeSha256: true))));
}
