namespace Launcher.Core.Update;

/// <summary>
/// Idle is the state of a service that has not checked or applied anything yet.
/// </summary>
public enum LauncherUpdateState
{
    Idle,
    Checking,
    Repairing,
    Available,
    Updating,
    Extracting,
    Verifying,
    Ready,
    Offline,
    Cancelled,
    Error
}

/// <summary>
/// Remembers the last completed update so a later check can stop early.
/// </summary>
public interface IUpdateStateStore
{
    string? ReadCompletedManifestFingerprint();
    void WriteCompletedManifestFingerprint(string fingerprint);
    long? ReadCompletedUpdateNumber();
    void WriteCompletedUpdateNumber(long updateNumber);
}

/// <summary>
/// Packs one file into one archive; the library's caller supplies the implementation.
/// </summary>
public interface IArchivePackager
{
    Task CreateArchiveAsync(string sourceFile, string archivePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Unpacks the named entry of an archive to a file; the library's caller supplies the
/// implementation.
/// </summary>
public interface IArchiveExtractor
{
    Task ExtractSingleFileAsync(string archivePath, string destinationFile, string entryName, CancellationToken cancellationToken = default);
}
