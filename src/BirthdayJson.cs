/*
 * Converts birthday entries to and from indented JSON. Export either serializes whole entries or
 * projects them to a private type holding only id, name, date parts and creation time, which
 * leaves the Steam-related fields out. Import drops null rows and rows failing validation and
 * reports how many it dropped. It then normalizes the remaining entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BirthdayReminder;

/// <summary>Deterministic interchange JSON, without machine-local data.</summary>
public static class BirthdayJson
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Serialized in place of BirthdayEntry when Steam data is excluded; its properties fix the
    /// JSON shape of such exports.
    /// </summary>
    private sealed class CoreBirthdayEntry
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public int Month { get; init; }
        public int Day { get; init; }
        public int? Year { get; init; }
        public DateTime CreatedAt { get; init; }
    }

    public static string Export(IEnumerable<BirthdayEntry> entries, bool includeSteam)
    {
        if (includeSteam)
            return JsonSerializer.Serialize(entries.ToList(), Options);

        var core = entries.Select(entry => new CoreBirthdayEntry
        {
            Id = entry.Id,
            Name = entry.Name,
            Month = entry.Month,
            Day = entry.Day,
            Year = entry.Year,
            CreatedAt = entry.CreatedAt,
        }).ToList();
        return JsonSerializer.Serialize(core, Options);
    }

    public static void NormalizeImported(IEnumerable<BirthdayEntry> entries, bool includeSteam)
    {
        foreach (var entry in entries)
        {
            entry.Name = entry.Name.Trim();
            // The input is kept before the Steam fields are cleared, so derived values from the
            // file are discarded and rebuilt from the input only when includeSteam is set.
            string? steamInput = entry.SteamInput;
            entry.SteamInput = null;
            entry.SteamId64 = null;
            entry.SteamVanity = null;
            entry.SteamStatus = null;
            entry.WishlistCheckedAt = null;
            if (includeSteam && !string.IsNullOrWhiteSpace(steamInput))
                SteamIdentityParser.Apply(entry, steamInput);
        }
    }

    public static List<BirthdayEntry> Import(string text, bool includeSteam, out int invalidRows)
    {
        var entries = JsonSerializer.Deserialize<List<BirthdayEntry>>(text) ?? new List<BirthdayEntry>();
        // The name is checked trimmed here but is trimmed on the entry only in NormalizeImported.
        var valid = entries.Where(entry => entry != null
            && Validation.IsValidEntry(entry.Name?.Trim() ?? "", entry.Month, entry.Day, entry.Year)).ToList();
        invalidRows = entries.Count - valid.Count;
        NormalizeImported(valid, includeSteam);
        return valid;
    }
}
