/*
 * Handles the main window's user actions. These cover adding, editing and deleting entries,
 * rebuilding the list view, the status line and tray tooltip, hiding and closing the window, and
 * backup, export and import. Edit mode hangs on _editingId: StartEditSelected sets it and swaps
 * the buttons, AddOrSave reads it to update an entry instead of appending one, and CancelEdit
 * clears it. Each add, edit, delete and import writes _entries through SaveBirthdays, then calls
 * RefreshList and UpdateTrayTooltip so the list, the tooltip and the stored file agree. List rows
 * carry their BirthdayEntry in Tag, which is how a selection is mapped back to data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BirthdayReminder;

public partial class MainForm
{
    /// <summary>
    /// Returns the entry stored in the first selected row's Tag, or null when nothing is selected.
    /// The list is built with MultiSelect off, so the first row is the only one.
    /// </summary>
    BirthdayEntry? SelectedEntry()
    {
        if (_list.SelectedItems.Count == 0) return null;
        return _list.SelectedItems[0].Tag as BirthdayEntry;
    }

    /// <summary>
    /// Both the Add and Save buttons call this, so the path is chosen by _editingId, not by the
    /// button. It validates the input, asks about a likely duplicate, then either updates the entry
    /// whose Id equals _editingId or appends a new one, and finally refreshes the views and the
    /// reminder engine.
    /// </summary>
    void AddOrSave()
    {
        string name = _txtName.Text.Trim();
        // Date drops the time part so only year, month and day are used below.
        var val = _dtpBirthday.Value.Date;
        // With "Birth year known" unchecked, the picker's year is discarded and stored as null.
        // The picker still needs a full date, which is why StartEditSelected fills in year 2000
        // for such entries.
        int? year = _chkYearKnown.Checked ? val.Year : null;

        // The name was trimmed above, so a name made only of spaces counts as empty here.
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Please enter a name.", "Birthday Reminder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtName.Focus();
            return;
        }
        // Validation runs on the trimmed name and the split month, day and optional year.
        if (!Validation.IsValidEntry(name, val.Month, val.Day, year))
        {
            MessageBox.Show(this, "That does not look like a valid birthday.",
                "Birthday Reminder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The duplicate key is built from name, day and month only, so two people with the same
        // name and birthday in different years still match.
        string key = BirthdayMath.DuplicateKey(name, val.Month, val.Day);
        // The entry being edited is excluded, so saving it unchanged does not flag itself. When
        // adding, _editingId is null and no real Id equals it, so every entry is compared.
        bool isDup = _entries.Any(e => e.Id != _editingId && BirthdayMath.DuplicateKey(e) == key);
        // A duplicate is only a warning: Yes continues, any other answer returns and leaves the
        // form filled in.
        if (isDup && MessageBox.Show(this,
            $"“{name}” with the same day and month is already in the list.\n\nAdd it anyway?",
            "Possible duplicate", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // If no entry has the edited Id, nothing is changed or saved, but edit mode is still left
        // through CancelEdit below.
        if (_editingId is Guid id)
        {
            var entry = _entries.FirstOrDefault(x => x.Id == id);
            if (entry is not null)
            {
                entry.Name = name;
                entry.Month = val.Month;
                entry.Day = val.Day;
                entry.Year = year;
                // The Steam field exists only when that feature is installed; otherwise _txtSteam
                // is never assigned and the parser is not called.
                if (_features.SteamPublicInstalled && _txtSteam is not null)
                    SteamIdentityParser.Apply(entry, _txtSteam.Text);
                SaveBirthdays();
                Logger.Log("Edited: " + name);
                SetStatusFlash("Saved changes to " + name + ".");
            }
            // Runs after a successful edit too: it clears the fields and restores the Add button
            // as the Enter-key default.
            CancelEdit();
        }
        else
        {
            // A new entry gets its Id from BirthdayEntry itself; DoImport is the only place here
            // that assigns Ids.
            var entry = new BirthdayEntry { Name = name, Month = val.Month, Day = val.Day, Year = year };
            if (_features.SteamPublicInstalled && _txtSteam is not null)
                SteamIdentityParser.Apply(entry, _txtSteam.Text);
            _entries.Add(entry);
            SaveBirthdays();
            Logger.Log("Added: " + name);
            SetStatusFlash("Added " + name + " 🎂");
            // Only the name and Steam fields are cleared; the date picker and year checkbox keep
            // their last values.
            _txtName.Clear();
            _txtSteam?.Clear();
            _txtName.Focus();
        }

        // Runs for both the edit and the add path, after the data has been saved.
        RefreshList();
        UpdateTrayTooltip();
        // The engine is re-run against the updated list with the current time, the same call the
        // import path makes.
        _engine.AutoCheck(_entries, DateTime.Now);
    }

    /// <summary>
    /// Switches the add group into edit mode for the selected entry. It copies the entry into the
    /// inputs, records its Id, and shows Save and Cancel in place of Add.
    /// </summary>
    void StartEditSelected()
    {
        var entry = SelectedEntry();
        if (entry is null) return;
        _editingId = entry.Id;
        _txtName.Text = entry.Name;
        if (_txtSteam is not null) _txtSteam.Text = entry.SteamInput ?? "";
        _chkYearKnown.Checked = entry.Year is not null;
        // Entries without a year are shown with placeholder year 2000. That is a leap year, so an
        // entry for 29 February still builds a valid date.
        int y = entry.Year ?? 2000;
        // Building the date throws for an impossible month and day, and setting Value throws
        // outside the picker's range of 1900-01-01 to today. Either way the picker falls back to
        // today, for example for a known year of 1895.
        try { _dtpBirthday.Value = new DateTime(y, entry.Month, entry.Day); }
        catch { _dtpBirthday.Value = DateTime.Today; }
        _grpAdd.Text = "Edit birthday - " + entry.Name;
        _btnAdd.Visible = false;
        _btnSaveEdit.Visible = true;
        _btnCancelEdit.Visible = true;
        // Makes Enter trigger Save instead of Add while editing.
        AcceptButton = _btnSaveEdit;
        _txtName.Focus();
    }

    /// <summary>
    /// Leaves edit mode. It is called from the Cancel button, after a save, and when the entry
    /// being edited is deleted.
    /// </summary>
    void CancelEdit()
    {
        _editingId = null;
        _txtName.Clear();
        _txtSteam?.Clear();
        // Resetting the checkbox to checked also restores the full "d MMMM yyyy" picker format
        // through the CheckedChanged handler in BuildUi.
        _chkYearKnown.Checked = true;
        _grpAdd.Text = "Add a birthday";
        _btnAdd.Visible = true;
        _btnSaveEdit.Visible = false;
        _btnCancelEdit.Visible = false;
        AcceptButton = _btnAdd;
    }

    /// <summary>
    /// Deletes the selected entry after a Yes/No confirmation that shows its formatted birthday.
    /// </summary>
    void DeleteSelected()
    {
        var entry = SelectedEntry();
        if (entry is null) return;
        if (MessageBox.Show(this, $"Delete {entry.Name} ({BirthdayMath.FormatBirthday(entry)})?",
            "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // The backup is taken after confirmation and before removal, labelled "before-delete".
        DataStore.BackupBirthdays("before-delete");
        // Removal is by Id, so every entry sharing that Id goes, not only the selected object.
        _entries.RemoveAll(x => x.Id == entry.Id);
        SaveBirthdays();
        Logger.Log("Deleted: " + entry.Name);
        // Without this, a later Save would look up an Id that no longer exists.
        if (_editingId == entry.Id) CancelEdit();
        RefreshList();
        UpdateTrayTooltip();
        SetStatusFlash("Deleted " + entry.Name + ".");
    }

    /// <summary>
    /// Rebuilds every row from _entries. It filters by the search box text, orders by
    /// _settings.SortMode, fills one row per entry with computed columns and colours, then decides
    /// whether the empty-state label covers the list.
    /// </summary>
    public void RefreshList()
    {
        var today = DateTime.Today;
        string filter = _txtSearch.Text.Trim();

        IEnumerable<BirthdayEntry> q = _entries;
        if (filter.Length > 0)
            q = q.Where(e => e.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase));

        // "Name" sorts alphabetically and "Date" by month and day, ignoring year. Any other value,
        // including the stored "Upcoming", sorts by days until the next birthday, with the name
        // breaking ties.
        var ordered = _settings.SortMode switch
        {
            "Name" => q.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase),
            "Date" => q.OrderBy(e => e.Month).ThenBy(e => e.Day).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => q.OrderBy(e => BirthdayMath.DaysUntil(e, today)).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
        };

        // BeginUpdate and EndUpdate hold back repainting while all items are cleared and re-added.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var entry in ordered)
        {
            // All values are computed against the same today captured at the start, so every row
            // uses one date even across midnight.
            int days = BirthdayMath.DaysUntil(entry, today);
            var next = BirthdayMath.NextOccurrence(entry, today);
            int? age = BirthdayMath.CurrentAge(entry, today);
            var lastRem = _engine.LastRemindedDate(entry.Id);

            // Tag holds the entry itself; SelectedEntry reads it back.
            var item = new ListViewItem(entry.Name) { Tag = entry };
            item.SubItems.Add(BirthdayMath.FormatBirthday(entry));
            item.SubItems.Add(age?.ToString() ?? "-");
            // Sub-items are added in the same order as the columns created in BuildUi; a zero-day
            // count is shown as text instead of 0.
            item.SubItems.Add(days == 0 ? "🎂 today!" : days.ToString());
            item.SubItems.Add(next.ToString("d MMM yyyy"));
            item.SubItems.Add(lastRem is null ? "-" : lastRem.Value.ToString("d MMM yyyy HH:mm"));
            // The Steam column exists only when the feature is installed, so its sub-item is added
            // only then to keep the columns aligned.
            if (_features.SteamPublicInstalled)
            {
                item.SubItems.Add(SteamIdentityParser.StatusText(entry));
                if (entry.HasSteamIdentity)
                    item.ToolTipText = "Steam: " + entry.SteamInput +
                        (entry.SteamId64 is null ? "" : " (ID64 " + entry.SteamId64 + ")");
            }

            // Today's birthdays get a yellow background and a bold font, and those within 7 days a
            // pale green one. For example, 3 days gives green and 8 days gives the default
            // colours.
            if (days == 0)
            {
                item.BackColor = Color.FromArgb(0xFF, 0xF0, 0xC3);
                // The bold font is created once from the form font, reused for later rows, and
                // disposed in Dispose.
                item.Font = _boldFont ??= new Font(Font, FontStyle.Bold);
            }
            else if (days <= 7)
                item.BackColor = Color.FromArgb(0xE2, 0xF4, 0xE4);

            _list.Items.Add(item);
        }
        _list.EndUpdate();

        // The label sits on top of the list. It shows one message when there are no entries at all
        // and another when entries exist but the search matches none. For example, 5 entries and
        // filter "zz" give "No names match “zz”."
        _lblEmpty.Visible = _entries.Count == 0;
        if (_entries.Count > 0 && _list.Items.Count == 0 && filter.Length > 0)
        {
            _lblEmpty.Text = "No names match “" + filter + "”.";
            _lblEmpty.Visible = true;
        }
        else if (_entries.Count == 0)
            _lblEmpty.Text = "No birthdays saved yet.\n\nAdd your first one above 🎂\n" +
                             "Everything is stored locally on this PC.";
    }

    /// <summary>
    /// Builds the normal status line from the last check time and kind, the mute state, and the
    /// last reminder text, with the optional parts joined by a dot separator.
    /// </summary>
    void UpdateStatus()
    {
        string checkPart = _lastCheckAt is null
            ? "No reminder check yet."
            : $"Last check: {_lastCheckAt:HH:mm:ss} ({_lastCheckKind})";
        string mutePart = IsMutedToday() ? "  ·  🔇 muted today" : "";
        string remPart = _lastReminderInfo.Length > 0 ? "  ·  " + _lastReminderInfo : "";
        _lblStatus.Text = checkPart + mutePart + remPart;
    }

    /// <summary>
    /// Shows a temporary message, then after 5 seconds replaces it with the normal line from
    /// UpdateStatus. Each call starts its own one-shot timer, which stops and disposes itself on
    /// its first tick.
    /// </summary>
    void SetStatusFlash(string text)
    {
        _lblStatus.Text = text;
        var t = new System.Windows.Forms.Timer { Interval = 5_000 };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); UpdateStatus(); };
        t.Start();
    }

    /// <summary>
    /// Sets the tray tooltip to the entry with the fewest days until its birthday. OrderBy is
    /// stable, so on a tie the earlier entry in _entries wins.
    /// </summary>
    void UpdateTrayTooltip()
    {
        string text = "Birthday Reminder";
        var today = DateTime.Today;
        var next = _entries.OrderBy(e => BirthdayMath.DaysUntil(e, today)).FirstOrDefault();
        if (next is not null)
        {
            int d = BirthdayMath.DaysUntil(next, today);
            text = d == 0 ? "🎂 Today: " + next.Name + "!"
                          : $"Next: {next.Name} in {d} day(s)";
        }
        // The text is cut to its first 63 characters, so a long name loses its end; for example a
        // 70-character text keeps characters 0 to 62.
        _tray.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>
    /// _allowVisible must be set before Show, because SetVisibleCore refuses to show the form while
    /// it is false.
    /// </summary>
    void ShowFromTray()
    {
        _allowVisible = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Hides the window. A balloon explains the tray icon only the first time; the flag is saved in
    /// settings so it is never shown again.
    /// </summary>
    void HideToTray()
    {
        Hide();
        if (!_settings.TrayNoticeShown)
        {
            _settings.TrayNoticeShown = true;
            SaveSettings();
            _tray.ShowBalloonTip(8000, "Birthday Reminder is still running",
                "It keeps watching for birthdays from the system tray. " +
                "Double-click the cake icon to open it again, or right-click it and choose Exit to quit.",
                ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Closing by the user only hides the window to the tray. The close goes ahead when ExitApp has
    /// set _exiting, or when the reason is not a user close. Window bounds are saved in both cases.
    /// </summary>
    void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        SaveWindowBounds();
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
        }
    }

    void SaveWindowBounds()
    {
        // RestoreBounds gives the normal-state rectangle when the window is minimized or
        // maximized, so those states are not stored as the size.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // Sizes of 200 pixels or less are not saved; OnLoad applies the same limit when restoring.
        if (b.Width > 200 && b.Height > 200)
        {
            _settings.WindowX = b.X; _settings.WindowY = b.Y;
            _settings.WindowW = b.Width; _settings.WindowH = b.Height;
            SaveSettings();
        }
    }

    /// <summary>
    /// Sets _exiting first so the FormClosing raised by Application.Exit is not turned into a hide.
    /// The tray icon is hidden and disposed before exit.
    /// </summary>
    void ExitApp()
    {
        _exiting = true;
        SaveWindowBounds();
        _tray.Visible = false;
        _tray.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Opens the wishlist dialog for the selected entry. It does nothing without the feature or a
    /// selection, and explains how to add a Steam identity when the entry has none.
    /// </summary>
    void OpenSteamWishlist()
    {
        if (!_features.SteamPublicInstalled)
            return;
        var entry = SelectedEntry();
        if (entry is null) return;
        if (!entry.HasSteamIdentity)
        {
            MessageBox.Show(this,
                entry.Name + " has no Steam profile or wishlist saved yet.\n\n" +
                "Select the person, click Edit, and fill in the “Steam profile / wishlist” field " +
                "(a wishlist URL, profile URL, vanity name, or SteamID64), then try again.",
                "Find game gift",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The selected row index is remembered because RefreshList rebuilds all items after the
        // dialog; it is re-selected only if that index still exists.
        int selectedIndex = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        using var form = new SteamWishlistForm(entry, _settings, _features.HumbleChoiceInstalled);
        // Persist updates when they happen, not only when the form closes.
        form.PersonChanged = SaveBirthdays;
        form.ShowDialog(this);
        RefreshList();
        if (selectedIndex >= 0 && selectedIndex < _list.Items.Count)
            _list.Items[selectedIndex].Selected = true;
    }

    void OpenChoiceCatalog()
    {
        if (!_features.HumbleChoiceInstalled)
            return;
        // Opens the catalog dialog as a modal window; it is available only when the feature is
        // installed.
        using var form = new ChoiceCatalogForm(_settings);
        form.ShowDialog(this);
    }

    void ToggleAutostart(bool enable)
    {
        // SetEnabled returns null on success or an error message to show.
        string? err = Autostart.SetEnabled(enable);
        if (err is not null)
        {
            MessageBox.Show(this, err, "Birthday Reminder",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        else
            SetStatusFlash(enable ? "Birthday Reminder will start with Windows." : "Autostart disabled.");
    }

    /// <summary>
    /// Settings are applied and the list redrawn however the dialog was closed, since the dialog
    /// receives the live _settings object.
    /// </summary>
    void OpenSettings()
    {
        using var dlg = new SettingsForm(this, _settings, _features);
        dlg.ShowDialog(this);
        ApplySettingsChanged();
        RefreshList();
    }

    public void ShowAbout()
    {
        using var dlg = new AboutForm();
        dlg.ShowDialog(this);
    }

    public void DoBackup()
    {
        // There is nothing to back up only when the list is empty and no birthday file exists.
        if (_entries.Count == 0 && !File.Exists(Paths.Birthdays))
        {
            MessageBox.Show(this, "There is nothing to back up yet.", "Backup",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Current entries are written first so the backup copies what is in memory.
        SaveBirthdays();
        // A null path from BackupBirthdays means the backup failed.
        var path = DataStore.BackupBirthdays("manual");
        MessageBox.Show(this,
            path is not null ? "Backup created:\n" + path : "Backup failed - see the log file for details.",
            "Backup", MessageBoxButtons.OK,
            path is not null ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    /// <summary>
    /// Exports all entries, not only the filtered rows. The format follows the chosen extension:
    /// ".csv" in any letter case gives CSV, and anything else gives JSON, for example "x.CSV" or
    /// "x.txt".
    /// </summary>
    public void DoExport()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Export birthdays", Filter = "JSON file (*.json)|*.json|CSV file (*.csv)|*.csv",
            FileName = $"birthdays-{DateTime.Today:yyyy-MM-dd}"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The Steam flag tells both exporters whether Steam data is included.
            if (Path.GetExtension(dlg.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(dlg.FileName, Csv.Export(_entries, _features.SteamPublicInstalled));
            else
                File.WriteAllText(dlg.FileName, BirthdayJson.Export(_entries, _features.SteamPublicInstalled));
            Logger.Log($"Exported {_entries.Count} birthdays to {dlg.FileName}");
            MessageBox.Show(this, $"Exported {_entries.Count} birthday(s) to:\n{dlg.FileName}", "Export",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Logger.Log("Export failed: " + ex.Message);
            MessageBox.Show(this, "Export failed:\n" + ex.Message, "Export",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Imports a JSON or CSV file. It reads and parses the file, asks how to treat entries matching
    /// existing ones, backs up, then appends entries with unique Ids, saves, and reports counts of
    /// added, duplicate and invalid rows.
    /// </summary>
    public void DoImport()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Import birthdays",
            Filter = "Birthday files (*.json;*.csv)|*.json;*.csv|JSON file (*.json)|*.json|CSV file (*.csv)|*.csv"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        List<BirthdayEntry> imported;
        int skippedInvalid = 0;
        try
        {
            string text = File.ReadAllText(dlg.FileName);
            // CSV rows are normalized afterwards by BirthdayJson.NormalizeImported, while JSON
            // import takes the Steam flag directly.
            imported = Path.GetExtension(dlg.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                ? Csv.Import(text, out skippedInvalid)
                : BirthdayJson.Import(text, _features.SteamPublicInstalled, out skippedInvalid);
            if (Path.GetExtension(dlg.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                BirthdayJson.NormalizeImported(imported, _features.SteamPublicInstalled);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not read that file:\n" + ex.Message, "Import",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Reached when parsing succeeded but produced no usable entries.
        if (imported.Count == 0)
        {
            MessageBox.Show(this, "No valid birthdays were found in that file.", "Import",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Keys of existing entries; dupes counts only imported entries that match these, not
        // repeats inside the file.
        var existingKeys = _entries.Select(BirthdayMath.DuplicateKey).ToHashSet();
        var dupes = imported.Where(e => existingKeys.Contains(BirthdayMath.DuplicateKey(e))).ToList();
        bool skipDupes = true;
        if (dupes.Count > 0)
        {
            var choice = MessageBox.Show(this,
                $"{dupes.Count} of {imported.Count} entries look like duplicates of birthdays you already have " +
                "(same name, day and month).\n\nYes = skip the duplicates\nNo = import everything anyway\nCancel = do not import",
                "Duplicates found", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel returns before any backup or change; Yes skips duplicates and No imports
            // everything.
            if (choice == DialogResult.Cancel) return;
            skipDupes = choice == DialogResult.Yes;
        }

        // The backup is made only once the import will actually change data.
        DataStore.BackupBirthdays("before-import");
        int added = 0, skippedDup = 0;
        var usedIds = _entries.Select(e => e.Id).ToHashSet();
        foreach (var e in imported)
        {
            // existingKeys grows as entries are added below. With skipping on, a second identical
            // row in the same file is skipped as a duplicate of the first.
            if (skipDupes && existingKeys.Contains(BirthdayMath.DuplicateKey(e))) { skippedDup++; continue; }
            // A new Id is given when the imported one is empty or collides with an existing or
            // earlier imported entry.
            if (e.Id == Guid.Empty || usedIds.Contains(e.Id)) e.Id = Guid.NewGuid();
            usedIds.Add(e.Id);
            existingKeys.Add(BirthdayMath.DuplicateKey(e));
            _entries.Add(e);
            added++;
        }
        SaveBirthdays();
        RefreshList();
        UpdateTrayTooltip();
        Logger.Log($"Import: added {added}, skipped {skippedDup} duplicates, {skippedInvalid} invalid rows from {dlg.FileName}");
        MessageBox.Show(this,
            $"Import finished.\n\nAdded: {added}\nSkipped duplicates: {skippedDup}" +
            (skippedInvalid > 0 ? $"\nInvalid rows ignored: {skippedInvalid}" : "") +
            "\n\nA backup of your previous data was saved automatically.",
            "Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Runs the reminder engine over the enlarged list, as AddOrSave does.
        _engine.AutoCheck(_entries, DateTime.Now);
    }
}
