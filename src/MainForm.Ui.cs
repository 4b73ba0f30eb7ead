/*
 * Builds the main window in code. The layout is a four-row root table holding the add group, the
 * search and sort row, the list, and the bottom buttons, with a status strip below. Controls for
 * the two optional features are created only when _features reports them installed; otherwise
 * their fields stay unassigned and the action code checks for that. Event handlers tie each
 * control to the action methods. BuildUi runs after LoadData, since it reads _settings and
 * _features, and it ends with RefreshList so the first list matches the loaded data.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BirthdayReminder;

public partial class MainForm
{
    void BuildUi()
    {
        // Layout is suspended while the control tree is built and resumed once at the end.
        SuspendLayout();
        Name = "MainWindow";
        Text = "Birthday Reminder";
        Font = new Font("Segoe UI", 9.75f);
        StartPosition = FormStartPosition.CenterScreen;
        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 12, 14, 6) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row styles give the list row all spare height, while the other three rows size to their
        // content.
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // add-form group
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // search/sort row
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // list
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // buttons row

        // "Add a birthday" group box
        _grpAdd = new GroupBox
        {
            Text = "Add a birthday", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, Padding = new Padding(12, 6, 12, 10),
            Margin = new Padding(0, 0, 0, 10)
        };
        var addGrid = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, ColumnCount = 4
        };
        addGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        addGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        addGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The fourth column takes the remaining width so the button row spanning all four can
        // stretch.
        addGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var lblName = new Label { Text = "Name", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 4, 3, 3) };
        // Names longer than 100 characters cannot be typed.
        _txtName = new TextBox { Width = 280, Anchor = AnchorStyles.Left, Margin = new Padding(3, 0, 28, 10), MaxLength = 100 };

        var lblBirthday = new Label { Text = "Birthday", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 4, 3, 3) };
        // The range runs from 1900-01-01 to today, so future dates cannot be picked. TickerTick
        // moves MaxDate forward when the date changes.
        _dtpBirthday = new DateTimePicker
        {
            Width = 240, Anchor = AnchorStyles.Left, Margin = new Padding(3, 0, 28, 10),
            Format = DateTimePickerFormat.Custom, CustomFormat = "d MMMM yyyy",
            MinDate = new DateTime(1900, 1, 1), MaxDate = DateTime.Today
        };

        _chkYearKnown = new CheckBox
        {
            Text = "Birth year known", AutoSize = true, Anchor = AnchorStyles.Left,
            Checked = true, Margin = new Padding(3, 0, 3, 10)
        };
        // Only the display format changes; the picker still holds a year, which AddOrSave ignores
        // while the box is unchecked.
        _chkYearKnown.CheckedChanged += (_, _) =>
        {
            _dtpBirthday.CustomFormat = _chkYearKnown.Checked ? "d MMMM yyyy" : "d MMMM";
        };

        _btnAdd = Ui.Button("Add birthday");
        _btnAdd.Click += (_, _) => AddOrSave();
        // Save and Add share AddOrSave; _editingId, not the button, decides between update and
        // append.
        _btnSaveEdit = Ui.Button("Save changes");
        _btnSaveEdit.Visible = false;
        _btnSaveEdit.Click += (_, _) => AddOrSave();
        _btnCancelEdit = Ui.Button("Cancel edit");
        _btnCancelEdit.Visible = false;
        _btnCancelEdit.Click += (_, _) => CancelEdit();

        var addButtons = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(0, 2, 0, 0)
        };
        // All three buttons share one panel; StartEditSelected and CancelEdit toggle visibility so
        // that either Add alone or Save with Cancel is visible.
        addButtons.Controls.AddRange(new Control[] { _btnAdd, _btnSaveEdit, _btnCancelEdit });
        // The Steam label and box are appended to the same flow panel after the buttons, so they
        // appear on the button line.
        if (_features.SteamPublicInstalled)
        {
            var lblSteam = new Label
            {
                Name = "SteamIdentityLabel",
                Text = "Public Steam profile / wishlist (optional):",
                AutoSize = true,
                Margin = new Padding(16, 9, 6, 0)
            };
            _txtSteam = new TextBox
            {
                Name = "SteamIdentityTextBox",
                Width = 280,
                Margin = new Padding(0, 5, 3, 0)
            };
            addButtons.Controls.Add(lblSteam);
            addButtons.Controls.Add(_txtSteam);
        }

        addGrid.Controls.Add(lblName, 0, 0);
        addGrid.Controls.Add(lblBirthday, 1, 0);
        addGrid.Controls.Add(_txtName, 0, 1);
        addGrid.Controls.Add(_dtpBirthday, 1, 1);
        addGrid.Controls.Add(_chkYearKnown, 2, 1);
        // The button row sits in the third row and spans all four columns.
        addGrid.Controls.Add(addButtons, 0, 2); addGrid.SetColumnSpan(addButtons, 4);
        _grpAdd.Controls.Add(addGrid);

        // search + sort row
        var toolRow = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, ColumnCount = 7, Margin = new Padding(0, 0, 0, 8)
        };
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var lblSearch = new Label
        {
            Text = "Search", AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 0, 8, 0)
        };
        _txtSearch = new TextBox { Width = 240, Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 0, 3) };
        // Every text change rebuilds the whole list.
        _txtSearch.TextChanged += (_, _) => RefreshList();

        var lblSort = new Label
        {
            Text = "Sort by", AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(24, 0, 8, 0)
        };
        _cboSort = new ComboBox
        {
            Width = 190, Anchor = AnchorStyles.Left, DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 3, 0, 3)
        };
        _cboSort.Items.AddRange(new object[] { "Upcoming birthday", "Name", "Date (month/day)" });
        // Maps the stored SortMode to a combo index; any value other than "Name" or "Date" selects
        // "Upcoming birthday".
        _cboSort.SelectedIndex = _settings.SortMode == "Name" ? 1 : _settings.SortMode == "Date" ? 2 : 0;
        _cboSort.SelectedIndexChanged += (_, _) =>
        {
            // Writes the choice back as "Name", "Date" or "Upcoming", saves it, and re-sorts;
            // RefreshList handles "Upcoming" in its default branch.
            _settings.SortMode = _cboSort.SelectedIndex == 1 ? "Name" : _cboSort.SelectedIndex == 2 ? "Date" : "Upcoming";
            SaveSettings();
            RefreshList();
        };

        _btnEdit = Ui.Button("Edit");
        _btnEdit.Enabled = false;
        _btnEdit.Anchor = AnchorStyles.Left;
        _btnEdit.Margin = new Padding(24, 0, 8, 0);
        _btnEdit.Click += (_, _) => StartEditSelected();
        _btnDelete = Ui.Button("Delete");
        _btnDelete.Enabled = false;
        _btnDelete.Anchor = AnchorStyles.Left;
        _btnDelete.Margin = new Padding(0);
        _btnDelete.Click += (_, _) => DeleteSelected();

        toolRow.Controls.Add(lblSearch, 0, 0);
        toolRow.Controls.Add(_txtSearch, 1, 0);
        toolRow.Controls.Add(lblSort, 2, 0);
        toolRow.Controls.Add(_cboSort, 3, 0);
        toolRow.Controls.Add(_btnEdit, 4, 0);
        toolRow.Controls.Add(_btnDelete, 5, 0);

        // list area
        var listHolder = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        _list = new ListView
        {
            Name = "BirthdayList",
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, ShowItemToolTips = true
        };
        // Column widths are scaled by Ds to the window's DPI.
        _list.Columns.Add("Name", Ds(200));
        _list.Columns.Add("Birthday", Ds(135));
        _list.Columns.Add("Age", Ds(55), HorizontalAlignment.Center);
        _list.Columns.Add("In (days)", Ds(85), HorizontalAlignment.Center);
        _list.Columns.Add("Next birthday", Ds(135));
        _list.Columns.Add("Last reminded", Ds(150));
        // The Steam column is added under the same condition that RefreshList uses for its extra
        // sub-item, which keeps cells under the right headers.
        if (_features.SteamPublicInstalled)
            _list.Columns.Add("Steam", Ds(75));
        // Edit, Delete and, when present, the wishlist button are enabled only while a row is
        // selected.
        _list.SelectedIndexChanged += (_, _) =>
        {
            bool has = _list.SelectedItems.Count > 0;
            _btnEdit.Enabled = has;
            _btnDelete.Enabled = has;
            if (_btnSteamWishlist != null) _btnSteamWishlist.Enabled = has;
        };
        // Double-clicking a row starts editing it.
        _list.DoubleClick += (_, _) => StartEditSelected();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Edit", null, (_, _) => StartEditSelected());
        menu.Items.Add("Delete", null, (_, _) => DeleteSelected());
        menu.Items.Add(new ToolStripSeparator());
        // The test item plays a reminder for the selected entry without changing any data.
        menu.Items.Add("Play reminder now (test)", null, (_, _) => TestSelectedReminder());
        _list.ContextMenuStrip = menu;

        // The placeholder label fills the same panel as the list; RefreshList switches its
        // visibility and text.
        _lblEmpty = new Label
        {
            Dock = DockStyle.Fill, Text = "No birthdays saved yet.\n\nAdd your first one above 🎂\n" +
                                          "Everything is stored locally on this PC.",
            TextAlign = ContentAlignment.TopCenter, ForeColor = Color.Gray,
            BackColor = SystemColors.Window, Font = new Font("Segoe UI", 11f)
        };
        listHolder.Controls.Add(_lblEmpty);
        listHolder.Controls.Add(_list);
        // Brought to the front so that, when visible, it covers the list.
        _lblEmpty.BringToFront();

        // bottom row: check now, settings, exe location / about
        var bottomRow = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 10, 0, 2)
        };
        bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var leftButtons = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0)
        };
        _btnCheckNow = Ui.Button("Check now");
        _btnCheckNow.Click += (_, _) => ManualCheck();
        _btnSettings = Ui.Button("Settings…");
        _btnSettings.Click += (_, _) => OpenSettings();
        leftButtons.Controls.AddRange(new Control[] { _btnCheckNow, _btnSettings });
        // Find game gift starts disabled and is enabled by the list selection handler.
        if (_features.SteamPublicInstalled)
        {
            _btnSteamWishlist = Ui.Button("Find game gift");
            _btnSteamWishlist.Name = "SteamWishlistButton";
            _btnSteamWishlist.Enabled = false;
            _btnSteamWishlist.Click += (_, _) => OpenSteamWishlist();
            leftButtons.Controls.Add(_btnSteamWishlist);
        }
        if (_features.HumbleChoiceInstalled)
        {
            _btnChoiceCatalog = Ui.Button("Humble Choice catalog");
            _btnChoiceCatalog.Name = "HumbleChoiceCatalogButton";
            _btnChoiceCatalog.Click += (_, _) => OpenChoiceCatalog();
            leftButtons.Controls.Add(_btnChoiceCatalog);
        }
        _btnAbout = Ui.Button("About...");
        _btnAbout.Name = "MainAboutButton";
        // About sits in the auto-size second column, held to the right edge by the 100% first
        // column.
        _btnAbout.Margin = new Padding(8, 0, 0, 0);
        _btnAbout.Click += (_, _) => ShowAbout();
        bottomRow.Controls.Add(leftButtons, 0, 0);
        bottomRow.Controls.Add(_btnAbout, 1, 0);

        // assemble root
        root.Controls.Add(_grpAdd, 0, 0);
        root.Controls.Add(toolRow, 0, 1);
        root.Controls.Add(listHolder, 0, 2);
        root.Controls.Add(bottomRow, 0, 3);

        // status strip
        var status = new StatusStrip();
        _lblStatus = new ToolStripStatusLabel { Text = "Ready." };
        status.Items.Add(_lblStatus);

        Controls.Add(root);
        Controls.Add(status);

        // Layout values above are written for 96 DPI and scaled by the DPI auto-scale mode.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;

        ClientSize = new Size(950, 640);
        ResumeLayout(performLayout: false);
        PerformLayout();
        // The minimum size is set when the form loads, scaled by Ds: 900×560 at 96 DPI and
        // 1350×840 at 144 DPI.
        Load += (_, _) => MinimumSize = new Size(Ds(900), Ds(560));
        AcceptButton = _btnAdd;
        // Fills the list and the empty-state label from the data loaded before BuildUi.
        RefreshList();
    }
}
