/*
 * Creates the tray icon and menu, starts the reminder timers after startup, and produces
 * reminders. _ticker fires every 30 seconds to catch a date change and drive repeat reminders.
 * _periodic runs RunAutoCheck at the configured interval, and both are Windows Forms timers that
 * tick on the UI thread. AnnounceBirthday is the single output path for sound, balloon, speech and
 * status. The engine reaches it through the Announce callback set in LoadData, while manual checks
 * and tests call it directly. Mute is stored as today's date string, so it lapses on its own once
 * the date changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BirthdayReminder;

public partial class MainForm
{
    /// <summary>
    /// Scales a 96-DPI pixel size to the window's DPI, for example 200 at 144 DPI gives 300.
    /// </summary>
    int Ds(int px) => (int)Math.Round(px * DeviceDpi / 96.0);

    void BuildTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Birthday Reminder", null, (_, _) => ShowFromTray());
        // Each menu action that needs the window shows it from the tray first.
        menu.Items.Add("Check now", null, (_, _) => { ShowFromTray(); ManualCheck(); });
        menu.Items.Add("Add birthday", null, (_, _) => { ShowFromTray(); _txtName.Focus(); });
        menu.Items.Add(new ToolStripSeparator());
        // CheckOnClick is off, so clicking does not flip the mark; the Opening handler sets it
        // from Autostart.IsEnabled instead.
        _trayAutostartItem = new ToolStripMenuItem("Start with Windows") { CheckOnClick = false };
        // Toggles from the actual current state, not from the menu mark.
        _trayAutostartItem.Click += (_, _) => ToggleAutostart(!Autostart.IsEnabled());
        menu.Items.Add(_trayAutostartItem);
        _trayMuteItem = new ToolStripMenuItem("Mute reminders for today");
        _trayMuteItem.Click += (_, _) => ToggleMute();
        menu.Items.Add(_trayMuteItem);
        menu.Items.Add("Settings…", null, (_, _) => { ShowFromTray(); OpenSettings(); });
        menu.Items.Add("About Birthday Reminder…", null, (_, _) => { ShowFromTray(); ShowAbout(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        // Both check marks are refreshed each time the menu opens, so they reflect changes made
        // elsewhere, such as in Settings.
        menu.Opening += (_, _) =>
        {
            _trayAutostartItem.Checked = Autostart.IsEnabled();
            _trayMuteItem.Checked = IsMutedToday();
        };

        _tray = new NotifyIcon
        {
            Text = "Birthday Reminder",
            Visible = true,
            ContextMenuStrip = menu
        };
        // Uses the executable's own icon, or the generic application icon if extraction fails.
        try { _tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { _tray.Icon = SystemIcons.Application; }
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    /// <summary>
    /// Called once from the constructor's startup timer; _started guards against a second start
    /// adding duplicate Tick handlers.
    /// </summary>
    void OnAppStarted()
    {
        if (_started) return;
        _started = true;
        _ticker.Interval = 30_000;
        _ticker.Tick += (_, _) => TickerTick();
        _ticker.Start();
        // At least one minute: a setting of 0 or below gives 60,000 ms, and 15 gives 900,000 ms.
        _periodic.Interval = Math.Max(1, _settings.CheckIntervalMinutes) * 60_000;
        _periodic.Tick += (_, _) => RunAutoCheck("interval");
        _periodic.Start();
        UpdateTrayTooltip();
        // The first automatic check runs right away instead of waiting for the first interval.
        RunAutoCheck("startup");
        StartChoiceAutoUpdate();
    }

    void TickerTick()
    {
        // DateTime.Today is compared with the date seen on the previous tick, so the midnight
        // check runs once per new day.
        if (DateTime.Today != _lastKnownDate)
        {
            _lastKnownDate = DateTime.Today;
            // keep the birthday picker usable across the new day
            try { _dtpBirthday.MaxDate = DateTime.Today; } catch { }
            Logger.Log("Date changed - running midnight check.");
            RunAutoCheck("midnight");
        }
        // Repeat reminders are evaluated on every 30-second tick with the configured delay.
        _engine.TickSecondReminders(_entries, _settings.RepeatDelayMinutes, DateTime.Now);
    }

    /// <summary>
    /// Runs the engine's check and repeat reminders, records the check time and reason for the
    /// status line, then refreshes the list, status and tooltip.
    /// </summary>
    void RunAutoCheck(string reason)
    {
        _engine.AutoCheck(_entries, DateTime.Now);
        _engine.TickSecondReminders(_entries, _settings.RepeatDelayMinutes, DateTime.Now);
        _lastCheckAt = DateTime.Now;
        _lastCheckKind = "automatic (" + reason + ")";
        RefreshList();
        UpdateStatus();
        UpdateTrayTooltip();
    }

    public void ApplySettingsChanged()
    {
        _periodic.Interval = Math.Max(1, _settings.CheckIntervalMinutes) * 60_000;
        SaveSettings();
        UpdateStatus();
    }

    /// <summary>
    /// Muted only when the stored date string equals today's; a mute set yesterday no longer
    /// matches.
    /// </summary>
    bool IsMutedToday() => _settings.MutedDate == DateTime.Today.ToString("yyyy-MM-dd");

    void ToggleMute()
    {
        // Turns off when muted today, otherwise stores today's date; the balloon text is chosen
        // after the change.
        _settings.MutedDate = IsMutedToday() ? null : DateTime.Today.ToString("yyyy-MM-dd");
        SaveSettings();
        UpdateStatus();
        _tray.ShowBalloonTip(4000, "Birthday Reminder",
            IsMutedToday()
                ? "Reminders are muted for the rest of today."
                : "Reminders are back on.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Delivers one reminder through every enabled channel and records it on the status line. The
    /// title prefers test, then manual, then repeat. The text adds the age only when turnsAge has a
    /// value.
    /// </summary>
    void AnnounceBirthday(string name, int? turnsAge, bool second, bool manual, bool isTest = false)
    {
        string text = turnsAge is int a
            ? $"It is {name}'s birthday. They turn {a} today."
            : $"It is {name}'s birthday.";
        string title = isTest ? "Test reminder"
            : manual ? "Birthday today (manual check)"
            : second ? "Birthday today (repeat reminder)"
            : "🎂 Birthday today!";

        // Both start true so a disabled channel does not count as a failure in the fallback check
        // below.
        bool shown = true, spoke = true;
        if (_settings.SoundEnabled) Ding.Play();
        if (_settings.NotificationsEnabled)
        {
            try { _tray.ShowBalloonTip(15_000, title, text, ToolTipIcon.Info); }
            catch (Exception ex) { shown = false; Logger.Log("Notification failed: " + ex.Message); }
        }
        // Speech.Speak returns false when speaking fails.
        if (_settings.SpeechEnabled) spoke = Speech.Speak(text);
        // if speech or the notification fails, a short tone is still played
        // so nobody misses a birthday
        if (!spoke || !shown) { if (!_settings.SoundEnabled) Ding.Play(); }

        _lastReminderInfo = $"🎂 {name} - reminded at {DateTime.Now:HH:mm}";
        UpdateStatus();
        Logger.Log($"Announced: {name} (second={second}, manual={manual}, test={isTest})");
    }

    /// <summary>
    /// Announces every entry whose birthday is today, then lists them in a message box; with none,
    /// it names the next one. The announcements go straight to AnnounceBirthday, so the mute
    /// setting is not consulted here.
    /// </summary>
    void ManualCheck()
    {
        _lastCheckAt = DateTime.Now;
        _lastCheckKind = "manual";
        var today = DateTime.Today;
        var todays = _entries.Where(e => BirthdayMath.IsToday(e, today)).ToList();
        if (todays.Count > 0)
        {
            foreach (var e in todays)
                AnnounceBirthday(e.Name, BirthdayMath.TurnsAge(e, today.Year), false, manual: true);
            var list = string.Join("\n", todays.Select(e =>
                "• " + e.Name + (BirthdayMath.TurnsAge(e, today.Year) is int a ? $" (turns {a})" : "")));
            MessageBox.Show(this, "Manual check - birthdays today:\n\n" + list,
                "Birthday Reminder - manual check", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // The next birthday is the one with the fewest days left, with names breaking ties in
            // case-insensitive order.
            var next = _entries.OrderBy(e => BirthdayMath.DaysUntil(e, today))
                               .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                               .FirstOrDefault();
            string msg = next is null
                ? "No birthdays saved yet."
                : $"No birthdays today.\n\nNext up: {next.Name} on " +
                  $"{BirthdayMath.NextOccurrence(next, today):d MMMM yyyy} " +
                  $"(in {BirthdayMath.DaysUntil(next, today)} day(s)).";
            MessageBox.Show(this, msg, "Birthday Reminder - manual check",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        RefreshList();
        UpdateStatus();
    }

    /// <summary>
    /// Plays a sample reminder with a fixed name and age 30 through the normal announce path.
    /// </summary>
    public void PlayTestReminder() =>
        AnnounceBirthday("Test Person", 30, second: false, manual: true, isTest: true);

    /// <summary>
    /// Plays a test reminder for the selected entry, using its real name and the age it turns this
    /// year.
    /// </summary>
    void TestSelectedReminder()
    {
        var entry = SelectedEntry();
        if (entry is null) return;
        AnnounceBirthday(entry.Name, BirthdayMath.TurnsAge(entry, DateTime.Today.Year),
                         second: false, manual: true, isTest: true);
    }
}
