using System.Runtime.CompilerServices;
using System.Speech.Synthesis;

namespace BirthdayReminder;

/// <summary>Text-to-speech for reminders through one shared synthesizer.</summary>
public static class Speech
{
    // Typed as object so this class loads even where System.Speech is missing.
    private static object? _synthesizer;

    /// <summary>Starts speaking without waiting; false, logged, when no engine can be had.</summary>
    public static bool Speak(string text)
    {
        try
        {
            SpeakAsync(text);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("Speech failed: " + ex.Message);
            return false;
        }
    }

    // Kept apart so a missing System.Speech assembly fails inside Speak's try/catch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SpeakAsync(string text)
    {
        var synthesizer = (SpeechSynthesizer)(_synthesizer ??= new SpeechSynthesizer());
        synthesizer.SpeakAsync(text);
    }
}
