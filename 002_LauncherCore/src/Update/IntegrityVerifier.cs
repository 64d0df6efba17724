using Launcher.Core.Configuration;

namespace Launcher.Core.Update;

/// <summary>
/// Checks files under one root against their manifest entries.
/// </summary>
public sealed class IntegrityVerifier
{
    private readonly string _root;

    public IntegrityVerifier(string root)
    {
        _root = Path.GetFullPath(root);
    }

    /// <summary>
    /// The cheap checks run first: a missing file or a wrong size never gets hashed. The SHA-256
    /// is compared only when the entry has one.
    /// </summary>
    public async Task<bool> IsValidAsync(ManifestEntry entry, CancellationToken cancellationToken = default)
    {
        var path = SafePathValidator.ResolveUnderRoot(_root, entry.RelativePath);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != entry.Size) return false;
        var crc = await Crc32.ComputeFileAsync(path, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(crc, entry.Crc, StringComparison.OrdinalIgnoreCase)) return false;
        if (string.IsNullOrEmpty(entry.Sha256)) return true;
        var sha256 = await HashService.ComputeSha256Async(path, cancellationToken).ConfigureAwait(false);
        return string.Equals(sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
