using Launcher.Core.Configuration;

namespace Launcher.Core.Update;

public sealed record DirectBuildProgress(string RelativePath, int Completed, int Total);

/// <summary>
/// Scans a client folder as UpdatePackageBuilder does, but publishes the files themselves: no
/// archives, only an encrypted update.info that ManifestClient reads back.
/// </summary>
public sealed class DirectUpdateInfoBuilder
{
    public event EventHandler<DirectBuildProgress>? ProgressChanged;

    /// <summary>
    /// The built-in exclusions always apply, the given patterns are added to them, and every
    /// entry carries a SHA-256.
    /// </summary>
    public async Task<IReadOnlyList<ManifestEntry>> BuildAsync(string clientRoot, string infoFile, IEnumerable<string> exclusionPatterns, CancellationToken cancellationToken = default)
    {
        string fullRoot = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(fullRoot)) throw new DirectoryNotFoundException($"No existe la carpeta del cliente '{fullRoot}'.");
        string[] patterns = UpdateFileFilter.DefaultPatterns.Concat(exclusionPatterns).ToArray();
        string[] files = UpdatePackageBuilder.ListFiles(fullRoot, patterns);
        var entries = new List<ManifestEntry>(files.Length);
        for (int index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = await UpdatePackageBuilder.CreateEntryAsync(fullRoot, files[index], includeSha256: true, cancellationToken).ConfigureAwait(false);
            entries.Add(entry);
            ProgressChanged?.Invoke(this, new DirectBuildProgress(entry.RelativePath, index + 1, files.Length));
        }
        // Written only after every file succeeded, so a failed scan leaves the old update.info.
        await File.WriteAllBytesAsync(infoFile, UpdateInfoCipher.Encrypt(ManifestParser.Serialize(entries, includeSha256: true)), cancellationToken).ConfigureAwait(false);
        return entries;
    }
}
