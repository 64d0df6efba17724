/*
 * Loads the launcher's three configuration documents from a data folder, each through one chain:
 * the main file, then (for the layout only) a last-valid copy, then a built-in default. Settings
 * are read first because their ActiveTheme picks the theme folder that holds both theme.json and
 * layout.json. Every failure along the way becomes a text message, and the bundle gathers these as
 * warnings instead of throwing. A broken file therefore degrades to a default rather than stopping
 * startup.
 */
using System.Text.Json;

namespace Launcher.Core.Configuration;

/// <summary>
/// UsedFallback is true when the value came from the last-valid copy or the defaults, and
/// SourcePath stays null for defaults.
/// </summary>
public sealed class ConfigLoadResult<T>
{
    public required T Value { get; init; }
    public bool UsedFallback { get; init; }
    public string? SourcePath { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}

public sealed class ConfigLoader
{
    private readonly JsonSerializerOptions _options = JsonSupport.CreateOptions(true);

    public async Task<LauncherConfigurationBundle> LoadBundleAsync(string dataRoot, CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        var settingsPath = Path.Combine(dataRoot, "launcher.settings.json");
        var settingsResult = await LoadAsync(settingsPath, DefaultDocuments.Settings, ConfigValidator.Validate, cancellationToken: cancellationToken).ConfigureAwait(false);
        warnings.AddRange(settingsResult.Errors);

        // An ActiveTheme that fails the single-segment check is replaced by Default before it is
        // joined into the theme path.
        var activeTheme = SafePathValidator.IsSafeSingleSegment(settingsResult.Value.ActiveTheme) ? settingsResult.Value.ActiveTheme : "Default";
        var themeRoot = Path.Combine(dataRoot, "Themes", activeTheme);
        var themePath = Path.Combine(themeRoot, "theme.json");
        var themeResult = await LoadAsync(themePath, DefaultDocuments.Theme, ConfigValidator.Validate, cancellationToken: cancellationToken).ConfigureAwait(false);
        warnings.AddRange(themeResult.Errors);

        var layoutPath = Path.Combine(themeRoot, "layout.json");
        var lastValidPath = layoutPath + ".last-valid.json";
        // Only the layout gets a migration step and a last-valid copy, whose name is layout.json's
        // path with .last-valid.json appended.
        var layoutResult = await LoadAsync(layoutPath, DefaultDocuments.Layout, ConfigValidator.Validate, LayoutMigrationService.MigrateToCurrent, lastValidPath, cancellationToken).ConfigureAwait(false);
        warnings.AddRange(layoutResult.Errors);

        return new LauncherConfigurationBundle
        {
            DataRoot = Path.GetFullPath(dataRoot),
            ThemeRoot = Path.GetFullPath(themeRoot),
            Settings = settingsResult.Value,
            Theme = themeResult.Value,
            Layout = layoutResult.Value,
            Warnings = warnings
        };
    }

    public async Task<ConfigLoadResult<T>> LoadAsync<T>(
        string path,
        Func<T> fallbackFactory,
        Func<T, ValidationResult> validator,
        Func<string, string>? migrate = null,
        string? lastValidPath = null,
        CancellationToken cancellationToken = default) where T : class
    {
        var errors = new List<string>();
        var main = await TryReadAsync(path, validator, migrate, cancellationToken).ConfigureAwait(false);
        // Errors from the main read are added only when it fails, so a clean load returns an empty
        // list.
        if (main.Value is not null) return new ConfigLoadResult<T> { Value = main.Value, SourcePath = path, Errors = errors };
        errors.AddRange(main.Errors);

        if (lastValidPath is not null && File.Exists(lastValidPath))
        {
            var previous = await TryReadAsync(lastValidPath, validator, migrate, cancellationToken).ConfigureAwait(false);
            if (previous.Value is not null)
            {
                errors.Add($"Se cargó el último diseño válido porque '{path}' contiene errores.");
                return new ConfigLoadResult<T> { Value = previous.Value, UsedFallback = true, SourcePath = lastValidPath, Errors = errors };
            }
            errors.AddRange(previous.Errors);
        }

        // The default is validated too, and an invalid one throws because there is no further
        // fallback to return.
        var defaults = fallbackFactory();
        var validation = validator(defaults);
        if (!validation.IsValid) throw new InvalidDataException("El documento predeterminado interno no es válido: " + string.Join("; ", validation.Issues));
        errors.Add($"Se cargó un documento predeterminado para '{path}'.");
        return new ConfigLoadResult<T> { Value = defaults, UsedFallback = true, Errors = errors };
    }

    private async Task<(T? Value, IReadOnlyList<string> Errors)> TryReadAsync<T>(
        string path,
        Func<T, ValidationResult> validator,
        Func<string, string>? migrate,
        CancellationToken cancellationToken) where T : class
    {
        if (!File.Exists(path)) return (null, [$"No existe el archivo '{path}'."]);
        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            // Migration works on the raw JSON text before deserialization and runs on both the
            // main and the last-valid file.
            if (migrate is not null) json = migrate(json);
            var value = JsonSerializer.Deserialize<T>(json, _options) ?? throw new InvalidDataException("El documento está vacío.");
            var validation = validator(value);
            return validation.IsValid
                ? (value, [])
                : (null, validation.Issues.Select(issue => $"{path} — {issue}").ToArray());
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, data, IO and access errors become messages; other exceptions, including
            // cancellation, propagate to the caller.
            return (null, [$"{path} — {exception.Message}"]);
        }
    }
}
