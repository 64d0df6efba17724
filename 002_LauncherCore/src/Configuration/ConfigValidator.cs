/*
 * Three Validate overloads check the settings, a theme and a layout. Each builds a fresh
 * ValidationResult, adds one path-keyed message for each failed check and returns it without
 * throwing, so every problem in a document is reported together. Path and URL rules come from
 * SafePathValidator and UrlValidator. Theme and layout colours share CheckColor.
 */
using System.Text.RegularExpressions;
using Launcher.Core.Update;

namespace Launcher.Core.Configuration;

/// <summary>
/// Checks only what would break a later step: the updater, the game start, the theme folder and
/// the layout editor.
/// </summary>
public static class ConfigValidator
{
    /// <summary>
    /// Exactly eight hex digits after '#', in either case. "#FF102030" passes, while "#102030" (six
    /// digits) and "FF102030" (no hash) fail.
    /// </summary>
    private static readonly Regex ColorPattern = new("^#[0-9A-Fa-f]{8}$", RegexOptions.CultureInvariant);

    public static ValidationResult Validate(LauncherSettings settings)
    {
        var result = new ValidationResult();
        // A rooted path, a drive colon or a ".." segment fails here, so the game start can only
        // resolve under the client folder.
        if (!SafePathValidator.IsSafeRelativePath(settings.GameExecutable))
            result.Add("gameExecutable", "El ejecutable del juego debe ser una ruta relativa segura.");
        // One AllowLegacyHttp flag governs both URLs. ManifestClient repeats this check before
        // each download.
        if (!UrlValidator.TryValidate(settings.ManifestUrl, settings.Patcher.AllowLegacyHttp, out var manifestError))
            result.Add("manifestUrl", manifestError);
        if (!UrlValidator.TryValidate(settings.BaseDownloadUrl, settings.Patcher.AllowLegacyHttp, out var downloadError))
            result.Add("baseDownloadUrl", downloadError);
        // RetryCount 0 is allowed: in ManifestClient it means a single attempt with no retry.
        if (settings.RequestTimeoutSeconds <= 0) result.Add("requestTimeoutSeconds", "El tiempo de espera debe ser mayor que cero.");
        if (settings.RetryCount < 0) result.Add("retryCount", "La cantidad de reintentos no puede ser negativa.");
        if (settings.Patcher.BufferSize <= 0) result.Add("patcher.bufferSize", "El tamaño del búfer debe ser mayor que cero.");
        // "Default" passes. "../Otro" and "Themes/Default" fail, because the theme name must be a
        // single folder under Themes.
        if (!SafePathValidator.IsSafeSingleSegment(settings.ActiveTheme))
            result.Add("activeTheme", "El tema activo debe ser un único nombre de carpeta seguro.");
        return result;
    }

    public static ValidationResult Validate(ThemeDocument theme)
    {
        var result = new ValidationResult();
        // Keys are prefixed, so a bad entry is reported as "colors.<key>".
        foreach (var color in theme.Colors) CheckColor(result, "colors." + color.Key, color.Value);
        CheckColor(result, "borders.color", theme.Borders.Color);
        CheckColor(result, "borders.shadowColor", theme.Borders.ShadowColor);
        return result;
    }

    public static ValidationResult Validate(LayoutDocument layout)
    {
        var result = new ValidationResult();
        if (layout.SchemaVersion != 1) result.Add("schemaVersion", "La versión de esquema del diseño debe ser 1.");
        if (layout.Canvas.Width <= 0 || layout.Canvas.Height <= 0) result.Add("canvas", "El lienzo debe tener ancho y alto mayores que cero.");
        // Ids are compared ignoring case, so "Play" and "play" clash and the later element is the
        // one reported, with its index.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < layout.Elements.Count; index++)
        {
            var element = layout.Elements[index];
            var path = $"elements[{index}]";
            // A blank id is never added to the set, so several blank ids each get the missing-id
            // message rather than a duplicate one.
            if (string.IsNullOrWhiteSpace(element.Id)) result.Add(path + ".id", "Cada elemento necesita un id.");
            else if (!ids.Add(element.Id)) result.Add(path + ".id", $"El id '{element.Id}' está repetido.");
            // All three colours are checked on every element, whatever its type, and a null colour
            // counts as invalid.
            CheckColor(result, path + ".color", element.Color);
            CheckColor(result, path + ".backgroundColor", element.BackgroundColor);
            CheckColor(result, path + ".iconColor", element.IconColor);
        }
        return result;
    }

    private static void CheckColor(ValidationResult result, string path, string? color)
    {
        // Null fails like a malformed value, and the message then shows empty quotes.
        if (color is null || !ColorPattern.IsMatch(color)) result.Add(path, $"El color '{color}' debe tener el formato #AARRGGBB.");
    }
}
