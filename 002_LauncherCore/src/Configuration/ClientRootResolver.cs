namespace Launcher.Core.Configuration;

/// <summary>
/// Resolves the game client root when the launcher was extracted
/// inside the client folder or one of its nested directories.
/// </summary>
public static class ClientRootResolver
{
    /// <summary>
    /// The search covers the starting folder plus at most this many ancestors.
    /// </summary>
    public const int DefaultMaximumParentLevels = 6;

    /// <summary>
    /// Starts at <paramref name="startingDirectory"/> and walks upwards one level at
    /// a time. The first directory containing <paramref name="gameExecutable"/> wins.
    /// </summary>
    public static string Resolve(string startingDirectory, string gameExecutable, int maximumParentLevels = DefaultMaximumParentLevels)
    {
        if (!Directory.Exists(startingDirectory))
            throw new DirectoryNotFoundException($"No existe la carpeta inicial '{startingDirectory}'.");
        // Rejected before any file lookup, so the executable name cannot point outside a candidate
        // folder.
        if (!SafePathValidator.IsSafeRelativePath(gameExecutable))
            throw new InvalidDataException("El ejecutable del juego debe ser una ruta relativa segura.");
        if (maximumParentLevels < 0) throw new ArgumentOutOfRangeException(nameof(maximumParentLevels));

        var directory = new DirectoryInfo(Path.GetFullPath(startingDirectory));
        var checkedDirectories = new List<string>();
        // Level 0 is the starting folder itself. The loop stops at the filesystem root, where
        // Parent is null.
        for (var level = 0; directory is not null && level <= maximumParentLevels; directory = directory.Parent, level++)
        {
            checkedDirectories.Add(directory.FullName);
            var candidate = SafePathValidator.ResolveUnderRoot(directory.FullName, gameExecutable);
            if (File.Exists(candidate)) return directory.FullName;
        }

        // Lists every checked folder so the user can see where the search looked.
        throw new FileNotFoundException(
            $"No se encontró '{gameExecutable}' en la carpeta seleccionada ni en sus carpetas superiores. " +
            $"Ubicaciones revisadas: {string.Join(" | ", checkedDirectories)}");
    }
}
