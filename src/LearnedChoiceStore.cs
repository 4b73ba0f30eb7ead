namespace BirthdayReminder;

/// <summary>What was learned from public Choice month pages: their games and the months checked.</summary>
public class LearnedChoiceData
{
    public List<ChoiceScanGame> Games { get; set; } = new();
    public List<string> CheckedMonths { get; set; } = new();   // month slugs
}

/// <summary>The learned Choice months, one JSON file under Paths.Root.</summary>
public sealed class LearnedChoiceStore
{
    // One lock for every instance, so merges from the UI and the background update cannot lose
    // each other's months.
    private static readonly object MergeLock = new();

    public static string FilePath => Path.Combine(Paths.Root, "choice-learned.json");

    /// <summary>Null while no file exists.</summary>
    public LearnedChoiceData? Current { get; private set; }

    public LearnedChoiceStore()
    {
        if (File.Exists(FilePath)) Current = DataStore.Load<LearnedChoiceData>(FilePath);
    }

    public HashSet<string> KnownMonths()
    {
        var data = Current ?? new LearnedChoiceData();
        return new HashSet<string>(data.Games.Select(game => game.Month).Concat(data.CheckedMonths), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Adds the games (the same month and title replaces) and the checked months.</summary>
    public void Merge(IEnumerable<ChoiceScanGame> games, IEnumerable<string>? checkedMonths = null)
    {
        lock (MergeLock)
        {
            // Re-read under the lock, so another instance's merge is kept; a missing file loads empty.
            var data = DataStore.Load<LearnedChoiceData>(FilePath);
            foreach (var game in games)
            {
                data.Games.RemoveAll(old => string.Equals(old.Month, game.Month, StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(old.Title, game.Title, StringComparison.OrdinalIgnoreCase));
                data.Games.Add(game);
            }
            foreach (var month in checkedMonths ?? [])
                if (!data.CheckedMonths.Contains(month, StringComparer.OrdinalIgnoreCase)) data.CheckedMonths.Add(month);
            DataStore.Save(FilePath, data);
            Current = data;
        }
    }
}
