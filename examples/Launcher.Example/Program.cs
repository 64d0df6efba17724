using System.IO.Compression;
using Launcher.Core.Configuration;
using Launcher.Core.Logging;
using Launcher.Core.Update;

// Usage: Launcher.Example <data folder> [folder inside the client]
// Loads the settings bundle, finds the client folder, then checks and applies the update,
// printing every progress message.
var dataRoot = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
var startFolder = args.Length > 1 ? args[1] : dataRoot;
var bundle = await new ConfigLoader().LoadBundleAsync(dataRoot);
foreach (var warning in bundle.Warnings) Console.WriteLine("Aviso: " + warning);

try
{
    var clientRoot = ClientRootResolver.Resolve(startFolder, bundle.Settings.GameExecutable);
    Console.WriteLine("Cliente: " + clientRoot);
    var logger = new LauncherLogger(dataRoot, bundle.Settings.Version);
    using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(bundle.Settings.RequestTimeoutSeconds) };
    var updater = new UpdaterService(clientRoot, bundle.Settings, httpClient, new ZipArchiveExtractor(), logger);
    updater.ProgressChanged += (_, progress) => Console.WriteLine($"[{progress.State}] {progress.Message} ({progress.TotalPercent}%)");
    var check = await updater.CheckAsync();
    await updater.ApplyAsync(check);
    return 0;
}
catch (Exception exception)
{
    Console.WriteLine("Error: " + exception.Message);
    return 1;
}

/// <summary>
/// The example's own extractor for archive mode (Patcher.DirectFiles false): each archive is a
/// zip file holding the one file under its name.
/// </summary>
internal sealed class ZipArchiveExtractor : IArchiveExtractor
{
    public Task ExtractSingleFileAsync(string archivePath, string destinationFile, string entryName, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var entry = archive.GetEntry(entryName) ?? throw new InvalidDataException($"'{archivePath}' no contiene '{entryName}'.");
        entry.ExtractToFile(destinationFile, overwrite: true);
        return Task.CompletedTask;
    }
}
