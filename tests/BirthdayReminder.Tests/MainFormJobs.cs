/*
 * Drives the main window through its own controls the way a user would, then checks what reached
 * the birthdays and settings files, the backup folder and the log. Each test opens a DataRoot
 * first and keeps it for its whole body, and the files it checks are read through Paths. Add,
 * Select and Saved are the shared steps: Add fills the name and date boxes and clicks the add
 * button, Select picks a list row by its visible text, and Saved reads the birthdays file back.
 * Dialogs that a click opens are answered by the handlers passed to Modal, one for each expected
 * window, in order.
 */
using System.Diagnostics;
using static BirthdayReminder.Tests.Harness;

namespace BirthdayReminder.Tests;

public class MainFormJobs
{
    private static void Add(MainForm main, string name, DateTime birthday)
    {
        Field<TextBox>(main, "_txtName").Text = name;
        Field<DateTimePicker>(main, "_dtpBirthday").Value = birthday;
        Find<Button>(main, "Add birthday").PerformClick();
    }

    /// <summary>
    /// Reads the file rather than the list view, so each check covers what was written and not only
    /// what is on screen.
    /// </summary>
    private static List<BirthdayEntry> Saved() => DataStore.Load<List<BirthdayEntry>>(Paths.Birthdays);

    /// <summary>
    /// First throws when no row has exactly that text, which fails the test at the step where the
    /// entry was lost.
    /// </summary>
    private static void Select(MainForm main, string name)
        => Field<ListView>(main, "_list").Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;

    [Fact]
    public void AddEditAndDeleteABirthday()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        // A birth year is given here, so the check after the edit shows that 1990 is carried over
        // when only the name changes.
        Add(main, "Alice", new DateTime(1990, 4, 7));
        Assert.Equal(["Alice"], Saved().Select(e => e.Name));

        Select(main, "Alice");
        Find<Button>(main, "Edit").PerformClick();
        Field<TextBox>(main, "_txtName").Text = "Alicia";
        Find<Button>(main, "Save changes").PerformClick();
        // Assert.Single shows that the edit replaced the entry instead of adding a second one.
        var edited = Assert.Single(Saved());
        Assert.Equal(("Alicia", 4, 7, (int?)1990), (edited.Name, edited.Month, edited.Day, edited.Year));

