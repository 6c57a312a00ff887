using System.Text.Json;

namespace NodeRunner.Data.Installation.Sources;

/// <summary>Finds the Grand Theft Auto V folder registered in an Epic Games Launcher manifest.</summary>
public static class EpicManifestParser
{
    private const string GameDisplayName = "Grand Theft Auto V";

    /// <summary>Returns the game's InstallLocation when the manifest is for GTA V.</summary>
    public static string? TryGetGameInstallLocation(string manifestJson)
    {
        using JsonDocument doc = JsonDocument.Parse(manifestJson);
        JsonElement root = doc.RootElement;
        if (!root.TryGetProperty("DisplayName", out JsonElement name) ||
            name.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string displayName = name.GetString() ?? "";
        // A prefix match also accepts display names that extend the base title, such as an
        // Enhanced edition.
        if (!displayName.StartsWith(GameDisplayName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Returns null when InstallLocation is missing or not a string.
        return root.TryGetProperty("InstallLocation", out JsonElement loc) &&
            loc.ValueKind == JsonValueKind.String
            ? loc.GetString()
            : null;
    }
}
