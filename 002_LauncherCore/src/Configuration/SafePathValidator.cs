namespace Launcher.Core.Configuration;

/// <summary>
/// Guards every path that comes from settings or a manifest, so none can leave the folder it is
/// resolved under.
/// </summary>
public static class SafePathValidator
{
    private static readonly char[] Separators = ['/', '\\'];
    private static readonly char[] InvalidCharacters = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Both separators count on every platform, so a path that is safe on Windows is judged the
    /// same way elsewhere.
    /// </summary>
    public static bool IsSafeRelativePath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && !Path.IsPathRooted(path)
        && path!.IndexOfAny(Separators) != 0
        && path.IndexOf(':') < 0
        && path.Split(Separators).All(segment => segment != ".." && segment.IndexOfAny(InvalidCharacters) < 0);

    public static bool IsSafeSingleSegment(string? path) => IsSafeRelativePath(path) && path!.IndexOfAny(Separators) < 0;

    public static string ResolveUnderRoot(string root, string relativePath)
    {
        if (!IsSafeRelativePath(relativePath)) throw new InvalidDataException($"La ruta '{relativePath}' no es segura.");
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('\\', '/')));
        // The trailing separator on the root keeps "C:\Game2" from passing as inside "C:\Game".
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"La ruta '{relativePath}' sale de la carpeta '{fullRoot}'.");
        return fullPath;
    }
}
