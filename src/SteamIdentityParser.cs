using System;
using System.Text.RegularExpressions;

namespace BirthdayReminder;

/// <summary>
/// Normalizes the four ways a Steam account is expressed into one record:
/// the numeric Id64, a vanity ID, a profile URL, or a wishlist URL.
/// Only strings that match the strict Steam formats are accepted.
/// </summary>
public static class SteamIdentityParser
{
    // Id64 is always 17 digits and starts with 7656119.
    private static readonly Regex Id64Rx = new("^7656119\\d{10}$", RegexOptions.Compiled);
    // Vanity: 2-32 characters from the set Steam allows.
    private static readonly Regex VanityRx = new("^[A-Za-z0-9_\\-]{2,32}$", RegexOptions.Compiled);
    /// <summary>
    /// Unanchored, so the profile part may sit anywhere in the input, including after a scheme or
    /// subdomain. The id must end the path segment, so a longer number is not cut to 17 digits.
    /// </summary>
    private static readonly Regex UrlProfilesRx =
        new(@"(?:store\.steampowered\.com/wishlist|steamcommunity\.com)/profiles/(7656119\d{10})(?![^/?#])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Tried after the profiles pattern, so a URL with a numeric Id64 path is never read as a
    /// vanity. The vanity must end the path segment, as the Id64 must.
    /// </summary>
    private static readonly Regex UrlVanityRx =
        new(@"(?:store\.steampowered\.com/wishlist|steamcommunity\.com)/id/([A-Za-z0-9_\-]{2,32})(?![^/?#])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Result of interpreting one raw input string.</summary>
    public sealed record SteamIdentity(string Raw, bool IsValid, string? Id64, string? Vanity)
    {
        /// <summary>What to show where no surrounding text is needed: the Id64, else the vanity, else the raw input.</summary>
        public string? Display => Id64 ?? Vanity ?? Raw;
    }

    /// <summary>
    /// Input is trimmed before matching, so surrounding spaces are accepted.
    /// </summary>
    internal static bool IsValidId64(string? value) => !string.IsNullOrWhiteSpace(value) && Id64Rx.IsMatch(value.Trim());

    internal static bool IsValidVanity(string? value) =>
        !string.IsNullOrWhiteSpace(value) && VanityRx.IsMatch(value.Trim());

    public static SteamIdentity Parse(string? raw)
    {
        string text = (raw ?? "").Trim();
        if (text.Length == 0) return new SteamIdentity(text, false, null, null);

        // Order matters: URLs first, then a bare Id64, then the URL guard, then vanity. A bare
        // 17-digit Id64 also matches the vanity pattern, so vanity must come last.
        var profile = UrlProfilesRx.Match(text);
        if (profile.Success) return new SteamIdentity(text, true, profile.Groups[1].Value, null);

        var vanityUrl = UrlVanityRx.Match(text);
        if (vanityUrl.Success) return new SteamIdentity(text, true, null, vanityUrl.Groups[1].Value);

        if (Id64Rx.IsMatch(text)) return new SteamIdentity(text, true, text, null);

        // Anything that looks like a URL but is for another site is rejected outright;
        // a mistyped wishlist field must not silently fall back to a vanity check.
        if (text.Contains('/') || (text.Contains('.') && text.Contains("steam", StringComparison.OrdinalIgnoreCase)))
            return new SteamIdentity(text, false, null, null);

        if (VanityRx.IsMatch(text)) return new SteamIdentity(text, true, null, text);

        return new SteamIdentity(text, false, null, null);
    }

    /// <summary>
    /// Re-parses a changed user input and stores the extracted id/vanity on the record.
    /// A new input string always resets the saved id and status:
    /// a different wishlist address may point to a different account.
    /// </summary>
    public static void Apply(BirthdayEntry entry, string? rawInput)
    {
        // Clearing the field wipes the whole Steam link, including the last wishlist check time.
        string text = (rawInput ?? "").Trim();
        if (text.Length == 0)
        {
            entry.SteamInput = null;
            entry.SteamId64 = null;
            entry.SteamVanity = null;
            entry.SteamStatus = null;
            entry.WishlistCheckedAt = null;
            return;
        }

        var parsed = Parse(text);
        // Compared after trimming, so re-entering the same text with spaces keeps the saved id and
        // status.
        bool changed = entry.SteamInput != text;
        entry.SteamInput = text;
        if (!changed) return;

        entry.SteamId64 = parsed.Id64;
        entry.SteamVanity = parsed.Vanity;
        // Invalid input is still stored as typed so the user can see and correct it.
        entry.SteamStatus = parsed.IsValid ? "Linked" : "Invalid";
        entry.WishlistCheckedAt = null;
    }

    /// <summary>Short status text for the grid; "Friends" shows as "Private", an empty status as "Linked".</summary>
    public static string StatusText(BirthdayEntry e) => !e.HasSteamIdentity
        ? "-"
        : e.SteamStatus switch
        {
            "Friends" => "Private",
            "" or null => "Linked",
            _ => e.SteamStatus
        };
}
