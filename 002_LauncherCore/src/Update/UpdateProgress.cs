/*
 * Holds an immutable snapshot of the update state and its counters for reporting; the two
 * percentages are derived from the byte counts.
 */
namespace Launcher.Core.Update;

public sealed record UpdateProgress(
    LauncherUpdateState State,
    string Message,
    string? CurrentFile = null,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long FileBytesReceived = 0,
    long FileBytesTotal = 0,
    long TotalBytesReceived = 0,
    long TotalBytes = 0,
    double BytesPerSecond = 0,
    TimeSpan? EstimatedRemaining = null)
{
    /// <summary>
    /// Gives 0 when the total is unknown or zero; e.g. 50 of 200 bytes gives 25, and the value is
    /// clamped to 0–100.
    /// </summary>
    public int FilePercent => FileBytesTotal > 0 ? (int)Math.Clamp(FileBytesReceived * 100L / FileBytesTotal, 0, 100) : 0;

    public int TotalPercent => TotalBytes > 0 ? (int)Math.Clamp(TotalBytesReceived * 100L / TotalBytes, 0, 100) : 0;
}
