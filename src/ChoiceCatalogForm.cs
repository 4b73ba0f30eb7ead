/*
 * Shows the bundled public catalog merged with months learned from earlier public page reads,
 * newest month first, and can refresh it by harvesting every month page. A refresh runs only while
 * HumbleChoiceEnabled is on. Progress messages go to the status label, and new games and checked
 * months are merged into the learned store before the list is rebuilt from disk. One cancellation
 * source is kept per refresh and cancelled when the form is disposed. UI writes after the await
 * are guarded by IsDisposed checks.
 */
using System.Globalization;

namespace BirthdayReminder;

/// <summary>The standalone public Humble Choice catalog: bundled entries plus months learned from public pages.</summary>
public sealed class ChoiceCatalogForm : Form
{
    private readonly AppSettings _settings;
    private readonly ListView _list;
    private readonly Label _status;
    private readonly Button _refresh;
    /// <summary>
    /// The running refresh's source, or null before the first one; Dispose cancels it so an
    /// in-flight harvest stops when the window goes away.
    /// </summary>
    private CancellationTokenSource? _request;

    public ChoiceCatalogForm(AppSettings settings)
    {
        _settings = settings;
        Name = "ChoiceCatalogForm";
        Text = "Humble Choice catalog";
        Font = new Font("Segoe UI", 9.75F);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 420);
        ClientSize = new Size(760, 560);

        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 14, 16, 12) };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The list row takes all spare height, and the status and button rows below it size to
        // their content.
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _list = new ListView
        {
            Name = "choiceCatalogList",
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = false
        };
        _list.Columns.Add(new ColumnHeader { Name = "choiceCatalogMonthColumn", Text = "Month", Width = 150 });
        _list.Columns.Add(new ColumnHeader { Name = "choiceCatalogTitleColumn", Text = "Title", Width = 400 });
        _list.Columns.Add(new ColumnHeader { Name = "choiceCatalogDeadlineColumn", Text = "Public deadline", Width = 130 });
        page.Controls.Add(_list, 0, 0);

        _status = new Label
        {
            Name = "choiceCatalogStatus",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 8, 0, 8)
        };
        page.Controls.Add(_status, 0, 1);

        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        _refresh = Ui.Button("Refresh catalog");
        _refresh.Name = "choiceCatalogRefreshButton";
        _refresh.Enabled = _settings.HumbleChoiceEnabled;
        // RefreshAsync catches the harvest's failures and cancellation itself, so this async
        // handler does not pass them to the message loop.
        _refresh.Click += async (_, _) => await RefreshAsync();
        var close = Ui.Button("Close");
        close.Name = "choiceCatalogCloseButton";
        close.Click += (_, _) => Close();
        actions.Controls.AddRange(new Control[] { _refresh, close });
        page.Controls.Add(actions, 0, 2);

        Controls.Add(page);
        CancelButton = close;
        LoadList();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _request?.Cancel();
            _request?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void LoadList()
    {
        // Both the catalog files and the learned file are read fresh on each call, so the list
        // shows what a refresh has just saved. MergeLearned drops learned games whose month and
        // normalized title the catalog already has.
        var items = ChoiceCatalog.MergeLearned(ChoiceCatalog.Load().PublicItems(),
            new LearnedChoiceStore().Current?.Games ?? []);
        _list.BeginUpdate();
        _list.Items.Clear();
        // Newest month first; titles alphabetical within a month.
        foreach (var item in items.OrderByDescending(i => i.MonthId, StringComparer.Ordinal)
                                  .ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // yyyy-MM strings sort chronologically under ordinal comparison. An empty MonthId,
            // from a slug that did not parse, sorts last and shows an empty Month cell.
            var row = new ListViewItem(PublicDataUi.FormatMonth(item.MonthId)) { Tag = item };
            row.SubItems.Add(item.Title);
            // A deadline that is missing or not in yyyy-MM-dd form shows as "-".
            row.SubItems.Add(item.RedeemDeadlineParsed?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-");
            _list.Items.Add(row);
        }
        _list.EndUpdate();
        _status.Text = items.Count == 0
            ? "No public catalog entries yet. Refresh to read the public month pages."
            : $"{items.Count} public catalog entries.";
    }

    private async Task RefreshAsync()
    {
        if (!_settings.HumbleChoiceEnabled)
        {
            _status.Text = "Public Humble Choice requests are disabled in Settings.";
            return;
        }
        _request?.Dispose();
        _request = new CancellationTokenSource();
        _refresh.Enabled = false;
        // A Progress created on the UI thread posts its callbacks back to that thread, so the
        // label can be set directly. The check drops messages that arrive after the window has
        // closed.
        var progress = new Progress<string>(message => { if (!IsDisposed) _status.Text = message; });
        try
        {
            var result = await ChoicePublicHarvester.Harvest(ChoicePublicHarvester.AllMonthSlugs(), progress, _request.Token);
            // If the window closed during the harvest, nothing is saved and the list is not
            // rebuilt.
            if (IsDisposed) return;
            // The merge is skipped when nothing was learned, so an empty result never rewrites the
            // learned file.
            if (result.Games.Count > 0 || result.CheckedMonths.Count > 0)
                new LearnedChoiceStore().Merge(result.Games, result.CheckedMonths);
            LoadList();
            // This replaces the entry count that LoadList just wrote.
            _status.Text = $"Catalog refreshed: {result.SuccessfulMonths} month(s) read, {result.Games.Count} title(s)." +
                (result.HasWarnings ? $" {result.Failures.Count} month(s) could not be verified." : "");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Log("Choice catalog refresh failed: " + ex.Message);
            if (!IsDisposed) _status.Text = "Catalog refresh failed: " + ex.Message;
        }
        finally { if (!IsDisposed) _refresh.Enabled = _settings.HumbleChoiceEnabled; }
    }
}
