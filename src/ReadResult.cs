namespace BirthdayReminder;

/// <summary>Výsledek načtení wishlistu přes oficiální Steam Web API.</summary>
public class ReadResult
{
    /// <summary>
    /// Ok reports success; Error is expected to carry the reason when it is false.
    /// </summary>
    public bool Ok { get; set; }
    public string? Id64 { get; set; }
    public string? Persona { get; set; }
    public string State { get; set; } = "";
    public string? Error { get; set; }
    public List<WishlistItem> Items { get; set; } = new();
}
