/*
 * Appends timestamped lines to a log file under Paths.Root, one writer at a time under a lock.
 * When the file passes 1,000,000 bytes it is copied over a single .old file and deleted first. Any
 * failure is swallowed.
 */
using System;
using System.IO;

namespace BirthdayReminder;

/// <summary>Light, thread-safe file log with rotation.</summary>
public static class Logger
{
    private static readonly object Lock = new();

    public static void Log(string message)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Paths.Root);
                if (File.Exists(Paths.LogFile) && new FileInfo(Paths.LogFile).Length > 1_000_000)
                {
                    File.Copy(Paths.LogFile, Paths.LogFile + ".old", true);
                    File.Delete(Paths.LogFile);
                }
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never bring the app down */ }
    }
}
