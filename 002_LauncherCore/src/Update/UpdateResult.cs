/*
 * Carries the outcome of an update check: the full manifest, the entries still required with their
 * byte total, a fingerprint and an optional update number. Also supplies a state store that keeps
 * nothing.
 */
using Launcher.Core.Configuration;
namespace Launcher.Core.Update;

public sealed record UpdateCheckResult(
    IReadOnlyList<ManifestEntry> Manifest,
    IReadOnlyList<ManifestEntry> Required,
    long RequiredBytes,
    string ManifestFingerprint,
    long? UpdateNumber = null)
{
    /// <summary>
    /// True whenever at least one entry is still required, whatever RequiredBytes is.
    /// </summary>
    public bool HasUpdates => Required.Count > 0;
}

public sealed class NullUpdateStateStore : IUpdateStateStore
{
    public static NullUpdateStateStore Instance { get; } = new();
    /// <summary>
    /// Every read returns null and every write is discarded, so nothing persists between checks.
    /// </summary>
    public string? ReadCompletedManifestFingerprint() => null;
    public void WriteCompletedManifestFingerprint(string fingerprint) { }
    public long? ReadCompletedUpdateNumber() => null;
    public void WriteCompletedUpdateNumber(long updateNumber) { }
}
