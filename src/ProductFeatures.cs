/*
 * Records which optional install components were chosen, read from a JSON options file in the
 * install directory. Load falls back to the core-only set when the file is missing or invalid,
 * logging the invalid case. Parse checks the schema, and the constructor makes the second flag
 * depend on the first.
 */
using System.Text.Json;

namespace BirthdayReminder;

public sealed record ProductFeatures
{
    public const int SchemaVersion = 1;
    public const string FileName = "install-options.json";
    public static ProductFeatures CoreOnly { get; } = new(false, false);
    public bool SteamPublicInstalled { get; }
    public bool HumbleChoiceInstalled { get; }
    public bool HasOptionalComponents => SteamPublicInstalled || HumbleChoiceInstalled;

    public ProductFeatures(bool steamPublicInstalled, bool humbleChoiceInstalled)
    {
        SteamPublicInstalled = steamPublicInstalled;
        // The second component counts only with the first: (false, true) yields both false.
        HumbleChoiceInstalled = steamPublicInstalled && humbleChoiceInstalled;
    }

    public static ProductFeatures Load(string installDirectory)
    {
        string path = Path.Combine(installDirectory, FileName);
        if (!File.Exists(path)) return CoreOnly;
        try { return Parse(File.ReadAllText(path)); }
        catch (Exception ex)
        {
            Logger.Log("Ignoring invalid install-options.json; using core-only UI: " + ex.Message);
            return CoreOnly;
        }
    }

    public static ProductFeatures Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // The root must be an object whose schema is the integer 1; anything else throws, which
        // Load turns into core-only.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("schema", out var schema) ||
            !schema.TryGetInt32(out int version) || version != SchemaVersion)
            throw new InvalidDataException($"Expected schema {SchemaVersion}.");

        // Only a JSON true counts; a missing key, the string "true" or 1 gives false.
        static bool Chosen(JsonElement root, string name) =>
            root.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.True;
        return new ProductFeatures(
            Chosen(document.RootElement, "steam"),
            Chosen(document.RootElement, "choice"));
    }
}
