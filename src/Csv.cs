/*
 * Writes and reads birthday entries as comma-separated text with a header row. Export emits Name,
 * Month, Day, Year and optionally Steam, and quotes fields where needed. Import splits the text
 * into rows of fields, finds columns by header name regardless of case or order, and builds an
 * entry from each row that parses and passes validation. Rows that fail or throw are counted in
 * invalidRows instead of stopping the import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BirthdayReminder;

/// <summary>CSV export/import without a dependency (quoted fields with commas supported).</summary>
public static class Csv
{
    public static string Export(IEnumerable<BirthdayEntry> entries, bool includeSteam = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine(includeSteam ? "Name,Month,Day,Year,Steam" : "Name,Month,Day,Year");
        foreach (var e in entries)
        {
            // A null Year formats as an empty field, so a row can read Ann,3,14, with nothing
            // after the last comma.
            string row = $"{Quote(e.Name)},{e.Month},{e.Day},{e.Year}";
            sb.AppendLine(includeSteam ? row + "," + Quote(e.SteamInput ?? "") : row);
        }
        return sb.ToString();
    }

    public static List<BirthdayEntry> Import(string text, out int invalidRows)
    {
        invalidRows = 0;
        var result = new List<BirthdayEntry>();
        var rows = ParseRows(text);
        if (rows.Count == 0) return result;

        var header = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // IndexOf gives -1 for a missing column; Year and Steam may be absent, but the other three
        // are required.
        int iName = header.IndexOf("name"), iMonth = header.IndexOf("month"), iDay = header.IndexOf("day"), iYear = header.IndexOf("year");
        int iSteam = header.IndexOf("steam");
        if (iName < 0 || iMonth < 0 || iDay < 0)
            throw new FormatException("CSV must have a header row with columns: Name, Month, Day, Year (Year optional).");

        foreach (var row in rows.Skip(1))
        {
            // A blank line comes out of ParseRows as one empty field and is skipped without
            // counting as invalid.
            if (row.Count == 1 && string.IsNullOrWhiteSpace(row[0])) continue;
            try
            {
                // A row too short for a required column, or a non-numeric month or day, throws
                // here and is counted by the catch below.
                string name = row[iName].Trim();
                int month = int.Parse(row[iMonth].Trim());
                int day = int.Parse(row[iDay].Trim());
                int? year = null;
                if (iYear >= 0 && iYear < row.Count && !string.IsNullOrWhiteSpace(row[iYear]))
                    year = int.Parse(row[iYear].Trim());
                if (!Validation.IsValidEntry(name, month, day, year)) { invalidRows++; continue; }
                var entry = new BirthdayEntry { Name = name, Month = month, Day = day, Year = year };
                if (iSteam >= 0 && iSteam < row.Count && !string.IsNullOrWhiteSpace(row[iSteam]))
                    SteamIdentityParser.Apply(entry, row[iSteam]);
                result.Add(entry);
            }
            catch { invalidRows++; }
        }
        return result;
    }

    /// <summary>
    /// Doubles embedded quotes and wraps the field, so a"b is written as "a""b".
    /// </summary>
    private static string Quote(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;

    /// <summary>
    /// Character-level state machine: inside quotes, commas and newlines are literal and a doubled
    /// quote yields one quote. Outside quotes, a comma ends a field, a newline ends a row, and
    /// carriage returns are dropped, so both CRLF and LF line endings work.
    /// </summary>
    private static List<List<string>> ParseRows(string text)
    {
        var rows = new List<List<string>>();
        var field = new StringBuilder();
        var current = new List<string>();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else inQuotes = false;
                }
                else field.Append(c);
            }
            else
            {
                if (c == '"') inQuotes = true;
                else if (c == ',') { current.Add(field.ToString()); field.Clear(); }
                else if (c == '\r') { }
                else if (c == '\n') { current.Add(field.ToString()); field.Clear(); rows.Add(current); current = new List<string>(); }
                else field.Append(c);
            }
        }
        // Flushes the last row when the text has no trailing newline; after a trailing newline
        // nothing is pending, so no empty row is added.
        if (field.Length > 0 || current.Count > 0) { current.Add(field.ToString()); rows.Add(current); }
        return rows;
    }
}
