/*
 * Builds a fixed-size About dialog that sizes itself to its content: a single column of title,
 * version and notice labels above a row holding a license button and a Close button. The license
 * window opens modally over this dialog and is disposed when it closes.
 */
namespace BirthdayReminder;

/// <summary>Program name, version, freeware notice and the way to the license text.</summary>
public sealed class AboutForm : Form
{
    public static string AppVersion => typeof(AboutForm).Assembly.GetName().Version?.ToString(3) ?? "?";

    public AboutForm()
    {
        Text = "About Birthday Reminder";
        Name = "aboutForm";
        Font = new Font("Segoe UI", 9.75F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Together with GrowAndShrink, the form follows the layout panel's size, so no ClientSize
        // is set anywhere.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var layout = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(16)
        };
        layout.Controls.Add(new Label
        {
            Text = "Birthday Reminder",
            AutoSize = true,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 6)
        });
        layout.Controls.Add(new Label { Text = "Version " + AppVersion, AutoSize = true });
        layout.Controls.Add(new Label
        {
            Text = "Freeware. Keeps your birthdays on this PC and reminds you of them.",
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 14)
        });

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var viewLicense = Ui.Button("View license");
        viewLicense.Name = "btnViewLicense";
        // ShowDialog does not dispose the form it shows, so the using disposes the license window
        // once it closes.
        viewLicense.Click += (_, _) =>
        {
            using var license = new LicenseForm();
            license.ShowDialog(this);
        };
        var close = Ui.Button("Close");
        close.Name = "btnCloseAbout";
        // A DialogResult on the button closes the modal dialog without a Click handler;
        // AcceptButton and CancelButton give Enter and Escape the same effect.
        close.DialogResult = DialogResult.OK;
        buttons.Controls.AddRange(new Control[] { viewLicense, close });
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        AcceptButton = close;
        CancelButton = close;
    }
}
