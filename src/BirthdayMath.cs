using System.Globalization;

namespace BirthdayReminder;

/// <summary>Date rules for birthdays: occurrences, ages, duplicate keys and display.</summary>
public static class BirthdayMath
{
    /// <summary>The birthday in the given year; 29 February falls on 1 March in a non-leap year.</summary>
    public static DateTime EffectiveDateInYear(BirthdayEntry entry, int year)
        => entry.Month == 2 && entry.Day == 29 && !DateTime.IsLeapYear(year)
            ? new DateTime(year, 3, 1)
            : new DateTime(year, entry.Month, entry.Day);

    /// <summary>This year's date unless it has passed, else next year's.</summary>
    public static DateTime NextOccurrence(BirthdayEntry entry, DateTime today)
    {
        var date = EffectiveDateInYear(entry, today.Year);
        return date < today.Date ? EffectiveDateInYear(entry, today.Year + 1) : date;
    }

    public static int DaysUntil(BirthdayEntry entry, DateTime today)
        => (NextOccurrence(entry, today) - today.Date).Days;

    public static bool IsToday(BirthdayEntry entry, DateTime today)
        => EffectiveDateInYear(entry, today.Year) == today.Date;

    /// <summary>The age reached in that year; null without a birth year.</summary>
    public static int? TurnsAge(BirthdayEntry entry, int year) => year - entry.Year;

    /// <summary>The age on that day; null without a birth year.</summary>
    public static int? CurrentAge(BirthdayEntry entry, DateTime today)
    {
        if (entry.Year is not int born) return null;
        int age = today.Year - born;
        return today.Date < EffectiveDateInYear(entry, today.Year) ? age - 1 : age;
    }

    /// <summary>Trimmed lower-case name with month and day, e.g. "alice|04|07".</summary>
    public static string DuplicateKey(string name, int month, int day)
        => $"{name.Trim().ToLowerInvariant()}|{month:D2}|{day:D2}";

    public static string DuplicateKey(BirthdayEntry entry) => DuplicateKey(entry.Name, entry.Month, entry.Day);

    /// <summary>"d MMMM yyyy", or "d MMMM" without a year, as the birthday picker shows it.</summary>
    public static string FormatBirthday(BirthdayEntry entry)
    {
        // Without a year, 2000 (a leap year) stands in so 29 February can still be formatted.
        var date = new DateTime(entry.Year ?? 2000, entry.Month, entry.Day);
        return date.ToString(entry.Year is null ? "d MMMM" : "d MMMM yyyy", CultureInfo.CurrentCulture);
    }
}
