/*
 * Holds the main window's state and its startup sequence. The constructor resolves features, runs
 * LoadData for entries, settings migration and the reminder engine, builds the UI and optionally
 * the tray. It then defers OnAppStarted through an 800 ms one-shot timer. Window visibility is
 * gated by _allowVisible in SetVisibleCore, so a minimized start keeps the window hidden until
 * ShowFromTray. Settings record which optional features were installed last run, so their enable
 * flags change only when that changes. A background task fills in missing catalog months.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BirthdayReminder;

public partial class MainForm : Form
{
    /// <summary>
    /// The in-memory list that every view and save reads; it is replaced as a whole by LoadData.
    /// </summary>
    List<BirthdayEntry> _entries = new();
    ReminderEngine _engine = null!;
    AppSettings _settings = new();
    readonly ProductFeatures _features;
    /// <summary>
    /// Null means the add form is in add mode; otherwise it holds the Id of the entry being edited.
    /// </summary>
    Guid? _editingId;
    /// <summary>
    /// While false, SetVisibleCore keeps the window hidden whatever visibility is requested.
    /// </summary>
    bool _allowVisible = true;
    /// <summary>
    /// Set only by ExitApp so FormClosing lets the close go ahead instead of hiding.
    /// </summary>
    bool _exiting;
    bool _boundsRestored;
    DateTime? _lastCheckAt;
    /// <summary>
    /// Date seen on the previous ticker tick; TickerTick compares it with today to detect midnight.
    /// </summary>
    DateTime _lastKnownDate = DateTime.Today;
    Font? _boldFont;
    string _lastCheckKind = "";
    string _lastReminderInfo = "";
    /// <summary>
    /// Windows Forms timers, so their ticks run on the UI thread alongside the controls they touch.
    /// </summary>
    readonly System.Windows.Forms.Timer _ticker = new();
    readonly System.Windows.Forms.Timer _periodic = new();

    // Tray
    NotifyIcon _tray = null!;
    ToolStripMenuItem _trayAutostartItem = null!;
    ToolStripMenuItem _trayMuteItem = null!;

    // Controls
    GroupBox _grpAdd = null!;
    TextBox _txtName = null!, _txtSearch = null!, _txtSteam = null!;
    DateTimePicker _dtpBirthday = null!;
    CheckBox _chkYearKnown = null!;
    Button _btnAdd = null!, _btnSaveEdit = null!, _btnCancelEdit = null!;
    ComboBox _cboSort = null!;
    Button _btnEdit = null!, _btnDelete = null!;
    ListView _list = null!;
    Label _lblEmpty = null!;
    Button _btnCheckNow = null!, _btnSettings = null!, _btnAbout = null!;
    Button? _btnSteamWishlist, _btnChoiceCatalog;
    ToolStripStatusLabel _lblStatus = null!;
    bool _started;

    /// <summary>
    /// LoadData must run before BuildUi, because the UI reads _settings and _features. With tray
    /// false, BuildTray is skipped and no NotifyIcon is created.
    /// </summary>
    public MainForm(bool startMinimized, bool tray = true,
        ProductFeatures? features = null, bool forceVisible = false)
    {
        // The feature set comes from the caller when given, otherwise it is loaded from the
        // application directory.
        _features = features ?? ProductFeatures.Load(AppContext.BaseDirectory);
        LoadData();
        BuildUi();
        if (tray) BuildTray();

        // forceVisible overrides both the startMinimized argument and the saved StartMinimized
        // setting.
        if (!forceVisible && (startMinimized || _settings.StartMinimized))
            _allowVisible = false;

        // OnAppStarted is delayed by 800 ms; the timer disposes itself after its single tick.
        var startupTimer = new System.Windows.Forms.Timer { Interval = 800 };
        startupTimer.Tick += (_, _) =>
        {
            startupTimer.Stop();
            startupTimer.Dispose();
            OnAppStarted();
        };
        startupTimer.Start();

        FormClosing += MainForm_FormClosing;
        // Minimizing hides the window to the tray instead of leaving it on the taskbar.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) HideToTray(); };
    }

    protected override void SetVisibleCore(bool value)
    {
        // Mono ticks Windows Forms timers only once the main form has loaded, so a swallowed
        // first show there still shows the form and at once hides it again.
        if (value && !_allowVisible && !IsHandleCreated && Type.GetType("Mono.Runtime") != null)
            base.SetVisibleCore(true);
        // The final call shows the window only when both the request and _allowVisible allow it.
        base.SetVisibleCore(_allowVisible && value);
    }

    /// <summary>
    /// Disposes the timers, tray icon and cached bold font created by this form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ticker.Dispose();
            _periodic.Dispose();
            _tray?.Dispose();
            _boldFont?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Restores saved bounds once, only if the saved size exceeds 200 pixels and the rectangle
    /// overlaps a screen's working area. Bounds saved on a monitor no longer attached therefore
    /// fall back to centering on screen.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!_boundsRestored && _settings.WindowW > 200 && _settings.WindowH > 200)
        {
            _boundsRestored = true;
            var saved = new Rectangle(_settings.WindowX, _settings.WindowY,
                                      _settings.WindowW, _settings.WindowH);
            if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(saved)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = saved;
            }
        }
    }

    /// <summary>
    /// Loads entries, migrates settings, and creates the reminder engine. Settings are saved at the
    /// end every time, so the installed-feature flags stay current.
    /// </summary>
    void LoadData()
    {
        bool hadSettings = File.Exists(Paths.Settings);
        string? settingsJsonBefore = null;
        if (hadSettings)
        {
            // The raw settings text is kept before parsing so LegacyBoolean can read old
            // properties by name.
            try { settingsJsonBefore = File.ReadAllText(Paths.Settings); } catch { }
        }

        _entries = DataStore.Load<List<BirthdayEntry>>(Paths.Birthdays);
        bool migrated = false;
        // Entries with SteamStatus "Friends" are rewritten to "Private", and the file is saved
        // only if at least one changed.
        foreach (var e in _entries.Where(e => e.SteamStatus == "Friends"))
        {
            e.SteamStatus = "Private";
            migrated = true;
        }
        if (migrated)
            SaveBirthdays();

        _settings = DataStore.Load<AppSettings>(Paths.Settings);

        // On first run or an older schema, feature flags come from legacy properties. For example,
        // an old file with PublicNetworkEnabled false disables both features, and no file at all
        // falls back to true, enabling each installed one.
        if (!hadSettings || _settings.SettingsSchemaVersion < 2)
        {
            bool oldPublicNetwork = LegacyBoolean(
                settingsJsonBefore,
                "PublicNetworkEnabled",
                true);
            bool oldChoiceAutoUpdate = LegacyBoolean(
                settingsJsonBefore,
                "ChoiceAutoUpdate",
                true);
            _settings.SteamPublicEnabled = _features.SteamPublicInstalled && oldPublicNetwork;
            _settings.HumbleChoiceEnabled = _features.HumbleChoiceInstalled && oldPublicNetwork;
            _settings.ChoiceAutoUpdate = _features.HumbleChoiceInstalled && oldChoiceAutoUpdate;
            _settings.SettingsSchemaVersion = 2;
        }
        else
        {
            // Do not silently keep an addon disabled merely because a previous
            // portable package lacked it. Enable only an installation change;
            // users can turn it off in Settings afterwards.
            if (!_features.SteamPublicInstalled)
                _settings.SteamPublicEnabled = false;
            else if (!_settings.LastSteamPublicInstalled)
                _settings.SteamPublicEnabled = true;
            // The same rule as for the Steam flag: turn off when not installed, turn on when newly
            // installed, otherwise keep the user's choice.
            if (!_features.HumbleChoiceInstalled)
            {
                _settings.HumbleChoiceEnabled = false;
                _settings.ChoiceAutoUpdate = false;
            }
            else if (!_settings.LastHumbleChoiceInstalled)
            {
                _settings.HumbleChoiceEnabled = true;
                _settings.ChoiceAutoUpdate = true;
            }
        }
        // Records this run's installation state for the comparison on the next start.
        _settings.LastSteamPublicInstalled = _features.SteamPublicInstalled;
        _settings.LastHumbleChoiceInstalled = _features.HumbleChoiceInstalled;
        SaveSettings();

        var log = DataStore.Load<List<ReminderLogEntry>>(Paths.ReminderLog);
        // The engine writes its reminder log through the callback, reads mute from the same
        // date-string rule as IsMutedToday, and reports reminders through AnnounceBirthday.
        _engine = new ReminderEngine(log, () => DataStore.Save(Paths.ReminderLog, log))
        {
            IsMuted = () => _settings.MutedDate == DateTime.Today.ToString("yyyy-MM-dd"),
            Announce = (entry, turns, second) => AnnounceBirthday(entry.Name, turns, second, manual: false)
        };
        _engine.Prune(DateTime.Now);
    }

    /// <summary>
    /// Reads a top-level boolean from raw settings JSON. It returns fallback for empty text, parse
    /// errors, a missing property, or a non-boolean value such as the string "false".
    /// </summary>
    static bool LegacyBoolean(string? json, string propertyName, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(json))
            return fallback;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(propertyName, out var value)
                && (value.ValueKind == System.Text.Json.JsonValueKind.True
                    || value.ValueKind == System.Text.Json.JsonValueKind.False)
                ? value.GetBoolean()
                : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Both savers write the whole object to its file through DataStore.
    /// </summary>
    void SaveBirthdays() => DataStore.Save(Paths.Birthdays, _entries);
    void SaveSettings() => DataStore.Save(Paths.Settings, _settings);

    /// <summary>
    /// Starts a fire-and-forget thread-pool task that fetches only the catalog months not yet
    /// stored. It returns at once unless the feature is installed, enabled and set to auto-update.
    /// </summary>
    void StartChoiceAutoUpdate()
    {
        if (!_features.HumbleChoiceInstalled || !_settings.HumbleChoiceEnabled || !_settings.ChoiceAutoUpdate)
            return;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // Give startup reminders priority, then refresh only the
                // month slugs that are missing from the catalog.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(20));
                var store = new LearnedChoiceStore();
                var known = store.KnownMonths();
                var missing = ChoicePublicHarvester.AllMonthSlugs()
                    .Where(slug => !known.Contains(slug))
                    .ToList();
                // The task stops when no month is missing, and also when the store knows no months
                // at all, so a full harvest is never started here.
                if (missing.Count == 0 || known.Count == 0)
                    return;
                Logger.Log($"Choice auto-update: harvesting {missing.Count} new month(s).");
                var result = await ChoicePublicHarvester.Harvest(missing, null, System.Threading.CancellationToken.None);
                // Merges when there are new games or when months were checked, even if no games
                // came back.
                if (result.Games.Count > 0 || result.CheckedMonths.Count > 0)
                {
                    store.Merge(result.Games, result.CheckedMonths);
                    Logger.Log($"Choice auto-update: +{result.Games.Count} public catalog entries.");
                }
                if (result.HasWarnings)
                    Logger.Log($"Choice auto-update kept existing data for " +
                               $"{result.Failures.Count} month(s) that could not be verified.");
                if (result.NotFoundMonths > 0)
                    Logger.Log($"Choice auto-update: {result.NotFoundMonths} public month page address(es) not found.");
            }
            catch (Exception ex) { Logger.Log("Choice auto-update failed: " + ex.Message); }
        });
    }
}
