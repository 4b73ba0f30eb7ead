/*
 * Builds the settings dialog over a shared AppSettings object. The constructor lays out the
 * controls, then LoadValues copies the current values into them; clicking OK runs SaveValues,
 * which writes them back. Cancel leaves the settings unchanged, except for the three reminder
 * toggles, which the test button writes early so the main form's test reminder matches the screen.
 * The Steam and Humble Choice groups exist only when their features are installed, so their check
 * boxes otherwise stay null and every read or write of them checks for null. Autostart is read and
 * changed through Autostart rather than through AppSettings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BirthdayReminder;

/// <summary>App settings dialog.</summary>
public class SettingsForm : Form
{
    /// <summary>
    /// Receives the button actions (test reminder, backup, export, import); the form carries out
    /// none of them itself.
    /// </summary>
    private readonly MainForm _main;
    /// <summary>
    /// Mutated in place by SaveValues and by the test button, not copied.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Decides which optional groups BuildUi creates and how tall the form starts.
    /// </summary>
    private readonly ProductFeatures _features;

    /// <summary>
    /// Assigned in BuildUi, which the constructor calls before anything reads them; null! only
    /// quiets the nullable check.
    /// </summary>
    private CheckBox _chkAutostart = null!;
    private CheckBox _chkStartMinimized = null!;
    private CheckBox _chkSpeech = null!;
    private CheckBox _chkSound = null!;
    private CheckBox _chkNotifications = null!;
    private NumericUpDown _numRepeat = null!;
    private NumericUpDown _numInterval = null!;
    /// <summary>
    /// Null unless the matching feature is installed.
    /// </summary>
    private CheckBox? _chkSteamPublic;
    private CheckBox? _chkChoicePublic;
    private CheckBox? _chkChoiceAuto;

    // Mono has no Control.DeviceDpi; the screen DPI stands in.
    private new int DeviceDpi => Compat.ScreenDpi;

    public SettingsForm(MainForm main, AppSettings settings, ProductFeatures features)
    {
        _main = main;
        _settings = settings;
        _features = features;
        // BuildUi must run first, because LoadValues writes into the controls it creates.
        BuildUi();
        LoadValues();
    }

    private void BuildUi()
    {
        // Layout is held while the controls are added and resumed at the end, so the panels are
        // measured once rather than after every addition.
        SuspendLayout();
        Text = "Settings - Birthday Reminder";
        Font = new Font("Segoe UI", 9.75f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // One column that stacks the groups; AutoScroll lets the content scroll when
        // FitToWorkingArea makes the window shorter than the content.
        var root = new TableLayoutPanel
        {
            Name = "SettingsRoot",
            Dock = DockStyle.Fill, ColumnCount = 1,
            AutoScroll = true,
            Padding = new Padding(14, 12, 14, 12)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // General
        var generalGroup = MakeGroup("GeneralSettingsGroup", "General");
        var generalFlow = VerticalFlow();
        _chkAutostart = MakeCheck("AutostartCheckBox", "Start with Windows (current user, no admin needed)");
        _chkStartMinimized = MakeCheck("StartMinimizedCheckBox", "Start minimized to the system tray");
        generalFlow.Controls.AddRange(new Control[] { _chkAutostart, _chkStartMinimized });
        generalGroup.Controls.Add(generalFlow);
        root.Controls.Add(generalGroup);

        // Reminders
        var remGroup = MakeGroup("ReminderSettingsGroup", "Reminders");
        var remTable = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, ColumnCount = 2
        };
        remTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        remTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _chkSpeech = MakeCheck("SpeechCheckBox", "Speak reminders out loud (text-to-speech)");
        _chkSound = MakeCheck("SoundCheckBox", "Play a ding sound");
        _chkNotifications = MakeCheck("NotificationsCheckBox", "Show Windows notifications");
        // Ranges are repeat 1 to 240 minutes and check interval 5 to 1440 minutes (one day).
        _numRepeat = NumberBox(1, 240);
        _numInterval = NumberBox(5, 1440);
        // Rows 0 to 2 span both columns, rows 3 and 4 pair a label with a number box, and row 5
        // holds the test button.
        AddWide(remTable, _chkSpeech, 0);
        AddWide(remTable, _chkSound, 1);
        AddWide(remTable, _chkNotifications, 2);
        remTable.Controls.Add(FieldLabel("Repeat the reminder after (minutes):"), 0, 3);
        remTable.Controls.Add(_numRepeat, 1, 3);
        remTable.Controls.Add(FieldLabel("Check for birthdays every (minutes):"), 0, 4);
        remTable.Controls.Add(_numInterval, 1, 4);

        var testBtn = Ui.Button("Play a test reminder");
        testBtn.Name = "TestReminderButton";
        testBtn.Margin = new Padding(3, 10, 3, 2);
        // Only the three toggles are copied before playing, so the test follows an unchecked
        // speech or sound box. These changes stay in the settings even if the dialog is then
        // cancelled.
        testBtn.Click += (_, _) => { ApplyReminderToggles(); _main.PlayTestReminder(); };
        AddWide(remTable, testBtn, 5);
        remGroup.Controls.Add(remTable);
        root.Controls.Add(remGroup);

        // Data
        var dataGroup = MakeGroup("DataSettingsGroup", "Your data");
        var dataFlow = VerticalFlow();
        var dataButtons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 2, 0, 6)
        };
        var backupBtn = Ui.Button("Back up now");
        backupBtn.Click += (_, _) => _main.DoBackup();
        var exportBtn = Ui.Button("Export...");
        exportBtn.Click += (_, _) => _main.DoExport();
        var importBtn = Ui.Button("Import...");
        importBtn.Click += (_, _) => _main.DoImport();
        dataButtons.Controls.AddRange(new Control[] { backupBtn, exportBtn, importBtn });
        dataFlow.Controls.Add(dataButtons);

        // A MaximumSize height of 0 means no height limit, so a long path wraps at 520 pixels
        // instead of widening the dialog.
        dataFlow.Controls.Add(new Label
        {
            Text = "Stored locally in:  " + Paths.Root,
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            ForeColor = Color.Gray,
            Margin = new Padding(3, 2, 3, 8)
        });
        var openFolderBtn = Ui.Button("Open data folder");
        openFolderBtn.Click += (_, _) => OpenDataFolder();
        dataFlow.Controls.Add(openFolderBtn);
        dataGroup.Controls.Add(dataFlow);
        root.Controls.Add(dataGroup);

        // Without the feature the group is not built and _chkSteamPublic stays null.
        if (_features.SteamPublicInstalled)
        {
            var steamGroup = MakeGroup("SteamPublicSettingsGroup", "Steam public wishlist support");
            var steamFlow = VerticalFlow();
            _chkSteamPublic = MakeCheck("SteamPublicEnabledCheckBox", "Allow public Steam profile and wishlist requests");
            steamFlow.Controls.Add(_chkSteamPublic);
            steamFlow.Controls.Add(Hint("Public pages only. Restricted wishlists are reported as unavailable."));
            steamGroup.Controls.Add(steamFlow);
            root.Controls.Add(steamGroup);
        }

        if (_features.HumbleChoiceInstalled)
        {
            var choiceGroup = MakeGroup("HumbleChoiceSettingsGroup", "Humble Choice public catalog support");
            var choiceFlow = VerticalFlow();
            _chkChoicePublic = MakeCheck("HumbleChoiceEnabledCheckBox", "Allow requests to public Humble Choice month pages");
            _chkChoiceAuto = MakeCheck("ChoiceAutoUpdateCheckBox", "Auto-update public Choice catalog data when new months are published");
            choiceFlow.Controls.AddRange(new Control[] { _chkChoicePublic, _chkChoiceAuto });
            choiceFlow.Controls.Add(Hint("Catalog appearances and public deadlines do not prove ownership or gift availability."));
            choiceGroup.Controls.Add(choiceFlow);
            root.Controls.Add(choiceGroup);
        }

        var buttonRow = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, Margin = new Padding(0)
        };
        var cancelBtn = Ui.Button("Cancel");
        // Because DialogResult is set, a click closes the dialog with Cancel and needs no handler.
        cancelBtn.DialogResult = DialogResult.Cancel;
        cancelBtn.Margin = new Padding(8, 0, 0, 0);
        var okBtn = Ui.Button("OK");
        okBtn.Padding = new Padding(24, 5, 24, 5);
        okBtn.DialogResult = DialogResult.OK;
        // SaveValues runs in the click handler, so the values are written before the dialog closes
        // with OK.
        okBtn.Click += (_, _) => SaveValues();
        // With right-to-left flow, Cancel, added first, sits at the right edge and OK sits to its
        // left.
        buttonRow.Controls.AddRange(new Control[] { cancelBtn, okBtn });
        root.Controls.Add(buttonRow);

        Controls.Add(root);
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
        // Sizes below are in 96-DPI units and are scaled to the real DPI by AutoScaleMode.Dpi.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The starting height grows with the optional groups: none gives 650, one gives 790 and
        // both give 860.
        int productRows = (_features.SteamPublicInstalled ? 1 : 0) + (_features.HumbleChoiceInstalled ? 1 : 0);
        ClientSize = new Size(600, productRows switch { 0 => 650, 1 => 790, _ => 860 });
        // Runs on Shown, after scaling has set the real pixel size, so the clamping works in
        // actual pixels.
        Shown += (_, _) => FitToWorkingArea();
        ResumeLayout(false);
        PerformLayout();
    }

    private void FitToWorkingArea()
    {
        var area = Screen.FromControl(this).WorkingArea;
        // A 12-pixel margin at 96 DPI, scaled and never below 12; at 144 DPI it is ceil(12 × 1.5)
        // = 18.
        int margin = Math.Max(12, (int)Math.Ceiling(12 * (DeviceDpi / 96f)));
        // The 480 floor keeps the dialog usable on very small screens, even if it then exceeds the
        // working area.
        int maxWidth = Math.Max(480, area.Width - margin * 2);
        int maxHeight = Math.Max(480, area.Height - margin * 2);
        // Only shrinks the window, never enlarges it.
        Size = new Size(Math.Min(Width, maxWidth), Math.Min(Height, maxHeight));
        // Keeps the window inside the working area. The inner Max keeps each upper bound from
        // falling below its lower bound when the window is larger than the area, which would make
        // Math.Clamp throw. For example, with an area from 0 to 1000 wide and a window 1100 wide,
        // the bound is Max(0, -100) = 0, so Left becomes 0.
        Location = new Point(
            Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width)),
            Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height)));
    }

    private static FlowLayoutPanel VerticalFlow() => new()
    {
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false
    };

    private static NumericUpDown NumberBox(int min, int max) => new()
    {
        Width = 90, Minimum = min, Maximum = max,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 5, 3, 5)
    };

    private static Label FieldLabel(string text) => new()
    {
        Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
        Margin = new Padding(3, 0, 12, 0)
    };

    private static Label Hint(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(520, 0),
        ForeColor = Color.Gray, Margin = new Padding(3, 2, 3, 4)
    };

    /// <summary>
    /// Spanning both columns keeps check boxes and the test button out of the narrow label column.
    /// </summary>
    private static void AddWide(TableLayoutPanel table, Control control, int row)
    {
        table.Controls.Add(control, 0, row);
        table.SetColumnSpan(control, 2);
    }

    private GroupBox MakeGroup(string name, string title) => new()
    {
        Name = name, Text = title, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
        Padding = new Padding(12, 6, 12, 10), Margin = new Padding(0, 0, 0, 12)
    };

    private CheckBox MakeCheck(string name, string text) => new()
    {
        Name = name, Text = text, AutoSize = true,
        Margin = new Padding(3, 5, 3, 5)
    };

    private void OpenDataFolder()
    {
        try
        {
            // Creating the folder first lets Explorer open it even before any data exists.
            Directory.CreateDirectory(Paths.Root);
            // The path is quoted so that a path with spaces reaches Explorer as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", "\"" + Paths.Root + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure is shown to the user instead of escaping from the click handler.
            MessageBox.Show(this, ex.Message, "Birthday Reminder");
        }
    }

    private void LoadValues()
    {
        // Read from Autostart rather than from AppSettings, so the box shows the current autostart
        // state.
        _chkAutostart.Checked = Autostart.IsEnabled();
        _chkStartMinimized.Checked = _settings.StartMinimized;
        _chkSpeech.Checked = _settings.SpeechEnabled;
        _chkSound.Checked = _settings.SoundEnabled;
        _chkNotifications.Checked = _settings.NotificationsEnabled;
        // Clamped because setting NumericUpDown.Value outside Minimum and Maximum throws; a stored
        // 0 would show as 1 here.
        _numRepeat.Value = Math.Clamp(_settings.RepeatDelayMinutes, (int)_numRepeat.Minimum, (int)_numRepeat.Maximum);
        _numInterval.Value = Math.Clamp(_settings.CheckIntervalMinutes, (int)_numInterval.Minimum, (int)_numInterval.Maximum);
        if (_chkSteamPublic is not null) _chkSteamPublic.Checked = _settings.SteamPublicEnabled;
        if (_chkChoicePublic is not null) _chkChoicePublic.Checked = _settings.HumbleChoiceEnabled;
        if (_chkChoiceAuto is not null) _chkChoiceAuto.Checked = _settings.ChoiceAutoUpdate;
    }

    /// <summary>
    /// Shared by the test button and SaveValues, so both write the same three fields.
    /// </summary>
    private void ApplyReminderToggles()
    {
        _settings.SpeechEnabled = _chkSpeech.Checked;
        _settings.SoundEnabled = _chkSound.Checked;
        _settings.NotificationsEnabled = _chkNotifications.Checked;
    }

    private void SaveValues()
    {
        ApplyReminderToggles();
        _settings.StartMinimized = _chkStartMinimized.Checked;
        // The cast loses nothing because the boxes keep the default of no decimal places.
        _settings.RepeatDelayMinutes = (int)_numRepeat.Value;
        _settings.CheckIntervalMinutes = (int)_numInterval.Value;
        if (_chkSteamPublic is not null) _settings.SteamPublicEnabled = _chkSteamPublic.Checked;
        if (_chkChoicePublic is not null) _settings.HumbleChoiceEnabled = _chkChoicePublic.Checked;
        if (_chkChoiceAuto is not null) _settings.ChoiceAutoUpdate = _chkChoiceAuto.Checked;

        // Autostart is changed only when the box differs from the current state, so pressing OK
        // without changing it does nothing here. A non-null result is an error message; the other
        // settings are already written and stay written.
        if (_chkAutostart.Checked != Autostart.IsEnabled())
        {
            string? problem = Autostart.SetEnabled(_chkAutostart.Checked);
            if (problem is not null)
                MessageBox.Show(this, problem, "Birthday Reminder",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
