using System.Text;
using System.Text.Json.Serialization;

namespace BirthdayReminder;

/// <summary>Wishlist appid + name pair from Steam wishlist endpoints.</summary>
public class WishlistItem
{
    [JsonPropertyName("appid")]
    public long AppId { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("type")]
    public int Type { get; set; } // 0 known game, -1 unknown (not keyable anyway)
}

/// <summary>Conservative title normalization for the non-AppID fallback path.</summary>
public static class TitleNormalizer
{
    private static readonly string[] HarmlessSuffixes =
        new[] { " steam key", " steam", " pc", " windows" };

    /// <summary>
    /// Lowercase, audited punctuation/mark removal, case-insensitive "and"/"&amp;",
    /// whitespace collapse, and only a HARMLESS trailing suffix removal. Conservative
    /// means false negatives (a missed suggestion the user can still add manually)
    /// rather than false positives.
    /// </summary>
    public static string Normalize(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Strip trademark-style marks FIRST as literal substrings, before the generic
        // punctuation pass, so "(TM)"/"(R)"/"(C)" are removed regardless of case.
        var s = title.Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase)
                     .Replace("(tm)", "", StringComparison.OrdinalIgnoreCase)
                     .Replace("(r)", "", StringComparison.OrdinalIgnoreCase)
                     .Replace("(c)", "", StringComparison.OrdinalIgnoreCase);
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.Trim().ToLowerInvariant())
        {
            switch (c)
            {
                case '™' or '®' or '©': // TM/R/C glyphs
                case '‘' or '’' or '`' or '\'': // typographic apostrophes
                    // Apostrophes are dropped without a space so "It's" and "Its" normalize alike;
                    // other marks become spaces.
                    break; // remove, do NOT insert a space: "It's" must equal "Its"
                case '&': sb.Append(" and "); break;
                case '–' or '—': sb.Append(' '); break; // dashes remain word separators
                default: sb.Append(char.IsLetterOrDigit(c) ? c : ' '); break;
            }
        }
        // Splitting on spaces and rejoining collapses runs of spaces from removed punctuation,
        // e.g. "a -- b" becomes "a b".
        var collapsed = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Strip ONE trailing harmless suffix (" steam key" etc.), never an "edition"/DLC word.
        foreach (var suffix in HarmlessSuffixes)
        {
            // The length guard keeps at least three characters before the suffix, so a title that
            // is only "pc" or "steam" is never emptied.
            if (collapsed.EndsWith(suffix, StringComparison.Ordinal) && collapsed.Length > suffix.Length + 2)
            {
                // Only the first matching suffix is removed, so "foo pc steam" loses " steam" but
                // keeps " pc".
                collapsed = collapsed[..^suffix.Length].TrimEnd();
                break;
            }
        }
        return collapsed;
    }
}

public sealed class MatchResult
{
    public ChoiceCatalogItem CatalogItem { get; init; } = new();
    public WishlistItem Wishlist { get; init; } = new();
    public MatchKind Kind { get; init; }
    /// <summary>Short human-readable reason, e.g. "Exact Steam AppID match".</summary>
    public string Explanation { get; init; } = "";
}

/// <summary>
/// Compares catalog games against a fetched Steam wishlist, by AppID first, then by
/// normalized title, then by public catalog alias.
/// </summary>
public sealed class MatchEngine
{
    public List<MatchResult> Match(IEnumerable<ChoiceCatalogItem> catalogItems, IEnumerable<WishlistItem> wishlistItems)
    {
        var wishlist = wishlistItems.ToList();
        // Grouped first so a duplicate appid keeps its first entry instead of making ToDictionary throw.
        var byAppId = wishlist
            .Where(w => w.AppId > 0)
            .GroupBy(w => w.AppId)
            .ToDictionary(g => g.Key, g => g.First());
        // Only Type 0 entries are keyed by title; placeholder rows named "Steam item N" are never
        // title-matched.
        var byNormalizedTitle = wishlist
            .Where(w => w.Type == 0 && !string.IsNullOrWhiteSpace(w.Name))
            .Select(w => (Key: TitleNormalizer.Normalize(w.Name), Item: w))
            .Where(x => x.Key.Length > 0)
            .GroupBy(x => x.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Item, StringComparer.Ordinal);

        var results = new List<MatchResult>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Only items whose ItemType is "game" are matched; other catalog entries are skipped.
        foreach (var catalogItem in catalogItems.Where(i => string.Equals(i.ItemType, "game", StringComparison.OrdinalIgnoreCase)))
        {
            WishlistItem? match = null;
            MatchKind kind = MatchKind.ExactNormalizedTitle;
            string reason = "Exact title match";

            // AppID wins over title and alias; a title or alias is tried only when the catalog
            // item has no AppID or that AppID is absent from the wishlist.
            if (catalogItem.SteamAppId is { } appId && byAppId.TryGetValue(appId, out var byId))
            {
                match = byId;
                kind = MatchKind.ExactAppId;
                reason = "Exact Steam AppID match";
            }
            else
            {
                // A stored NormalizedTitle is normalized again, so a catalog value written by
                // other rules still compares on the same key.
                var normalized = string.IsNullOrWhiteSpace(catalogItem.NormalizedTitle)
                    ? TitleNormalizer.Normalize(catalogItem.Title)
                    : TitleNormalizer.Normalize(catalogItem.NormalizedTitle);
                if (normalized.Length > 0 && byNormalizedTitle.TryGetValue(normalized, out var byTitle))
                    match = byTitle;
                else
                    foreach (var alias in catalogItem.Aliases ?? new List<string>())
                    {
                        var key = TitleNormalizer.Normalize(alias);
                        if (key.Length > 0 && byNormalizedTitle.TryGetValue(key, out var byAlias))
                        {
                            match = byAlias;
                            kind = MatchKind.PublicCatalogAlias;
                            reason = "Exact public catalog alias match";
                            break;
                        }
                    }
            }
            if (match is not null)
            {
                // The identity uses the normalized catalog title plus the matched AppID, so the
                // same game listed twice in one month produces one result.
                var identity = $"{catalogItem.MonthId}|{TitleNormalizer.Normalize(catalogItem.Title)}|{match.AppId}";
                if (seen.Add(identity))
                    results.Add(new MatchResult { CatalogItem = catalogItem, Wishlist = match, Kind = kind, Explanation = reason });
            }
        }
        // Sorted by wishlist name, then newest month first, assuming MonthId strings sort
        // chronologically under ordinal comparison.
        return results
            .OrderBy(r => r.Wishlist.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(r => r.CatalogItem.MonthId, StringComparer.Ordinal)
            .ToList();
    }
}
