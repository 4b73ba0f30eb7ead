/*
 * Shows a resizable dialog with the license text in a read-only scrolling box above a Close
 * button; the text is read from a file beside the executable. A failed read becomes message text
 * in the box. Once shown, the dialog trims itself to its display's work area.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BirthdayReminder;

public sealed class LicenseForm : Form
{
    public const string LicenseFileName = "EULA.txt";

    public static string LicensePath => Path.Combine(AppContext.BaseDirectory, LicenseFileName);

    // Mono has no Control.DeviceDpi; the screen DPI stands in.
    private new int DeviceDpi => Compat.ScreenDpi;

    /// <summary>
    /// Returns message text instead of throwing on a missing or unreadable file. Line endings
    /// become CRLF because a multiline TextBox shows a bare LF as no break.
    /// </summary>
    internal static string LoadLicenseText()
    {
        try
        {
            return File.Exists(LicensePath)
                ? File.ReadAllText(LicensePath).ReplaceLineEndings("\r\n")
                : "The license file could not be found. Reinstall Birthday Reminder or open EULA.txt from the original installer package.";
        }
        catch (Exception ex)
        {
            return "The license file could not be opened:\r\n\r\n" + ex.Message;
        }
    }

    public LicenseForm()
    {
        Text = "Birthday Reminder License";
        Name = "licenseForm";
        Font = new Font("Segoe UI", 9.75F);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(560, 400);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Row 0 takes the remaining height for the text; row 1 fits the button.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var licenseText = new TextBox
        {
            Name = "txtLicense",
            Text = LoadLicenseText(),
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.0F),
            BackColor = SystemColors.Window,
            Margin = new Padding(0, 0, 0, 10)
        };

        var close = Ui.Button("Close");
        close.Name = "btnCloseLicense";
        close.DialogResult = DialogResult.OK;
        close.Anchor = AnchorStyles.Right;
        close.Margin = new Padding(0);

        layout.Controls.Add(licenseText, 0, 0);
        layout.Controls.Add(close, 0, 1);
        Controls.Add(layout);
        // Enter and Esc both press Close, which returns OK.
        AcceptButton = close;
        CancelButton = close;
        ClientSize = new Size(680, 520);

        // Deferred to Shown so that CenterParent has already placed the form on its display.
        Shown += (_, _) =>
        {
            FitToWorkingArea();
            licenseText.SelectionStart = 0;
            licenseText.SelectionLength = 0;
            close.Focus();
        };
    }

    // The 680x520 size is a DPI-aware baseline, not a minimum monitor size. On
    // constrained displays, cap the dialog to the visible work area (preserving
    // the designed height when possible) and keep it on that display — never
    // across the taskbar — without shrinking below the 480px useful minimum.
    private void FitToWorkingArea()
    {
        Rectangle workingArea = Screen.FromControl(this).WorkingArea;
        // At least 12px and scaled by DPI: 144 DPI gives ceil(12*144/96) = 18.
        int frameMargin = Math.Max(12, (int)Math.Ceiling(12 * DeviceDpi / 96f));
        // At 96 DPI a 1024x600 work area leaves 1000x576; a 360px-high area still gets the 360
        // floor.
        int availableWidth = Math.Max(480, workingArea.Width - 2 * frameMargin);
        int availableHeight = Math.Max(360, workingArea.Height - 2 * frameMargin);

        // Lowered first because a form will not take a Size below its MinimumSize; with 360
        // available, the 400 minimum height becomes 360.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, availableWidth), Math.Min(MinimumSize.Height, availableHeight));
        Size = new Size(Math.Min(Width, availableWidth), Math.Min(Height, availableHeight));
        // Math.Max keeps each upper bound at or above the lower one, as Math.Clamp requires, when
        // the form is larger than the work area; the form then aligns to the area's left or top
        // edge.
        Location = new Point(
            Math.Clamp(Left, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - Width)),
            Math.Clamp(Top, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - Height)));
    }
}
