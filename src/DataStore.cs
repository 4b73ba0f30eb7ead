using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BirthdayReminder;

/// <summary>
/// JSON file load/save with atomic write (temp file + swap), a rotating backup
/// ({MaxBackups} copies) and recovery from corrupted files (saved as *.corrupt-*.bak).
/// </summary>
public static class DataStore
{
    public const int MaxBackups = 10;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static readonly object SaveLock = new();

    /// <summary>Serializes data to UTF-8 JSON without touching the normal data directory.</summary>
    public static string SerializeIndented<T>(T data) => JsonSerializer.Serialize(data, Options);

    public static T Load<T>(string path) where T : new()
    {
        try
        {
            // A missing or blank file is treated as empty data, not as corruption.
            if (!File.Exists(path)) return new T();
            string json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return new T();
            return JsonSerializer.Deserialize<T>(json) ?? new T();
        }
        catch (Exception ex)
        {
            Logger.Log($"Could not read {Path.GetFileName(path)}: {ex.Message}");
            // Quarantine the corrupted file so the next save does not overwrite it.
            try
            {
                // Second-level timestamps keep each quarantined copy separate unless two failures
                // fall in the same second.
                string bad = path + $".corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.bak";
                File.Copy(path, bad, true);
                Logger.Log($"Corrupted file saved as {Path.GetFileName(bad)}, starting with a clean file.");
            }
            catch (Exception ex2) { Logger.Log($"Could not quarantine corrupted file: {ex2.Message}"); }
            // Callers get empty data after a failed read; the damaged file stays in place until
            // the next save replaces it.
            return new T();
        }
    }

    public static void Save<T>(string path, T data)
    {
        lock (SaveLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            // Writing to a side file first means a crash mid-write leaves the previous file whole.
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Options));
            File.Move(tmp, path, true); // atomic swap over the existing file
        }
    }

    /// <summary>Copies the current birthdays file to a timestamped backup and rotates old copies.</summary>
    public static string? BackupBirthdays(string reason)
    {
        try
        {
            if (!File.Exists(Paths.Birthdays)) return null;
            Directory.CreateDirectory(Paths.BackupsDir);
            string target = Path.Combine(Paths.BackupsDir,
                $"birthdays-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{reason}.json");
            File.Copy(Paths.Birthdays, target, true);
            PruneBackups();
            Logger.Log("Backup created: " + Path.GetFileName(target));
            return target;
        }
        catch (Exception ex) { Logger.Log("Backup failed: " + ex.Message); return null; }
    }

    /// <summary>Keeps the newest MaxBackups backups and deletes the rest.</summary>
    public static void PruneBackups()
    {
        try
        {
            var dir = new DirectoryInfo(Paths.BackupsDir);
            if (!dir.Exists) return;
            // Names share one prefix and a fixed-width timestamp, so descending name order is
            // newest first; with 12 files the 2 oldest are deleted.
            var old = dir.GetFiles("birthdays-*.json").OrderByDescending(f => f.Name).Skip(MaxBackups);
            foreach (var file in old)
            {
                // A file that cannot be deleted is left for the next prune so the backup itself
                // still succeeds.
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }
}
