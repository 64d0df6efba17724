using Launcher.Core.Configuration;
using Launcher.Core.Logging;
using Launcher.Core.Models;
using Launcher.Core.Update;

namespace Launcher.Core.Tests;

public sealed class UpdaterTests
{
    private static async Task<IReadOnlyList<ManifestEntry>> PublishAsync(TempFolder server, bool withVersion = true)
    {
        // The manifest is built from the served folder itself, so its hashes match the files.
        var entries = await new DirectUpdateInfoBuilder().BuildAsync(server.Path, Path.Combine(server.Path, "update.info"), []);
        // The first increment gives update number 1, which the store holds after applying.
        if (withVersion) await UpdateVersionFile.IncrementAsync(Path.Combine(server.Path, "update.version"));
        return entries;
    }

    private static UpdaterService Updater(TempFolder client, HttpMessageHandler handler, LauncherSettings? settings = null, IUpdateStateStore? store = null) =>
        new(client.Path, settings ?? TestSettings.Create(), new HttpClient(handler), new ZipArchives(), new NullLauncherLogger(), store);

    [Fact]
    public async Task CheckFindsChangedAndMissingFilesAndApplyReplacesThem()
    {
        using var server = new TempFolder();
        using var client = new TempFolder();
        server.Write("Main.exe", "main v2");
        server.Write("Data/b.bin", "bee");
        server.Write("same.txt", "same");
        await PublishAsync(server);
        client.Write("Main.exe", "main v1");
        client.Write("same.txt", "same");
        var store = new MemoryStateStore();
        var updater = Updater(client, new FolderHandler(server.Path), store: store);

        var check = await updater.CheckAsync();
        // same.txt already matches and is left out, and the paths come in ordinal order.
        Assert.Equal(["Data/b.bin", "Main.exe"], check.Required.Select(entry => entry.RelativePath));
        Assert.Equal(LauncherUpdateState.Available, updater.State);

        await updater.ApplyAsync(check);
        Assert.Equal("main v2", client.Read("Main.exe"));
        Assert.Equal("bee", client.Read("Data/b.bin"));
        Assert.Equal(LauncherUpdateState.Ready, updater.State);
        Assert.Equal(1, store.UpdateNumber);

        // Clearing the number makes the check read the manifest, and the files now match it.
        store.UpdateNumber = null;
        Assert.False((await updater.CheckAsync()).HasUpdates);
    }

    [Fact]
    public async Task ADownloadCutOffMidBodyIsRetried()
    {
        using var server = new TempFolder();
        using var client = new TempFolder();
        server.Write("Main.exe", "main v2");
        await PublishAsync(server);
        var settings = TestSettings.Create();
        // One retry is enough because only the first body is cut off.
        settings.RetryCount = 1;
        var updater = Updater(client, new DropFirstBodyHandler(server.Path, "Main.exe"), settings);

        await updater.ApplyAsync(await updater.CheckAsync());

        Assert.Equal("main v2", client.Read("Main.exe"));
    }

