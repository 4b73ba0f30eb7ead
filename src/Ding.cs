namespace BirthdayReminder;

/// <summary>A short system sound for reminders.</summary>
public static class Ding
{
    public static void Play()
    {
        try { System.Media.SystemSounds.Asterisk.Play(); }
        catch (Exception ex) { Logger.Log("Sound failed: " + ex.Message); }
    }
}
