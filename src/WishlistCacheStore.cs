/*
 * Keeps public Steam wishlist reads in one JSON file under Paths.Root, at most one entry per
 * 64-bit Steam id. The constructor loads the file once. Put and Remove change that in-memory copy
 * and write the whole file back. Only ids that SteamIdentityParser accepts are stored or looked
 * up, and each stored entry is stamped with this store's Source and SchemaVersion.
 */
using System.Text.Json.Serialization;

namespace BirthdayReminder;

/// <summary>One public wishlist read, as stored on this PC.</summary>
public class CachedWishlist
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    /// <summary>
    /// Get serves only entries whose State is "ok"; other states stay in the file but are never
    /// returned.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "ok";
    [JsonPropertyName("steamId64")] public string SteamId64 { get; set; } = "";
    [JsonPropertyName("personaName")] public string PersonaName { get; set; } = "";
    [JsonPropertyName("fetchedAt")] public DateTime FetchedAt { get; set; }
    [JsonPropertyName("items")] public List<WishlistItem> Items { get; set; } = new();
}

/// <summary>The public wishlist cache file; the legacy wishlists.json is never read.</summary>
public sealed class WishlistCacheStore
{
    /// <summary>
    /// This and SchemaVersion must match the file header. After a change to either, an existing
    /// file loads as empty, and the first Put overwrites it.
    /// </summary>
    public const string Source = "steam-public-v1";
    public const int SchemaVersion = 1;

    public static string FilePath => Path.Combine(Paths.Root, "public-wishlists.json");

    private sealed class CacheFile
    {
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("wishlists")] public List<CachedWishlist> Wishlists { get; set; } = new();
    }

    private readonly CacheFile _file;

    public WishlistCacheStore()
    {
        var loaded = DataStore.Load<CacheFile>(FilePath);
        // A file of another origin or schema counts as empty, so none of its entries are served.
        _file = loaded.Source == Source && loaded.SchemaVersion == SchemaVersion
            ? loaded
            : new CacheFile { Source = Source, SchemaVersion = SchemaVersion };
    }

    /// <summary>The stored public read for that id, or null.</summary>
    public CachedWishlist? Get(string id64)
        => SteamIdentityParser.IsValidId64(id64)
            ? _file.Wishlists.FirstOrDefault(w => w.SteamId64 == id64 && w.Source == Source
                                                  && w.SchemaVersion == SchemaVersion && w.State == "ok")
            : null;

    public void Put(CachedWishlist wishlist)
    {
        // An invalid id is ignored without saving.
        if (!SteamIdentityParser.IsValidId64(wishlist.SteamId64)) return;
        wishlist.Source = Source;
        wishlist.SchemaVersion = SchemaVersion;
        // All entries for the id are removed before adding, whatever their old source or state, so
        // at most one remains.
        _file.Wishlists.RemoveAll(w => w.SteamId64 == wishlist.SteamId64);
        _file.Wishlists.Add(wishlist);
        DataStore.Save(FilePath, _file);
    }

    public void Remove(string id64)
    {
        // The file is written only when an entry was removed; an unknown id leaves it untouched.
        if (_file.Wishlists.RemoveAll(w => w.SteamId64 == id64) > 0) DataStore.Save(FilePath, _file);
    }
}
