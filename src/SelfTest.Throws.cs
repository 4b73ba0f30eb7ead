namespace BirthdayReminder;

public static partial class SelfTest
{
    /// <summary>True when the action throws TException (or a type derived from it).</summary>
    private static bool Throws<TException>(Action action) where TException : Exception
    {
        try { action(); }
        catch (TException) { return true; }
        catch { }
        return false;
    }
}
