/*
 * Builds the shared serializer options (camelCase names and enum strings, case-insensitive reads,
 * comments and trailing commas allowed) and deep-copies objects through a JSON round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core.Configuration;

public static class JsonSupport
{
    public static JsonSerializerOptions CreateOptions(bool indented = true) => new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = indented,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Copies only what serializes; a null input serializes to "null", deserializes to null and so
    /// throws.
    /// </summary>
    public static T Clone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, CreateOptions(false)), CreateOptions(false))
        ?? throw new InvalidDataException($"No se pudo clonar {typeof(T).Name}.");
}
