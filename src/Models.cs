/*
 * Plain data classes that the app stores: one birthday per person with an optional Steam identity,
 * a log of reminders sent for a birthday in a given year, and the user's settings. Every default
 * is set by a property initializer, so a freshly constructed object already holds the values shown
 * here, including a new random Id and a creation time taken from the local clock.
 */
using System.Text.Json.Serialization;

namespace BirthdayReminder;

public class BirthdayEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Month { get; set; }
    public int Day { get; set; }
    public int? Year { get; set; }            // null = birth year unknown
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    // Optional Steam identity for the wishlist check.
    public string? SteamInput { get; set; }   // what the user typed
    public string? SteamId64 { get; set; }    // resolved 64-bit ID, when available
    public string? SteamVanity { get; set; }  // vanity name, when identifiable
    public string? SteamStatus { get; set; }
    public DateTime? WishlistCheckedAt { get; set; }

    /// <summary>
    /// Only SteamInput decides this, so an entry holding a SteamId64 or SteamVanity but a blank
    /// SteamInput still reports no Steam identity.
    /// </summary>
    public bool HasSteamIdentity => !string.IsNullOrWhiteSpace(SteamInput);
}

public class ReminderLogEntry
{
    /// <summary>
    /// Each record ties one BirthdayEntry.Id to a Year, and FirstReminderAt and SecondReminderAt
    /// are kept apart so the log can tell whether the second reminder has been recorded yet.
    /// </summary>
    public Guid BirthdayId { get; set; }
    public int Year { get; set; }
    public DateTime FirstReminderAt { get; set; }
    public DateTime? SecondReminderAt { get; set; }
    public string Name { get; set; } = "";
}

public class AppSettings
{
    public bool SpeechEnabled { get; set; } = true;
    public bool SoundEnabled { get; set; } = true;
    public bool NotificationsEnabled { get; set; } = true;
    public int RepeatDelayMinutes { get; set; } = 5;
    public int CheckIntervalMinutes { get; set; } = 60;
    public string SortMode { get; set; } = "Upcoming";
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public int WindowW { get; set; } = 0;
    public int WindowH { get; set; } = 0;
    public bool StartMinimized { get; set; } = false;
    public bool TrayNoticeShown { get; set; } = false;
    public string? MutedDate { get; set; } = null;

    // Steam wishlist and catalog settings.
    public int SettingsSchemaVersion { get; set; } = 0;
    public bool SteamPublicEnabled { get; set; } = false;
    public bool HumbleChoiceEnabled { get; set; } = false;
    public bool ChoiceAutoUpdate { get; set; } = false;
    // Which optional features were installed on the previous launch.
    public bool LastSteamPublicInstalled { get; set; } = false;
    public bool LastHumbleChoiceInstalled { get; set; } = false;
}