    /// <summary>
    /// Serves the folder, but the first body of the named file breaks off after a few bytes, as a
    /// dropped connection does.
    /// </summary>
    private sealed class DropFirstBodyHandler(string folder, string fileName) : DelegatingHandler(new FolderHandler(folder))
    {
        private bool _dropped;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the first request for the named file is broken, and every later request passes
            // through.
            if (_dropped || !request.RequestUri!.AbsolutePath.EndsWith(fileName)) return base.SendAsync(request, cancellationToken);
            _dropped = true;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StreamContent(new CutOffStream()) });
        }
    }

    private sealed class CutOffStream() : MemoryStream("main"u8.ToArray())
    {
        /// <summary>
        /// The first read returns all four bytes and the next read throws, so the body ends early
        /// as a prefix of "main v2".
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Position == 0 ? await base.ReadAsync(buffer, cancellationToken) : throw new IOException("Conexión interrumpida.");
    }

    [Fact]
    public async Task ALaterBadDownloadRollsBackTheFilesAlreadyReplaced()
    {
        using var server = new TempFolder();
        using var client = new TempFolder();
        server.Write("a.txt", "new a");
        server.Write("b.txt", "new b");
        await PublishAsync(server);
        // Rewriting b.txt after publishing makes its hash differ from the manifest.
        server.Write("b.txt", "tampered after publishing");
        client.Write("a.txt", "old a");
        var updater = Updater(client, new FolderHandler(server.Path));

        var check = await updater.CheckAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(check));

        Assert.Equal("old a", client.Read("a.txt"));
        // b.txt did not exist before, so rolling back removes it.
        Assert.False(File.Exists(Path.Combine(client.Path, "b.txt")));
        Assert.Equal(LauncherUpdateState.Error, updater.State);
    }

    [Fact]
    public async Task AStoredUpdateNumberNotLowerThanTheServerStopsBeforeTheManifest()
    {
        using var server = new TempFolder();
        using var client = new TempFolder();
        server.Write("Main.exe", "main");
        await PublishAsync(server);
        var handler = new FolderHandler(server.Path);

        // The stored number 1 equals the server's 1, so the manifest is never fetched.
        var check = await Updater(client, handler, store: new MemoryStateStore { UpdateNumber = 1 }).CheckAsync();

        Assert.False(check.HasUpdates);
        Assert.Equal(["update.version"], handler.Requested);
    }

    [Fact]
    public async Task WithoutUpdateVersionTheFingerprintDecides()
    {
        using var server = new TempFolder();
        using var client = new TempFolder();
        server.Write("Main.exe", "main");
        var entries = await PublishAsync(server, withVersion: false);
        // The store claims the published manifest was already applied.
        var store = new MemoryStateStore { Fingerprint = ManifestFingerprint.Compute(entries) };
        var handler = new FolderHandler(server.Path);

        var check = await Updater(client, handler, store: store).CheckAsync();
        Assert.False(check.HasUpdates);
        // With no update.version on the server, no number is stored.
        Assert.Null(store.UpdateNumber);
        Assert.Contains("update.info", handler.Requested);

        // New content changes the manifest fingerprint, so an update is found again.
        server.Write("Main.exe", "main v2");
        await PublishAsync(server, withVersion: false);
        Assert.True((await Updater(client, handler, store: store).CheckAsync()).HasUpdates);
    }

    [Fact]
    public async Task ArchiveModeDownloadsThePackagesTheBuilderPublished()
    {
        using var source = new TempFolder();
        using var output = new TempFolder();
        using var client = new TempFolder();
        source.Write("Main.exe", "main");
        source.Write("Data/b.bin", "bee");
        var archives = new ZipArchives();
        var builder = new UpdatePackageBuilder();

        var entries = await builder.BuildAsync(source.Path, output.Path, archives, includeSha256: true);
        // The manifest written by the builder parses back to the same entries it returned.
        Assert.Equal(entries, ManifestParser.Parse(output.Read("ListaPatch.txt")));
        Assert.True(File.Exists(Path.Combine(output.Path, "Data", "b.bin.rar")));
        // An output folder inside the source folder is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildAsync(source.Path, Path.Combine(source.Path, "out"), archives, true));

        await new DirectUpdateInfoBuilder().BuildAsync(source.Path, Path.Combine(output.Path, "update.info"), []);
        var settings = TestSettings.Create();
        // Archive mode downloads the packages from the output folder instead of the plain files.
        settings.Patcher.DirectFiles = false;
        var updater = Updater(client, new FolderHandler(output.Path), settings);
        await updater.ApplyAsync(await updater.CheckAsync());

        Assert.Equal("main", client.Read("Main.exe"));
        Assert.Equal("bee", client.Read("Data/b.bin"));
    }

    [Fact]
    public async Task AnHttpUrlIsRefusedUnlessLegacyHttpIsAllowed()
    {
        using var server = new TempFolder();
        using var client = new TempFolder();
        server.Write("Main.exe", "main");
        await PublishAsync(server, withVersion: false);
        var settings = TestSettings.Create();
        settings.ManifestUrl = settings.ManifestUrl.Replace("https:", "http:");
        settings.BaseDownloadUrl = settings.BaseDownloadUrl.Replace("https:", "http:");
        var updater = Updater(client, new FolderHandler(server.Path), settings);

        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync());
        Assert.Equal(LauncherUpdateState.Error, updater.State);
        Assert.False(ConfigValidator.Validate(settings).IsValid);

        // The updater reads the shared settings object on each call, so the same instance now
        // succeeds.
        settings.Patcher.AllowLegacyHttp = true;
        Assert.True(ConfigValidator.Validate(settings).IsValid);
        await updater.ApplyAsync(await updater.CheckAsync());
        Assert.Equal("main", client.Read("Main.exe"));
    }
}
