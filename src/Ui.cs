/*
 * Builds a button that sizes itself to its text, with fixed padding and an 8px right gap.
 */
using System.Windows.Forms;

namespace BirthdayReminder;

internal static class Ui
{
    public static Button Button(string text) => new()
    {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(14, 5, 14, 5),
        Margin = new Padding(0, 0, 8, 0)
    };
}
