/*
 * Resolves where the app keeps its files. The root is the BIRTHDAY_REMINDER_QA_DATA_ROOT
 * environment variable, made absolute, if set, and otherwise a BirthdayReminder folder under the
 * user's application data folder.
 */
using System;
using System.IO;

namespace BirthdayReminder;

/// <summary>Data locations in %AppData%\BirthdayReminder (overridable via QA root).</summary>
public static class Paths
{
    private static string DefaultRoot()
    {
        var qa = Environment.GetEnvironmentVariable("BIRTHDAY_REMINDER_QA_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(qa)) return Path.GetFullPath(qa);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BirthdayReminder");
    }

    /// <summary>
    /// Settable; every path below is rebuilt from Root on each access, so changing it redirects
    /// them all.
    /// </summary>
    public static string Root { get; set; } = DefaultRoot();
    public static string Birthdays => Path.Combine(Root, "birthdays.json");
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string ReminderLog => Path.Combine(Root, "reminderLog.json");
    public static string BackupsDir => Path.Combine(Root, "backups");
    public static string LogFile => Path.Combine(Root, "log.txt");
}
