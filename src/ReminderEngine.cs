/*
 * Keeps a shared reminder log that it changes in place and persists through the SaveLog callback
 * after each change. AutoCheck records at most one entry per birthday per year and fires the first
 * announcement. TickSecondReminders later fires one second announcement for entries first reminded
 * today once the delay has passed. Prune drops entries older than the previous year.
 */
namespace BirthdayReminder;

public class ReminderEngine
{
    public List<ReminderLogEntry> Log { get; }
    public Action<BirthdayEntry, int?, bool>? Announce; // (entry, age, isSecondReminder)
    public Func<bool> IsMuted = () => false;
    public Action? SaveLog;

    public ReminderEngine(List<ReminderLogEntry> log, Action saveLog)
    {
        Log = log;
        SaveLog = saveLog;
    }

    public void AutoCheck(IEnumerable<BirthdayEntry> entries, DateTime now)
    {
        DateTime today = now.Date;
        // Returning before logging means a muted check creates no entry, so a later unmuted check
        // the same day still announces.
        if (IsMuted()) return;
        foreach (var e in entries.Where(e => BirthdayMath.IsToday(e, today)))
        {
            bool already = Log.Any(l => l.BirthdayId == e.Id && l.Year == today.Year);
            if (already) continue;
            Log.Add(new ReminderLogEntry
            {
                BirthdayId = e.Id, Name = e.Name, Year = today.Year,
                FirstReminderAt = now
            });
            SaveLog();
            Logger.Log("First reminder: " + e.Name);
            Announce?.Invoke(e, BirthdayMath.TurnsAge(e, today.Year), false);
        }
    }

    /// <summary>Druhé (odložené) upozornění – volá se z časovače.</summary>
    public void TickSecondReminders(IEnumerable<BirthdayEntry> entries, int repeatDelayMinutes, DateTime now)
    {
        DateTime today = now.Date;
        // With a 30-minute delay and a first reminder at 9:00, the entry qualifies on any tick at
        // or after 9:30 that same day.
        foreach (var entry in Log.Where(l => l.SecondReminderAt == null && l.FirstReminderAt.Date == today
                                             && now >= l.FirstReminderAt.AddMinutes(repeatDelayMinutes)).ToList())
        {
            // The entry is marked and saved before the mute and birthday checks, so a muted or
            // removed birthday never gets a second reminder later.
            entry.SecondReminderAt = now;
            SaveLog();
            var e = entries.FirstOrDefault(x => x.Id == entry.BirthdayId);
            if (e != null && BirthdayMath.IsToday(e, today) && !IsMuted())
            {
                Logger.Log("Second reminder: " + e.Name);
                Announce?.Invoke(e, BirthdayMath.TurnsAge(e, today.Year), true);
            }
        }
    }

    public DateTime? LastRemindedDate(Guid birthdayId)
        => Log.Where(l => l.BirthdayId == birthdayId).OrderByDescending(l => l.FirstReminderAt).FirstOrDefault()?.FirstReminderAt;

    public void Prune(DateTime now)
    {
        int before = Log.Count;
        // In 2025 this removes entries whose Year is before 2024 and keeps 2024 and 2025.
        Log.RemoveAll(l => l.Year < now.Year - 1);
        if (Log.Count != before) SaveLog();
    }
}
