// Stand-in for System.Speech.Synthesis on a machine without Windows' speech engine: it prints
// what it would say, as "[speech] ...", to standard output. Only the members the program calls.
namespace System.Speech.Synthesis;

/// <summary>What SpeakAsync returns; the stand-in speaks at once.</summary>
public class Prompt
{
}

public sealed class SpeechSynthesizer
{
    public Prompt SpeakAsync(string textToSpeak)
    {
        Console.Out.WriteLine("[speech] " + textToSpeak);
        Console.Out.Flush();
        return new Prompt();
    }
}
