/*
 * Builds month slugs from December 2019 through the current month, then downloads each month's
 * page in order and tallies the outcomes into a ChoiceHarvestResult. A page that is missing or
 * lacks the expected content group counts as not found when its month lies before the current one;
 * otherwise it is recorded as a failure with a reason. Games parsed from good pages are merged by
 * title, ignoring case, so a later slug's game replaces an earlier one with the same title.
 * Cancellation is checked before each month.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace BirthdayReminder;

public static class ChoicePublicHarvester
{
    public static List<string> AllMonthSlugs()
    {
        var slugs = new List<string>();
        // Nejstarší dostupný měsíc je Prosinec 2019, Choice nemá budoucí měsíce.
        DateTime start = new(2019, 12, 1);
        // End is the first day of the current month, so the loop includes it; in March 2024 the
        // list runs from "december-2019" to "march-2024", using lowercased invariant English month
        // names.
        DateTime end = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        string[] names = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
        for (DateTime m = start; m <= end; m = m.AddMonths(1))
            slugs.Add($"{names[m.Month - 1].ToLowerInvariant()}-{m.Year}");
        return slugs;
    }

    public static async Task<ChoiceHarvestResult> Harvest(IReadOnlyList<string> slugs, IProgress<string>? progress,
        CancellationToken ct)
    {
        ChoiceHarvestResult result = new() {AttemptedMonths = slugs.Count};
        // Keyed by title with case-insensitive comparison; the last month that yields a title
        // wins.
        Dictionary<string, ChoiceScanGame> merged = new(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < slugs.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string slug = slugs[i];
            string label = ChoiceCatalog.MonthLabel(slug);
            progress?.Report($"Stahuji Choice {label} ({i + 1}/{slugs.Count})…");

            string? html = await ChoiceMonthScanner.FetchUrl(ChoiceCatalog.MonthUrl(slug), ct);
            if (html == null)
            {
                if (IsHistoricalMonth(slug))
                {
                    result.NotFoundMonths++;
                    result.CheckedMonths.Add(slug);
                }
                else
                {
                    result.Failures.Add(new ChoiceHarvestFailure(label, "s timeoutem nebo chybou sítě"));
                }
                continue;
            }
            if (!ChoiceCatalog.ContentGroupPresent(html))
            {
                if (IsHistoricalMonth(slug))
                {
                    result.NotFoundMonths++;
                    result.CheckedMonths.Add(slug);
                }
                else
                {
                    result.Failures.Add(new ChoiceHarvestFailure(label, "stránka nemá očekávanou strukturu"));
                }
                continue;
            }
            // Only months that pass both checks count as successful and contribute games.
            result.SuccessfulMonths++;
            result.CheckedMonths.Add(slug);
            foreach (ChoiceScanGame g in ChoiceHtmlParser.Extract(html, slug))
                merged[g.Title] = g;
        }

        result.Games.AddRange(merged.Values);
        return result;
    }

    private static bool IsHistoricalMonth(string slug)
    {
        string month = ChoiceCatalog.SlugToMonthId(slug);
        string current = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // Both strings are zero-padded "yyyy-MM", so ordinal order is chronological: "2024-02"
        // before "2024-03" is historical. An empty id is never historical, so its problems become
        // failures.
        return month.Length > 0 && string.CompareOrdinal(month, current) < 0;
    }
}

public sealed class ChoiceHarvestResult
{
    public int AttemptedMonths { get; init; }
    public int SuccessfulMonths { get; set; }
    public int NotFoundMonths { get; set; }
    public List<string> CheckedMonths { get; } = new();
    public List<ChoiceScanGame> Games { get; } = new();
    public List<ChoiceHarvestFailure> Failures { get; } = new();
    /// <summary>
    /// Not-found months do not raise warnings; only failures do.
    /// </summary>
    public bool HasWarnings => Failures.Count > 0;
}

public sealed record ChoiceHarvestFailure(string Month, string Reason);
