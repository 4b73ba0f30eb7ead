using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BirthdayReminder;

/// <summary>One game read from a public Choice month page.</summary>
public class ChoiceScanGame
{
    public string Month { get; set; } = "";     // month slug, e.g. "february-2026"
    public string Title { get; set; } = "";
    public string KeyType { get; set; } = "";
    public string? Deadline { get; set; }       // yyyy-MM-dd, when the page gives one
}

/// <summary>One public catalog appearance of a title in a Choice month.</summary>
public class ChoiceCatalogItem
{
    public string Title { get; set; } = "";
    public string NormalizedTitle { get; set; } = "";
    public long? SteamAppId { get; set; }
    public string MonthId { get; set; } = "";   // yyyy-MM
    public string ItemType { get; set; } = "game";
    public List<string>? Aliases { get; set; }
    public string? RedeemDeadline { get; set; } // yyyy-MM-dd

    [JsonIgnore]
    public DateTime? RedeemDeadlineParsed =>
        DateTime.TryParseExact(RedeemDeadline, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : null;
}

/// <summary>The public Choice catalog bundled under data/catalog beside the exe, and month slug helpers.</summary>
public sealed class ChoiceCatalog
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly List<ChoiceCatalogItem> _items;

    private ChoiceCatalog(List<ChoiceCatalogItem> items) => _items = items;

    public static string CatalogDirectory => Path.Combine(AppContext.BaseDirectory, "data", "catalog");

    /// <summary>Every *.json array under data/catalog; an unreadable file is logged and skipped.</summary>
    public static ChoiceCatalog Load()
    {
        var items = new List<ChoiceCatalogItem>();
        if (!Directory.Exists(CatalogDirectory)) return new ChoiceCatalog(items);
        foreach (var file in Directory.EnumerateFiles(CatalogDirectory, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                items.AddRange(JsonSerializer.Deserialize<List<ChoiceCatalogItem>>(File.ReadAllText(file), Options)?
                    .Where(item => item is not null) ?? []);
            }
            catch (Exception ex) { Logger.Log($"Skipping catalog file {Path.GetFileName(file)}: {ex.Message}"); }
        }
        return new ChoiceCatalog(items);
    }

    public IReadOnlyList<ChoiceCatalogItem> PublicItems() => _items;

    /// <summary>The catalog plus each learned game it does not already list for that month.</summary>
    public static List<ChoiceCatalogItem> MergeLearned(IEnumerable<ChoiceCatalogItem> items, IEnumerable<ChoiceScanGame> learnedGames)
    {
        var merged = items.ToList();
        var known = new HashSet<string>(merged.Select(item => item.MonthId + "|" + TitleNormalizer.Normalize(item.Title)), StringComparer.Ordinal);
        foreach (var game in learnedGames)
        {
            var item = new ChoiceCatalogItem
            {
                Title = game.Title,
                NormalizedTitle = TitleNormalizer.Normalize(game.Title),
                MonthId = SlugToMonthId(game.Month),
                ItemType = "game",
                RedeemDeadline = game.Deadline
            };
            if (known.Add(item.MonthId + "|" + item.NormalizedTitle)) merged.Add(item);
        }
        return merged;
    }

    /// <summary>"february-2026" gives "2026-02"; an invalid slug gives "".</summary>
    public static string SlugToMonthId(string slug)
        => TryParseSlug(slug, out var month) ? month.ToString("yyyy-MM", CultureInfo.InvariantCulture) : "";

    /// <summary>"february-2026" gives "February 2026"; an invalid slug is returned unchanged.</summary>
    public static string MonthLabel(string slug)
        => TryParseSlug(slug, out var month) ? month.ToString("MMMM yyyy", CultureInfo.InvariantCulture) : slug;

    public static string MonthUrl(string slug) => "https://www.humblebundle.com/membership/" + slug;

    /// <summary>True when the page embeds an application/json script with a "tpkds" array.</summary>
    public static bool ContentGroupPresent(string html)
    {
        foreach (System.Text.RegularExpressions.Match match in ChoiceHtmlParser.ScriptRx.Matches(html))
        {
            try
            {
                using var doc = JsonDocument.Parse(match.Groups[1].Value);
                if (HasTpkds(doc.RootElement, 0)) return true;
            }
            catch (JsonException) { }
        }
        return false;
    }

    // Searches as deep as ChoiceHtmlParser walks.
    private static bool HasTpkds(JsonElement element, int depth) => depth <= 12 && element.ValueKind switch
    {
        JsonValueKind.Array => element.EnumerateArray().Any(child => HasTpkds(child, depth + 1)),
        JsonValueKind.Object => element.EnumerateObject().Any(property =>
            (property.Name == "tpkds" && property.Value.ValueKind == JsonValueKind.Array) || HasTpkds(property.Value, depth + 1)),
        _ => false
    };

    private static bool TryParseSlug(string? slug, out DateTime month)
        => DateTime.TryParseExact(slug, "MMMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out month);
}
