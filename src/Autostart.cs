using Microsoft.Win32;

namespace BirthdayReminder;

/// <summary>Start with Windows through the per-user Run key; no admin rights needed.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BirthdayReminder";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string value && value.Length > 0;
        }
        catch (Exception ex) { Logger.Log("Autostart read failed: " + ex.Message); return false; }
    }

    /// <summary>Returns null on success, else a message for the user.</summary>
    public static string? SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The app starts minimized to the tray when Windows starts it.
            if (enabled) key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\" --minimized");
            else key.DeleteValue(ValueName, false);
            Logger.Log("Autostart " + (enabled ? "enabled." : "disabled."));
            return null;
        }
        catch (Exception ex)
        {
            Logger.Log("Autostart change failed: " + ex.Message);
            return "Could not change the Windows startup setting:\n\n" + ex.Message;
        }
    }
}
