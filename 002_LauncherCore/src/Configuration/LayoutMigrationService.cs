using System.Text.Json;
using System.Text.Json.Nodes;

namespace Launcher.Core.Configuration;

public static class LayoutMigrationService
{
    /// <summary>
    /// Returns layout JSON at schema version 1. Throws InvalidDataException when the root is not an
    /// object, the version is not an integer or the version is greater than 1.
    /// </summary>
    public static string MigrateToCurrent(string json)
    {
        var root = JsonNode.Parse(
            json,
            new JsonNodeOptions { PropertyNameCaseInsensitive = true },
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip })
            as JsonObject ?? throw new InvalidDataException("El layout debe ser un objeto JSON.");

        // A missing schemaVersion counts as 0, meaning an old file. Lookups are case-insensitive,
        // so "SchemaVersion" also matches. A value that is not an integer ("1", 1.5) is invalid
        // data instead of falling back to 0, so the loader falls back like for any bad file.
        var versionNode = root["schemaVersion"];
        int version = 0;
        if (versionNode is not null && !(versionNode is JsonValue versionValue && versionValue.TryGetValue(out version)))
            throw new InvalidDataException("El layout debe indicar schemaVersion como número entero.");
        // Files from a newer schema are rejected rather than partly read, so unknown fields are
        // never silently lost.
        if (version > 1)
            throw new InvalidDataException($"El layout usa schemaVersion {version}, más nuevo que la versión admitida 1.");

        // Only version 0 needs upgrading. A version-1 file passes through unchanged apart from
        // reformatting.
        if (version == 0)
        {
            root["schemaVersion"] = 1;
            root["theme"] ??= "Default";
            // Only missing or null canvas and elements are filled in, so existing values in an old
            // file are kept. The canvas is serialized with the same camelCase options used for
            // reading.
            root["canvas"] ??= JsonSerializer.SerializeToNode(DefaultDocuments.Layout().Canvas, JsonSupport.CreateOptions(false));
            root["elements"] ??= new JsonArray();
        }
        // The output is always indented camelCase JSON, whatever formatting the input had.
        return root.ToJsonString(JsonSupport.CreateOptions());
    }
}
