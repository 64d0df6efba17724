/*
 * Writes a JSON document so that the target file is replaced only after the written text has been
 * read back, deserialized and accepted by the caller's validator. The previous file is kept as a
 * .bak copy, which RestoreBackup can copy back over the target.
 */
using System.Text;
using System.Text.Json;

namespace Launcher.Core.Configuration;

public static class AtomicFile
{
    public static async Task SaveJsonAsync<T>(string path, T value, Func<T, ValidationResult> validator, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw new InvalidOperationException("No se pudo resolver la carpeta de destino.");
        Directory.CreateDirectory(directory);
        // The temporary name is hidden, unique per call and placed in the destination folder, so
        // the final File.Move stays within one directory.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        var backupPath = path + ".bak";
        try
        {
            var json = JsonSerializer.Serialize(value, JsonSupport.CreateOptions(true));
            await File.WriteAllTextAsync(tempPath, json + Environment.NewLine, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            // Parsing the file just written, not the in-memory value, checks what the serializer
            // actually produced.
            var parsed = JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(tempPath, cancellationToken).ConfigureAwait(false), JsonSupport.CreateOptions(true))
                ?? throw new InvalidDataException("El JSON temporal no produjo un documento.");
            var validation = validator(parsed);
            if (!validation.IsValid) throw new InvalidDataException(string.Join(Environment.NewLine, validation.Issues));
            if (File.Exists(path)) File.Copy(path, backupPath, overwrite: true);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // This also runs after success, but by then the move has already removed the temporary
            // name.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    public static void RestoreBackup(string path)
    {
        var backupPath = path + ".bak";
        if (!File.Exists(backupPath)) throw new FileNotFoundException("No existe una copia de seguridad para restaurar.", backupPath);
        File.Copy(backupPath, path, overwrite: true);
    }
}
