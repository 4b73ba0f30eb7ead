/*
 * Shows one person's public Steam wishlist in a dialog and can add Humble Choice lineup matches
 * beside it. The constructor loads a stored copy from WishlistCacheStore and renders it. The
 * refresh button fetches through SteamPublicClient, and ApplyWishlistResult updates the person's
 * status, the cache and the status text before RenderWishlist rebuilds the list. In Choice mode a
 * second button harvests public month data into LearnedChoiceStore and re-renders the list. Both
 * refreshes share the single _request token source, so starting either one cancels whichever is
 * still running. Each list row carries a SteamWishlistRow in its Tag, which the context menu and
 * double-click read to build Steam or Humble links.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BirthdayReminder;

public sealed class SteamWishlistForm : Form
{
    private readonly BirthdayEntry _person;
    private readonly AppSettings _settings;
    /// <summary>
    /// Fixed at construction. It decides whether the Choice columns, the Humble menu item and the
    /// Choice button exist. _choiceCatalog and _learnedChoice are only assigned when it is true.
    /// </summary>
    private readonly bool _includeChoiceMatches;
    private readonly ChoiceCatalog? _choiceCatalog;
    private readonly LearnedChoiceStore? _learnedChoice;
    /// <summary>
    /// The wishlist currently on screen, from the cache or from the last successful fetch. When it
    /// is null the list renders empty.
    /// </summary>
    private CachedWishlist? _wishlist;
    /// <summary>
    /// One source shared by both refresh operations. Each start replaces it, and it is cancelled by
    /// the Cancel button and on dispose.
    /// </summary>
    private CancellationTokenSource? _request;
    private Label _identityLabel = null!;
    private Label _stateLabel = null!;
    private Label _refreshedLabel = null!;
    private Label _statusLabel = null!;
    private ListView _wishlistList = null!;
    private Button _refreshButton = null!;
    private Button? _refreshChoiceButton;
    private Button _cancelButton = null!;
    private ToolStripMenuItem _openSteamMenuItem = null!;
    private ToolStripMenuItem? _openHumbleMenuItem;

    /// <summary>
    /// Invoked after ApplyWishlistResult has changed fields on _person, so the owner can react to
    /// the new Steam status and check time.
    /// </summary>
    public Action? PersonChanged { get; set; }

    /// <summary>
    /// Entries are looked up, stored and removed by SteamId64.
    /// </summary>
    private readonly WishlistCacheStore _cache = new();

    public SteamWishlistForm(BirthdayEntry person, AppSettings settings, bool includeChoice = false)
    {
        _person = person;
        _settings = settings;
        _includeChoiceMatches = includeChoice;
        if (_includeChoiceMatches)
        {
            _choiceCatalog = ChoiceCatalog.Load();
            _learnedChoice = new LearnedChoiceStore();
        }
        // Order matters here: the labels and list must exist before LoadCachedWishlist writes the
        // status text and RenderWishlist fills them.
        BuildUi();
        LoadCachedWishlist();
        RenderWishlist();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling lets an awaited refresh finish early. The continuations then check
            // IsDisposed before touching any control.
            _request?.Cancel();
            _request?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BuildUi()
    {
        Name = "SteamWishlistForm";
        Text = "Find game gift - " + _person.Name;
        Font = new Font("Segoe UI", 9.75F);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 500);
        // The window is wider in Choice mode to fit the three extra columns.
        ClientSize = new Size(_includeChoiceMatches ? 1080 : 820, 650);
        // If icon extraction fails, the exception is swallowed and the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { }

        var page = new TableLayoutPanel
        {
            Name = "steamWishlistRoot",
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(16, 14, 16, 12)
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Five rows: intro, details, the list (which takes all remaining height), status text and
        // the button bar.
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var heading = new Label
        {
            Name = "steamWishlistHeading",
            Text = $"Find game gift for {_person.Name}",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 5)
        };
        var explanation = new Label
        {
            Name = "steamWishlistExplanation",
            Text = _includeChoiceMatches
                ? "Reads only the public Steam wishlist. Choice columns show public lineup history; they do not establish ownership or title availability."
                : "Reads only the public Steam wishlist. Private wishlists cannot be read by this app.",
            AutoSize = true,
            MaximumSize = new Size(_includeChoiceMatches ? 1020 : 760, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 12)
        };
        var intro = new FlowLayoutPanel
        {
            Name = "steamWishlistIntro",
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };
        intro.Controls.Add(heading);
        intro.Controls.Add(explanation);
        page.Controls.Add(intro, 0, 0);

        var details = new TableLayoutPanel
        {
            Name = "steamWishlistDetails",
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 4,
            Margin = new Padding(0, 0, 0, 10)
        };
        // Caption and value pairs sit side by side, and the two value columns split the spare
        // width equally.
        details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _identityLabel = Value("steamWishlistIdentityValue");
        _stateLabel = Value("steamWishlistStateValue");
        _refreshedLabel = Value("steamWishlistRefreshedValue");
        details.Controls.Add(Caption("Profile:"), 0, 0);
        details.Controls.Add(_identityLabel, 1, 0);
        details.Controls.Add(Caption("Wishlist state:"), 2, 0);
        details.Controls.Add(_stateLabel, 3, 0);
        details.Controls.Add(Caption("Last public read:"), 0, 1);
        details.Controls.Add(_refreshedLabel, 1, 1);
        page.Controls.Add(details, 0, 1);

        _wishlistList = new ListView
        {
            Name = "steamWishlistList",
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HideSelection = false,
            MultiSelect = false,
            ShowItemToolTips = true
        };
        _wishlistList.Columns.Add(new ColumnHeader { Name = "steamWishlistTitleColumn", Text = "Wishlist title", Width = _includeChoiceMatches ? 280 : 560 });
        _wishlistList.Columns.Add(new ColumnHeader { Name = "steamWishlistAppIdColumn", Text = "Steam AppID", Width = 110 });
        if (_includeChoiceMatches)
        {
            _wishlistList.Columns.Add(new ColumnHeader { Name = "choiceMatchMonthColumn", Text = "Choice appearance", Width = 180 });
            _wishlistList.Columns.Add(new ColumnHeader { Name = "choiceMatchMeaningColumn", Text = "Public catalog result", Width = 270 });
            _wishlistList.Columns.Add(new ColumnHeader { Name = "choiceMatchDeadlineColumn", Text = "Public deadline", Width = 125 });
        }
        // A double-click opens the selected title's Steam page, the same action as the menu item.
        _wishlistList.DoubleClick += (_, _) => OpenSelectedOnSteam();
        var rowMenu = new ContextMenuStrip { Name = "giftFinderContextMenu" };
        _openSteamMenuItem = new ToolStripMenuItem("Open on Steam") { Name = "giftFinderOpenSteamMenuItem" };
        _openSteamMenuItem.Click += (_, _) => OpenSelectedOnSteam();
        rowMenu.Items.Add(_openSteamMenuItem);
        if (_includeChoiceMatches)
        {
            _openHumbleMenuItem = new ToolStripMenuItem("Open on Humble") { Name = "giftFinderOpenHumbleMenuItem" };
            _openHumbleMenuItem.Click += (_, _) => OpenSelectedChoiceMonth();
            rowMenu.Items.Add(_openHumbleMenuItem);
        }
        // Menu visibility is recomputed from the selected row each time the menu opens. With no
        // applicable action, such as after right-clicking empty space, the menu does not open at
        // all.
        rowMenu.Opening += (_, e) =>
        {
            var actions = AvailableContextActions(SelectedRow());
            _openSteamMenuItem.Visible = actions.Contains("Open on Steam", StringComparer.Ordinal);
            if (_openHumbleMenuItem is not null)
                _openHumbleMenuItem.Visible = actions.Contains("Open on Humble", StringComparer.Ordinal);
            e.Cancel = actions.Length == 0;
        };
        // A right-click moves the selection to the row under the cursor, so the menu acts on the
        // clicked row. The selection is copied with ToArray first because clearing Selected
        // changes SelectedItems during enumeration.
        _wishlistList.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var item = _wishlistList.GetItemAt(e.X, e.Y);
            foreach (ListViewItem selected in _wishlistList.SelectedItems.Cast<ListViewItem>().ToArray())
                selected.Selected = false;
            if (item is not null)
            {
                item.Selected = true;
                item.Focused = true;
            }
        };
        _wishlistList.ContextMenuStrip = rowMenu;
        page.Controls.Add(_wishlistList, 0, 2);

        _statusLabel = new Label
        {
            Name = "steamWishlistStatus",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 8, 0, 8)
        };
        page.Controls.Add(_statusLabel, 0, 3);

        var actions = new FlowLayoutPanel
        {
            Name = "steamWishlistActions",
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = true,
            Margin = Padding.Empty
        };
        _refreshButton = Ui.Button("Refresh wishlist");
        _refreshButton.Name = "steamWishlistRefreshButton";
        // The button follows the Settings switch. SetBusy reapplies the same rule after every
        // request.
        _refreshButton.Enabled = _settings.SteamPublicEnabled;
        _refreshButton.Click += async (_, _) => await RefreshWishlistAsync();
        actions.Controls.Add(_refreshButton);
        if (_includeChoiceMatches)
        {
            _refreshChoiceButton = Ui.Button("Refresh Choice deadlines");
            _refreshChoiceButton.Name = "choiceDeadlineRefreshButton";
            _refreshChoiceButton.Enabled = _settings.HumbleChoiceEnabled;
            _refreshChoiceButton.Click += async (_, _) => await RefreshChoiceDeadlinesAsync();
            actions.Controls.Add(_refreshChoiceButton);
        }
        _cancelButton = Ui.Button("Cancel");
        _cancelButton.Name = "steamWishlistCancelButton";
        _cancelButton.Enabled = false;
        _cancelButton.Click += (_, _) => _request?.Cancel();
        actions.Controls.Add(_cancelButton);
        var close = Ui.Button("Close");
        close.Name = "steamWishlistCloseButton";
        close.Click += (_, _) => Close();
        actions.Controls.Add(close);
        page.Controls.Add(actions, 0, 4);

        Controls.Add(page);
        // Enter starts a wishlist refresh and Escape closes the form.
        AcceptButton = _refreshButton;
        CancelButton = close;

        Label Caption(string text) => new()
        {
            Text = text,
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 2, 8, 4)
        };
        Label Value(string name) => new()
        {
            Name = name,
            AutoSize = true,
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 14, 4)
        };
    }

    private void LoadCachedWishlist()
    {
        // The cache is only consulted when a SteamId64 is known. Cached data takes priority over
        // the disabled notice, which takes priority over the refresh prompt.
        if (!string.IsNullOrWhiteSpace(_person.SteamId64))
            _wishlist = _cache.Get(_person.SteamId64);
        if (_wishlist is not null)
            _statusLabel.Text = "Showing the last public wishlist read stored on this PC.";
        else if (!_settings.SteamPublicEnabled)
            _statusLabel.Text = "Public Steam requests are disabled in Settings.";
        else
            _statusLabel.Text = "Refresh to read this public wishlist.";
    }

    private async Task RefreshWishlistAsync()
    {
        // This re-check still matters even though the button is disabled, because Enter reaches
        // the method through AcceptButton.
        if (!_settings.SteamPublicEnabled)
        {
            _statusLabel.Text = "Public Steam requests are disabled in Settings.";
            return;
        }
        // Any running Steam or Choice request is cancelled before a new token source replaces it.
        _request?.Cancel();
        _request?.Dispose();
        _request = new CancellationTokenSource();
        SetBusy(true);
        _statusLabel.Text = "Reading the public Steam wishlist...";
        try
        {
            var result = await SteamPublicClient.FetchWishlist(_person.SteamId64, _person.SteamVanity, _request.Token);
            // The form may have been closed while awaiting, so results are applied only if it
            // still exists.
            if (!IsDisposed) ApplyWishlistResult(result);
        }
        catch (Exception ex)
        {
            // Any exception from the fetch ends up here as status text. The displayed list is left
            // as it was.
            if (!IsDisposed) _statusLabel.Text = "The public wishlist could not be read: " + ex.Message;
        }
        finally { if (!IsDisposed) SetBusy(false); }
    }

    internal void ApplyWishlistResult(ReadResult result)
    {
        // An ID64 resolved by the read, for example from a vanity name, is written back to the
        // person.
        if (!string.IsNullOrWhiteSpace(result.Id64)) _person.SteamId64 = result.Id64;
        // The read state is mapped to a display status, and unknown states become "Unreachable". A
        // cancelled read keeps the previous status and leaves WishlistCheckedAt unchanged.
        _person.SteamStatus = result.State switch
        {
            "ok" => "Public",
            "private" => "Private",
            "unavailable" => "Unavailable",
            "invalid_profile" => "Invalid",
            "cancelled" => _person.SteamStatus,
            _ => "Unreachable"
        };
        if (result.State != "cancelled") _person.WishlistCheckedAt = DateTime.Now;
        PersonChanged?.Invoke();
        // Only a result that is both Ok and in state "ok" replaces the displayed wishlist. The ID
        // falls back to the person's stored ID, and the copy is cached only when that ID is
        // non-empty.
        if (result.Ok && result.State == "ok")
        {
            var id64 = result.Id64 ?? _person.SteamId64 ?? "";
            _wishlist = new CachedWishlist
            {
                SteamId64 = id64,
                PersonaName = result.Persona ?? "",
                State = "ok",
                FetchedAt = DateTime.Now,
                Items = result.Items ?? new List<WishlistItem>()
            };
            if (id64.Length > 0) _cache.Put(_wishlist);
            _statusLabel.Text = $"Public wishlist read: {_wishlist.Items.Count} title(s)." +
                (string.IsNullOrWhiteSpace(result.Error) ? "" : " " + result.Error);
        }
        else if (result.State is "private" or "unavailable")
        {
            if (ShouldRemoveCachedWishlist(result) && !string.IsNullOrWhiteSpace(_person.SteamId64))
                _cache.Remove(_person.SteamId64!);
            if (result.State == "private")
                _wishlist = null;
            _statusLabel.Text = result.Error ?? "Wishlist is private or unavailable.";
        }
        else if (result.State == "cancelled")
        {
            _statusLabel.Text = "Public wishlist refresh cancelled.";
        }
        else
        {
            // This branch covers "invalid_profile", which drops the cache and display, and every
            // other failure, which keeps the last read. For example, an unrecognised state with a
            // cached list yields "Public wishlist not read (state)." followed by the note about
            // the stored read.
            if (ShouldRemoveCachedWishlist(result) && !string.IsNullOrWhiteSpace(_person.SteamId64))
            {
                _cache.Remove(_person.SteamId64!);
                _wishlist = null;
            }
            var message = result.Error is null
                ? $"Public wishlist not read ({result.State})."
                : $"Public wishlist not read ({result.State}): {result.Error}";
            _statusLabel.Text = _wishlist is null
                ? message
                : message + " Showing the last public read stored on this PC.";
        }
        RenderWishlist();
    }

    /// <summary>
    /// Only these two states discard stored data. An "unavailable" result is treated as possibly
    /// temporary and keeps it.
    /// </summary>
    internal static bool ShouldRemoveCachedWishlist(ReadResult result)
        => result.State is "private" or "invalid_profile";

    private void RenderWishlist()
    {
        // The label shows the persona name with the ID when the shown wishlist has a non-empty
        // name. Otherwise it shows the raw Steam input, then the ID, then "Not linked".
        _identityLabel.Text = _wishlist?.PersonaName is { Length: > 0 } name
            ? $"{name} ({_person.SteamId64})"
            : _person.SteamInput ?? _person.SteamId64 ?? "Not linked";
        // When a list is shown but the last read was not public, for example "Unreachable" after a
        // failed refresh, the label says the rows are a cached result.
        _stateLabel.Text = _wishlist is null
            ? _person.SteamStatus ?? "Not checked"
            : _person.SteamStatus == "Public" ? "Public" : "Cached public result";
        _refreshedLabel.Text = _wishlist?.FetchedAt.ToString("g")
            ?? _person.WishlistCheckedAt?.ToString("g") ?? "Never";
        // Redraw is suspended while the list is cleared and refilled, and resumed after the loop
        // by EndUpdate.
        _wishlistList.BeginUpdate();
        _wishlistList.Items.Clear();
        // Rows are sorted by title, case-insensitive in the current culture. Without a wishlist
        // the list is simply cleared.
        var items = (_wishlist?.Items ?? new List<WishlistItem>())
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var matchesByAppId = new Dictionary<long, List<MatchResult>>();
        if (_includeChoiceMatches && _choiceCatalog is not null)
        {
            // Public catalog items are merged with learned scan games and matched against the
            // wishlist. The matches are grouped by AppId so each row below needs only a dictionary
            // lookup.
            var catalog = ChoiceCatalog.MergeLearned(_choiceCatalog.PublicItems(), _learnedChoice?.Current?.Games ?? Enumerable.Empty<ChoiceScanGame>());
            matchesByAppId = new MatchEngine().Match(catalog, items)
                .GroupBy(match => match.Wishlist.AppId)
                .ToDictionary(group => group.Key, group => group.ToList());
        }
        foreach (var item in items)
        {
            // Rows with no match get an empty list, so the Choice columns and context actions
            // treat them uniformly.
            if (!matchesByAppId.TryGetValue(item.AppId, out var matches)) matches = new List<MatchResult>();
            var rowData = new SteamWishlistRow(item, matches);
            var row = new ListViewItem(item.Name)
            {
                Name = "steamWishlistRow",
                Tag = rowData
            };
            row.SubItems.Add(item.AppId.ToString(CultureInfo.InvariantCulture));
            if (_includeChoiceMatches)
            {
                // Months are the distinct non-empty month IDs, sorted descending by ordinal
                // comparison, then formatted for display.
                var months = string.Join(", ", matches
                    .Select(match => match.CatalogItem.MonthId)
                    .Where(month => month.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .OrderByDescending(month => month, StringComparer.Ordinal)
                    .Select(PublicDataUi.FormatMonth));
                // Deadlines are formatted as yyyy-MM-dd before de-duplicating and sorting, so the
                // ordinal order equals date order. Two matches with the same date show as one
                // entry.
                var deadlines = string.Join(", ", matches
                    .Select(match => match.CatalogItem.RedeemDeadlineParsed)
                    .Where(date => date.HasValue)
                    .Select(date => date!.Value.ToString("yyyy-MM-dd"))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(date => date, StringComparer.Ordinal));
                row.SubItems.Add(months.Length > 0 ? months : "-");
                row.SubItems.Add(matches.Count > 0 ? "Appeared in the public lineup; availability unknown" : "No public catalog match");
                row.SubItems.Add(deadlines.Length > 0 ? deadlines : "-");
                if (matches.Count > 0)
                    row.ToolTipText = "Public lineup history only. This result does not establish ownership or title availability.";
            }
            _wishlistList.Items.Add(row);
        }
        _wishlistList.EndUpdate();
    }

    private async Task RefreshChoiceDeadlinesAsync()
    {
        // The method does nothing outside Choice mode, because the learned store only exists
        // there.
        if (!_includeChoiceMatches || _learnedChoice is null) return;
        if (!_settings.HumbleChoiceEnabled)
        {
            _statusLabel.Text = "Public Humble Choice requests are disabled in Settings.";
            return;
        }
        _request?.Cancel();
        _request?.Dispose();
        _request = new CancellationTokenSource();
        SetBusy(true);
        // Progress<T> captures the UI synchronization context when it is created here, so
        // harvester messages update the label on the UI thread.
        var progress = new Progress<string>(message =>
        {
            if (!IsDisposed) _statusLabel.Text = message;
        });
        try
        {
            var result = await ChoicePublicHarvester.Harvest(
                ChoicePublicHarvester.AllMonthSlugs(),
                progress,
                _request.Token);
            // If the form closed during the harvest, nothing is merged or shown.
            if (IsDisposed) return;
            // The store is merged only when the harvest returned games or checked months, so an
            // empty result leaves the learned data untouched.
            if (result.Games.Count > 0 || result.CheckedMonths.Count > 0)
                _learnedChoice.Merge(result.Games, result.CheckedMonths);

            if (result.Games.Count > 0)
            {
                // Counts games whose Deadline is not blank, for the summary text.
                var withDeadlines = result.Games.Count(game => !string.IsNullOrWhiteSpace(game.Deadline));
                _statusLabel.Text = result.HasWarnings
                    ? $"Choice refresh saved {result.Games.Count} public title(s); existing data was kept for {result.Failures.Count} month(s) that could not be verified."
                    : $"Choice refresh saved {result.Games.Count} public title(s), {withDeadlines} deadline(s).";
                // The list is re-rendered only when games were saved, since only then can the
                // match columns change.
                RenderWishlist();
            }
            else
            {
                _statusLabel.Text = result.HasWarnings
                    ? $"Choice refresh could not verify {result.Failures.Count} month(s). Existing catalog data was kept."
                    : "No new public Choice entries were found. Existing catalog data was kept.";
            }
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed) _statusLabel.Text = "Choice refresh cancelled.";
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _statusLabel.Text = "Choice refresh failed: " + ex.Message;
        }
        finally { if (!IsDisposed) SetBusy(false); }
    }

    /// <summary>
    /// Refresh buttons are enabled only when idle and allowed by Settings. The list is disabled
    /// while busy, so its menu and double-click cannot act on rows that may be rebuilt.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _refreshButton.Enabled = !busy && _settings.SteamPublicEnabled;
        if (_refreshChoiceButton is not null) _refreshChoiceButton.Enabled = !busy && _settings.HumbleChoiceEnabled;
        _cancelButton.Enabled = busy;
        _wishlistList.Enabled = !busy;
    }

    /// <summary>
    /// Finds the first row whose AppId matches. When none does, the null row is checked the same
    /// way as an empty selection.
    /// </summary>
    internal string[] ContextActionsForAppId(long appId)
    {
        var row = _wishlistList.Items.Cast<ListViewItem>()
            .Select(item => item.Tag as SteamWishlistRow)
            .FirstOrDefault(item => item is not null && item.Wishlist.AppId == appId);
        return AvailableContextActions(row);
    }

    private string[] AvailableContextActions(SteamWishlistRow? row)
    {
        var actions = new List<string>(2);
        // A missing row is passed as AppId 0. Whether that produces a link is decided by
        // TryGetSteamStoreUrl.
        if (PublicDataUi.TryGetSteamStoreUrl(row?.Wishlist.AppId ?? 0, out _))
            actions.Add("Open on Steam");
        // The Humble action needs Choice mode and at least one match whose month yields a link.
        if (_includeChoiceMatches && TryGetChoiceUrl(row, out _))
            actions.Add("Open on Humble");
        return actions.ToArray();
    }

    /// <summary>
    /// Returns null unless exactly one row is selected.
    /// </summary>
    private SteamWishlistRow? SelectedRow()
        => _wishlistList.SelectedItems.Count == 1
            ? _wishlistList.SelectedItems[0].Tag as SteamWishlistRow
            : null;

    private void OpenSelectedOnSteam()
    {
        if (PublicDataUi.TryGetSteamStoreUrl(SelectedRow()?.Wishlist.AppId ?? 0, out var url))
            PublicDataUi.OpenUrl(url, this);
    }

    private void OpenSelectedChoiceMonth()
    {
        if (TryGetChoiceUrl(SelectedRow(), out var url))
            PublicDataUi.OpenUrl(url, this);
    }

    private static bool TryGetChoiceUrl(SteamWishlistRow? row, out string url)
    {
        if (row is not null)
        {
            // Matches are tried with month IDs in descending ordinal order, and the first month
            // that produces a link is used.
            foreach (var match in row.ChoiceMatches.OrderByDescending(item => item.CatalogItem.MonthId, StringComparer.Ordinal))
            {
                if (PublicDataUi.TryGetChoiceMonthUrl(match.CatalogItem.MonthId, out url))
                    return true;
            }
        }
        // On failure the out value is an empty string, not null.
        url = "";
        return false;
    }

    /// <summary>
    /// Pairs a wishlist item with its Choice matches. An instance is kept in each ListViewItem's
    /// Tag and read back by the context actions.
    /// </summary>
    private sealed class SteamWishlistRow
    {
        public WishlistItem Wishlist { get; }
        public List<MatchResult> ChoiceMatches { get; }

        public SteamWishlistRow(WishlistItem wishlist, List<MatchResult> choiceMatches)
        {
            Wishlist = wishlist;
            ChoiceMatches = choiceMatches;
        }
    }
}
