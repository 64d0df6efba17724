/*
 * Exercises the generator side. DirectUpdateInfoBuilder writes update.info into the client folder,
 * and a ManifestClient over FolderHandler reads it back, so the round trip uses the launcher's own
 * download, decrypt and parse path. The remaining tests cover exclusion patterns and the
 * update.version counter.
 */
using System.Text;
using Launcher.Core.Logging;
using Launcher.Core.Update;

namespace Launcher.Core.Tests;

public sealed class GeneratorTests
{
    /// <summary>
    /// Progress events are collected in the order raised, so the tests can check their counts and
    /// sequence.
    /// </summary>
    private static async Task<(IReadOnlyList<ManifestEntry> Entries, List<DirectBuildProgress> Progress)> BuildAsync(TempFolder client, params string[] exclusions)
    {
        var builder = new DirectUpdateInfoBuilder();
        var progress = new List<DirectBuildProgress>();
        builder.ProgressChanged += (_, value) => progress.Add(value);
        var entries = await builder.BuildAsync(client.Path, Path.Combine(client.Path, "update.info"), exclusions);
        return (entries, progress);
    }

    private static Task<IReadOnlyList<ManifestEntry>> ReadBackAsync(TempFolder client) =>
        new ManifestClient(new HttpClient(new FolderHandler(client.Path)), TestSettings.Create(), new NullLauncherLogger()).DownloadAsync();

    [Fact]
    public async Task BuiltUpdateInfoIsReadBackByTheLauncher()
    {
        using var client = new TempFolder();
        client.Write("Main.exe", "main");
        client.Write("Data/Sub/b.bin", "bee");
        client.Write("a.log", "excluded by a built-in pattern");
        client.Write("Skip/x.txt", "excluded by the extra pattern");

        var (entries, progress) = await BuildAsync(client, "Skip");

        // update.info is written after the listing, so it never appears among the entries.
        // Separators are normalized because the platform may return backslashes.
        Assert.Equal(["Data/Sub/b.bin", "Main.exe"], entries.Select(entry => entry.RelativePath.Replace('\\', '/')));
        Assert.All(entries, entry => Assert.NotNull(entry.Sha256));
        // Record equality compares path, CRC, size and SHA-256, so the read-back list must match
        // the built list field for field.
        Assert.Equal(entries, await ReadBackAsync(client));
        // There is one event per file, with Completed counting 1 then 2 and Total fixed at 2.
        Assert.Equal([1, 2], progress.Select(value => value.Completed));
        Assert.All(progress, value => Assert.Equal(2, value.Total));
    }

    [Fact]
    public async Task UpdateInfoIsEncryptedAndADamagedOneIsRefused()
    {
        using var client = new TempFolder();
        client.Write("Main.exe", "main");
        await BuildAsync(client);
        var infoFile = Path.Combine(client.Path, "update.info");
        var bytes = File.ReadAllBytes(infoFile);
        // The plain file name does not appear in the raw bytes, which shows the manifest is
        // encrypted.
        Assert.DoesNotContain("Main.exe", Encoding.UTF8.GetString(bytes));

        // Flipping one bit in the body breaks the HMAC tag, so Decrypt throws before any
        // decryption.
        bytes[bytes.Length / 2] ^= 0x01;
        File.WriteAllBytes(infoFile, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadBackAsync(client));
        // This 13-byte plain-text manifest is shorter than the 64-byte minimum of IV, one block
        // and tag, so it is refused as incomplete.
        File.WriteAllText(infoFile, "1|1||Main.exe");
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadBackAsync(client));
    }

    [Fact]
    public void FileFilterMatchesSegmentsPathsAndWildcards()
    {
        // Covers a bare segment, a path from the root, an extension wildcard and a
        // single-character wildcard.
        string[] patterns = ["Logs", "Data/Local", "*.tmp", "save?.dat"];
        Assert.True(UpdateFileFilter.IsExcluded("a/Logs/b.txt", patterns));
        Assert.True(UpdateFileFilter.IsExcluded("/Data/Local/", patterns));
        Assert.True(UpdateFileFilter.IsExcluded("Data/Local/x/y.dat", patterns));
        // "Data/Local" matches only at the start of the path, not deeper down.
        Assert.False(UpdateFileFilter.IsExcluded("Other/Data/Local/y.dat", patterns));
        Assert.True(UpdateFileFilter.IsExcluded("deep/x.TMP", patterns));
        Assert.True(UpdateFileFilter.IsExcluded("save1.dat", patterns));
        // '?' stands for exactly one character, so "save10" does not match "save?".
        Assert.False(UpdateFileFilter.IsExcluded("save10.dat", patterns));
        // A bare segment must match a whole segment, not a prefix such as "Logsheet".
        Assert.False(UpdateFileFilter.IsExcluded("Logsheet.txt", patterns));

        // Comments and blank items are dropped, items split on ';' and line breaks and are
        // trimmed, and the later "skip" is dropped as a case-insensitive duplicate.
        Assert.Equal(["Skip", "*.bak", "a b"], UpdateFileFilter.ParsePatterns("# comment\r\n Skip ;*.bak\n\nskip; a b "));
    }

    [Fact]
    public async Task VersionFileStartsAtOneAndRefusesBadContent()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "update.version");
        // A missing file starts the counter at 1.
        Assert.Equal(1, await UpdateVersionFile.IncrementAsync(path));
        Assert.Equal(2, await UpdateVersionFile.IncrementAsync(path));
        Assert.Equal("2", folder.Read("update.version").Trim());

        File.WriteAllText(path, "-3");
        // Negative content throws and leaves the file as it was.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateVersionFile.IncrementAsync(path));
        Assert.Equal("-3", folder.Read("update.version"));
        Assert.Throws<InvalidDataException>(() => UpdateVersionFile.Parse("0"));
    }
}