        Select(main, "Alicia");
        // Deleting asks for confirmation, and Yes lets it go ahead. A backup whose name ends in
        // before-delete.json must still hold the removed entry.
        Modal(() => Find<Button>(main, "Delete").PerformClick(), Click("Yes"));
        Assert.Empty(Saved());
        var backup = Assert.Single(Directory.GetFiles(Paths.BackupsDir, "*before-delete.json"));
        Assert.Contains("Alicia", File.ReadAllText(backup));
    }

    [Fact]
    public void SearchFiltersAndTheChosenSortIsSaved()
    {
        using var root = new DataRoot();
        DataStore.Save(Paths.Birthdays, new List<BirthdayEntry>
        {
            new() { Name = "Carol", Month = 1, Day = 2 },
            new() { Name = "alan", Month = 3, Day = 4 },
            new() { Name = "Bob", Month = 5, Day = 6 }
        });
        using var main = OpenMain();
        var list = Field<ListView>(main, "_list");
        // Setting Text applies the filter at once. "A" keeps alan and Carol but not Bob, so
        // matching ignores case. The names are sorted here because this check is about which rows
        // show, not their order.
        Field<TextBox>(main, "_txtSearch").Text = "A";
        Assert.Equal(["alan", "Carol"], list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(n => n));

        Field<TextBox>(main, "_txtSearch").Text = "";
        // Index 1 sorts by name: alan, then Bob, then Carol, again ignoring case. The choice is
        // written to settings at once as "Name", and index 2 is stored as "Date".
        Field<ComboBox>(main, "_cboSort").SelectedIndex = 1;
        Assert.Equal(["alan", "Bob", "Carol"], list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal("Name", DataStore.Load<AppSettings>(Paths.Settings).SortMode);
        Field<ComboBox>(main, "_cboSort").SelectedIndex = 2;
        Assert.Equal("Date", DataStore.Load<AppSettings>(Paths.Settings).SortMode);
    }

    [Fact]
    public void StartupRemindsFirstAndRepeatsAfterTheDelayButNotOnAMutedDay()
    {
        // Both entries fall on today. First has no log line yet, so it is due a first reminder.
        // Repeat's first reminder was logged 6 minutes ago, which is past the 5-minute repeat
        // delay, so it is due its second.
        var now = DateTime.Now;
        var first = new BirthdayEntry { Name = "First", Month = now.Month, Day = now.Day, Year = 1990 };
        var repeat = new BirthdayEntry { Name = "Repeat", Month = now.Month, Day = now.Day };
        // Runs the same data twice, each time in its own DataRoot. The second run stores today's
        // date as the muted day.
        foreach (bool muted in new[] { false, true })
        {
            using var root = new DataRoot();
            DataStore.Save(Paths.Birthdays, new List<BirthdayEntry> { first, repeat });
            DataStore.Save(Paths.Settings, new AppSettings { RepeatDelayMinutes = 5, MutedDate = muted ? now.ToString("yyyy-MM-dd") : null });
            DataStore.Save(Paths.ReminderLog, new List<ReminderLogEntry>
            {
                new() { BirthdayId = repeat.Id, Name = repeat.Name, Year = now.Year, FirstReminderAt = now.AddMinutes(-6) }
            });
            // Opening and disposing the window is all this step does; the asserts below rely on
            // the start-up check having run by then.
            using (OpenMain()) { }
            var log = DataStore.Load<List<ReminderLogEntry>>(Paths.ReminderLog);
            if (muted)
            {
                // When muted, nothing is announced and First gets no log entry at all.
                Assert.DoesNotContain("Announced:", Log());
                Assert.DoesNotContain(log, l => l.BirthdayId == first.Id);
            }
            else
            {
                Assert.Contains("Announced: First (second=False, manual=False, test=False)", Log());
                Assert.Contains("Announced: Repeat (second=True, manual=False, test=False)", Log());
                // The log records which step was taken: First has only its first reminder, and
                // Repeat now has its second.
                Assert.Contains(log, l => l.BirthdayId == first.Id && l.SecondReminderAt == null);
                Assert.Contains(log, l => l.BirthdayId == repeat.Id && l.SecondReminderAt != null);
            }
        }
    }

    [Fact]
    public void CheckNowAnnouncesTodaysBirthdaysAgain()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        // Thirty years back from today has today's month and day, so adding it gives the ordinary
        // reminder at once. Check now then announces it again with manual set, and its OK box is
        // answered.
        Add(main, "Today", DateTime.Today.AddYears(-30));
        Modal(() => Find<Button>(main, "Check now").PerformClick(), Click("OK"));
        Assert.Contains("Announced: Today (second=False, manual=False, test=False)", Log());
        Assert.Contains("Announced: Today (second=False, manual=True, test=False)", Log());
    }

    [Fact]
    public void SettingsPlaysATestReminder()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        // The test reminder uses a fixed name and is flagged as both manual and test. Cancel then
        // closes Settings.
        Modal(() => Find<Button>(main, "Settings…").PerformClick(),
            form => { Click("Play a test reminder")(form); Click("Cancel")(form); });
        Assert.Contains("Announced: Test Person (second=False, manual=True, test=True)", Log());
    }

    [Fact]
    public void MuteForTodayFromTheTraySilencesRemindersUntilUnmuted()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        // The item is found by its menu text, and the same item turns mute on and off.
        var mute = Field<NotifyIcon>(main, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>()
            .First(i => i.Text == "Mute reminders for today");
        mute.PerformClick();
        // Mute is stored as today's date in yyyy-MM-dd form, the same form the start-up test
        // writes by hand.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), DataStore.Load<AppSettings>(Paths.Settings).MutedDate);
        // A birthday added for today while muted announces nothing. Once the second click clears
        // the date, a birthday added for today is announced.
        Add(main, "Muted", DateTime.Today.AddYears(-20));
        Assert.DoesNotContain("Announced:", Log());

        mute.PerformClick();
        Assert.Null(DataStore.Load<AppSettings>(Paths.Settings).MutedDate);
        Add(main, "Loud", DateTime.Today.AddYears(-21));
        Assert.Contains("Announced: Loud", Log());
    }

    [Fact]
    public void ATrayOnlyStartReminds()
    {
        using var root = new DataRoot();
        // Only one birthday is seeded, on today's date, so the expected log line names it.
        DataStore.Save(Paths.Birthdays, new List<BirthdayEntry> { new() { Name = "Today", Month = DateTime.Today.Month, Day = DateTime.Today.Day } });
        // Started in a process of its own, the way the Start with Windows entry starts it; the
        // exe beside the tests, as the loaded one may be a shadow copy without its dependencies.
        string exe = Path.Combine(AppContext.BaseDirectory, "BirthdayReminder.exe");
        // The program is started under mono with --minimized, the same argument the autostart test
        // expects in the registry. The environment variable points it at this test's data folder.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" --minimized") { UseShellExecute = false };
        start.EnvironmentVariables["BIRTHDAY_REMINDER_QA_DATA_ROOT"] = root.Dir;
        using var app = Process.Start(start)!;
        // Waits up to 20 for the first reminder line and shows the whole log if it never comes.
        // The process is killed only if it is still running, and is then always waited on.
        try { Assert.True(PumpUntil(() => Log().Contains("First reminder: Today"), 20), Log()); }
        finally { if (!app.HasExited) app.Kill(); app.WaitForExit(); }
    }

    [Fact]
    public void OpenDataFolderAndOpenOnSteamHandExplorerTheQuotedTarget()
    {
        using var root = new DataRoot();
        // A space in the folder name checks that the path reaches explorer as one argument.
        Paths.Root = Path.Combine(root.Dir, "my data");
        // An explorer.exe of the test's own, first on PATH, writes each argument it gets on a line.
        string bin = Path.Combine(root.Dir, "bin"), opened = Path.Combine(root.Dir, "opened.txt");
        Directory.CreateDirectory(bin);
        // The script appends each argument it receives as a line of its own.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" >> '{opened}'\n");
        Process.Start("chmod", $"+x \"{bin}/explorer.exe\"").WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // The folder is prepended with a colon, the Unix separator. The old value is put back in
        // finally, so later tests see the usual PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using var main = OpenMain();
            Modal(() => Find<Button>(main, "Settings…").PerformClick(),
                form => { Click("Open data folder")(form); Click("Cancel")(form); });
            Assert.True(PublicDataUi.TryGetSteamStoreUrl(2900001, out var url));
            PublicDataUi.OpenUrl(url, main);
            // Both launches run outside the test, so it waits until two lines exist. It then
            // compares them sorted, since either launch may finish first.
            Assert.True(PumpUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 2));
            Assert.Equal([Paths.Root, url], File.ReadAllLines(opened).OrderBy(line => line, StringComparer.Ordinal));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void StartWithWindowsTurnsOnAndOff()
    {
        using var root = new DataRoot();
        // Registry state outlives the test, so the starting value is kept here and restored in
        // finally.
        bool before = Autostart.IsEnabled();
        using var main = OpenMain();
        var item = Field<ToolStripMenuItem>(main, "_trayAutostartItem");
        try
        {
            // If autostart was already on, one click turns it off, so the next click really
            // switches it on.
            if (before) item.PerformClick();
            item.PerformClick();
            Assert.True(Autostart.IsEnabled());
            // The Run value must be the quoted executable path followed by --minimized.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Matches("^\".+\" --minimized$", (string)key!.GetValue("BirthdayReminder")!);
            item.PerformClick();
            Assert.False(Autostart.IsEnabled());
        }
        finally { Autostart.SetEnabled(before); }
    }

    [Fact]
    public void SettingsAreSavedOnOkAndTheIntervalApplied()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        Modal(() => Find<Button>(main, "Settings…").PerformClick(), form =>
        {
            // ElementAt(1) takes the second NumericUpDown in the form's control tree, the one
            // holding the check interval, and OK saves both changes.
            Find<CheckBox>(form, "SpeechCheckBox").Checked = false;
            Tree(form).OfType<NumericUpDown>().ElementAt(1).Value = 15;
            Click("OK")(form);
        });
        var saved = DataStore.Load<AppSettings>(Paths.Settings);
        Assert.False(saved.SpeechEnabled);
        Assert.Equal(15, saved.CheckIntervalMinutes);
        // The periodic timer is set to the new interval in milliseconds: 15 minutes is 900000.
        Assert.Equal(15 * 60_000, Field<System.Windows.Forms.Timer>(main, "_periodic").Interval);
    }

    [Fact]
    public void BackUpNowCopiesTheBirthdays()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        Add(main, "Kept", new DateTime(1980, 6, 1));
        // The third handler answers the OK box that comes with the backup.
        Modal(() => Find<Button>(main, "Settings…").PerformClick(),
            form => { Click("Back up now")(form); Click("Cancel")(form); }, Click("OK"));
        // A manual backup's name ends in manual.json, which sets it apart from the before-delete
        // and before-import copies.
        var backup = Assert.Single(Directory.GetFiles(Paths.BackupsDir, "*manual.json"));
        Assert.Equal("Kept", Assert.Single(DataStore.Load<List<BirthdayEntry>>(backup)).Name);
    }

    /// <summary>Types a path into a file dialog and confirms it.</summary>
    private static Action<Form> ChooseFile(string path, string button) => form =>
    {
        // The file name box is taken to be the first editable combo box in the dialog.
        Tree(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Click(button)(form);
    };

    /// <summary>Runs a Settings data button, answering the dialogs that follow.</summary>
    private static void ViaSettings(MainForm main, string button, params Action<Form>[] dialogs)
        => Modal(() => Find<Button>(main, "Settings…").PerformClick(),
            [form => { Click(button)(form); Click("Cancel")(form); }, .. dialogs]);

    [Fact]
    public void ExportWritesJsonAndCsv()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        // The comma in the name makes the CSV writer quote the field. The exact file text checked
        // below also covers the header row and the platform line ending.
        Add(main, "Comma, Person", new DateTime(1985, 2, 3));
        string json = Path.Combine(root.Dir, "out.json"), csv = Path.Combine(root.Dir, "out.csv");
        // Each export opens Settings, clicks Export, saves under the given name and answers the OK
        // box. The two calls differ only in the file extension.
        ViaSettings(main, "Export...", ChooseFile(json, "Save"), Click("OK"));
        ViaSettings(main, "Export...", ChooseFile(csv, "Save"), Click("OK"));
        Assert.Equal("Comma, Person", Assert.Single(BirthdayJson.Import(File.ReadAllText(json), false, out _)).Name);
        Assert.Equal($"Name,Month,Day,Year{Environment.NewLine}\"Comma, Person\",2,3,1985{Environment.NewLine}", File.ReadAllText(csv));
    }

    [Fact]
    public void ImportAddsJsonAndCsvRowsAndSkipsDuplicates()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        Add(main, "Existing", new DateTime(1970, 8, 9));
        string json = Path.Combine(root.Dir, "in.json"), csv = Path.Combine(root.Dir, "in.csv");
        // The first JSON entry counts as a duplicate of Existing despite the spaces, the lower
        // case and the missing year, so only New is added.
        File.WriteAllText(json, "[{\"Name\":\" existing \",\"Month\":8,\"Day\":9},{\"Name\":\"New\",\"Month\":1,\"Day\":2,\"Year\":2001}]");
        // Bad has month 13 and is counted invalid. From Csv has an empty year and is kept.
        File.WriteAllText(csv, "Name,Month,Day,Year\nFrom Csv,3,4,\nBad,13,1,\n");
        // The JSON import asks one extra question, answered with Yes. Each import leaves a
        // before-import backup, hence two in all.
        ViaSettings(main, "Import...", ChooseFile(json, "Open"), Click("Yes"), Click("OK"));
        ViaSettings(main, "Import...", ChooseFile(csv, "Open"), Click("OK"));
        Assert.Equal(["Existing", "From Csv", "New"], Saved().Select(e => e.Name).OrderBy(n => n));
        Assert.Equal(2, Directory.GetFiles(Paths.BackupsDir, "*before-import.json").Length);
        Assert.Contains("added 1, skipped 1 duplicates, 0 invalid rows", Log());
        Assert.Contains("added 1, skipped 0 duplicates, 1 invalid rows", Log());
    }

    [Fact]
    public void AboutOpensTheLicenseText()
    {
        using var root = new DataRoot();
        using var main = OpenMain();
        // Set in the second window's handler and checked after Modal returns.
        string license = "";
        // The About handler opens the license window, which the second handler reads and closes,
        // and then closes About itself.
        Modal(() => Find<Button>(main, "About...").PerformClick(),
            about => { Click("View license")(about); Click("Close")(about); },
            form => { license = Find<TextBox>(form, "txtLicense").Text; Click("Close")(form); });
        Assert.StartsWith("Birthday Reminder Freeware License Agreement", license);
    }
}
