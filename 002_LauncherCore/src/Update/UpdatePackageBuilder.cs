/*
 * Builds an update package from a source folder. It lists the files that are not excluded, in a
 * sorted order, and makes a manifest entry for each one with its CRC, its size and an optional
 * SHA-256. Each file is then archived to "<relative path>.rar" under the output folder.
 * ProgressChanged is raised after each archive is created, and the manifest file is written last.
 * The shorter BuildAsync overload passes an empty exclusion list.
 */
using Launcher.Core.Configuration;
namespace Launcher.Core.Update;

/// <summary>
/// Completed counts finished files starting at 1, so the last event has Completed equal to Total.
/// </summary>
public sealed record BuildProgress(string RelativePath, int Completed, int Total);

public sealed class UpdatePackageBuilder
{
    public event EventHandler<BuildProgress>? ProgressChanged;

    public async Task<IReadOnlyList<ManifestEntry>> BuildAsync(string sourceRoot, string outputRoot, IArchivePackager packager, bool includeSha256, CancellationToken cancellationToken = default) =>
        await BuildAsync(
            sourceRoot,
            outputRoot,
            packager,
            includeSha256,
            Array.Empty<string>(),
            cancellationToken).ConfigureAwait(false);

    public async Task<IReadOnlyList<ManifestEntry>> BuildAsync(string sourceRoot, string outputRoot, IArchivePackager packager, bool includeSha256, IReadOnlyCollection<string> exclusionPatterns, CancellationToken cancellationToken = default)
    {
        // A trailing separator is added so the check below compares whole folder names: "C:\src\"
        // is not a prefix of "C:\src2\".
        string fullSource = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullOutput = Path.GetFullPath(outputRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(fullSource)) throw new DirectoryNotFoundException($"No existe la carpeta origen '{fullSource}'.");
        // An output folder inside the source is rejected so generated archives can never be picked
        // up as source files.
        if (fullOutput.StartsWith(fullSource, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La salida no puede estar dentro de la carpeta origen.");
        Directory.CreateDirectory(fullOutput);
        // All files are listed before any work starts, so Total is fixed and entries come out in
        // case-insensitive path order.
        string[] files = ListFiles(fullSource, exclusionPatterns);
        var entries = new List<ManifestEntry>(files.Length);
        for (int index = 0; index < files.Length; index++)
        {
            // Cancellation is checked once per file, and the hashing and packaging calls also
            // receive the token.
            cancellationToken.ThrowIfCancellationRequested();
            string file = files[index];
            var entry = await CreateEntryAsync(fullSource, file, includeSha256, cancellationToken).ConfigureAwait(false);
            string relative = entry.RelativePath;
            entries.Add(entry);
            // The artifact keeps the source layout, e.g. "Data\a.pak" becomes "Data\a.pak.rar"
            // under the output root.
            string artifact = SafePathValidator.ResolveUnderRoot(fullOutput, relative + ".rar");
            Directory.CreateDirectory(Path.GetDirectoryName(artifact)!);
            await packager.CreateArchiveAsync(file, artifact, cancellationToken).ConfigureAwait(false);
            ProgressChanged?.Invoke(this, new BuildProgress(relative, index + 1, files.Length));
        }
        // The manifest is written only after every file has been archived, so a failure or
        // cancellation part-way does not rewrite it.
        await File.WriteAllTextAsync(SafePathValidator.ResolveUnderRoot(fullOutput, "ListaPatch.txt"), ManifestParser.Serialize(entries, includeSha256), cancellationToken).ConfigureAwait(false);
        return entries;
    }

    /// <summary>
    /// Exclusion is tested on the path relative to the source root, so slash patterns anchor at
    /// that root.
    /// </summary>
    internal static string[] ListFiles(string fullSource, IEnumerable<string> exclusionPatterns) =>
        Directory.EnumerateFiles(fullSource, "*", SearchOption.AllDirectories)
            .Where(path => !UpdateFileFilter.IsExcluded(Path.GetRelativePath(fullSource, path), exclusionPatterns)).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();

    internal static async Task<ManifestEntry> CreateEntryAsync(string fullSource, string file, bool includeSha256, CancellationToken cancellationToken)
    {
        string relative = Path.GetRelativePath(fullSource, file);
        // Any file whose relative path fails IsSafeRelativePath aborts the whole build.
        if (!SafePathValidator.IsSafeRelativePath(relative)) throw new InvalidDataException($"La ruta '{relative}' no es segura.");
        var info = new FileInfo(file);
        string crc = await Crc32.ComputeFileAsync(file, cancellationToken).ConfigureAwait(false);
        // With includeSha256 false, the hash is null and only the CRC and the size describe the
        // file.
        string? hash = includeSha256
            ? await HashService.ComputeSha256Async(file, cancellationToken).ConfigureAwait(false)
            : null;
        return new ManifestEntry(relative, crc, info.Length, hash);
    }
}
