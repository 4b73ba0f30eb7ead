/*
 * Decides whether a birthday entry is acceptable for forms and imports.
 */
using System;

namespace BirthdayReminder;

/// <summary>Form and import validation.</summary>
public static class Validation
{
    public static bool IsValidEntry(string name, int month, int day, int? year)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100) return false;
        if (month < 1 || month > 12) return false;
        // 2001 is not a leap year, so February is forced to 29 to allow leap-day birthdays.
        int daysInMonth = month == 2 ? 29 : DateTime.DaysInMonth(2001, month);
        if (day < 1 || day > daysInMonth) return false;
        // Comparisons with a null year are false, so a missing year passes.
        if (year < 1900 || year > DateTime.Today.Year) return false;
        if (year != null && month == 2 && day == 29 && !DateTime.IsLeapYear(year.Value)) return false;
        return true;
    }
}
