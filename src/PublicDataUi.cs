using System.Diagnostics;
using System.Globalization;

namespace BirthdayReminder;

/// <summary>Public web links shown in the gift finder, and handing them to the shell.</summary>
public static class PublicDataUi
{
    public static bool TryGetSteamStoreUrl(long appId, out string url)
    {
        url = appId > 0 ? "https://store.steampowered.com/app/" + appId.ToString(CultureInfo.InvariantCulture) : "";
        return appId > 0;
    }

    /// <summary>"2026-02" gives the public page of the February 2026 month.</summary>
    public static bool TryGetChoiceMonthUrl(string monthId, out string url)
    {
        url = TryParseMonth(monthId, out var month)
            ? ChoiceCatalog.MonthUrl(month.ToString("MMMM-yyyy", CultureInfo.InvariantCulture).ToLowerInvariant())
            : "";
        return url.Length > 0;
    }

    /// <summary>"2026-02" gives "February 2026"; anything else is returned unchanged.</summary>
    public static string FormatMonth(string monthId)
        => TryParseMonth(monthId, out var month) ? month.ToString("MMMM yyyy", CultureInfo.InvariantCulture) : monthId;

    public static void OpenUrl(string url, IWin32Window? owner)
    {
        try
        {
            // Opened the same way as the data folder: the shell gets the quoted address.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log("Could not open " + url + ": " + ex.Message);
            MessageBox.Show(owner, "Could not open the page:\n\n" + ex.Message, "Birthday Reminder",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static bool TryParseMonth(string? monthId, out DateTime month)
        => DateTime.TryParseExact(monthId, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out month);
}
