/*
 * Checks one at a time the rules the windows rely on, calling date math, validation, CSV import,
 * log pruning, catalog matching, page checks, the learned and wishlist stores, failing reads and
 * settings migration directly with small inputs.
 */
using static BirthdayReminder.Tests.Harness;

namespace BirthdayReminder.Tests;

/// <summary>Rules and error paths the jobs rest on that the self-test leaves out.</summary>
public class RuleTests
{
    [Fact]
    public void LeapDayBirthdaysFallOnMarchFirstInOtherYears()
    {
        // Born on 29 February 2000. In 2027 there is no leap day, so the birthday falls on 1
        // March. That is one day after 28 February, and the age moves from 26 to 27 on that day.
        var leap = new BirthdayEntry { Name = "Leap", Month = 2, Day = 29, Year = 2000 };
        var feb28 = new DateTime(2027, 2, 28);
        Assert.Equal(new DateTime(2027, 3, 1), BirthdayMath.NextOccurrence(leap, feb28));
        Assert.Equal(1, BirthdayMath.DaysUntil(leap, feb28));
        Assert.Equal(26, BirthdayMath.CurrentAge(leap, feb28));
        Assert.Equal(27, BirthdayMath.CurrentAge(leap, feb28.AddDays(1)));
        Assert.True(BirthdayMath.IsToday(leap, feb28.AddDays(1)));
        // Without a birth year, no age can be given.
        Assert.Null(BirthdayMath.TurnsAge(new BirthdayEntry { Month = 1, Day = 1 }, 2027));
    }

    [Fact]
    public void ValidationRejectsFutureYearsAndLongNames()
    {
        // Next year lies in the future and is rejected, as are a 101-character name and 31 April.
        // 29 February 2000 is accepted.
        Assert.False(Validation.IsValidEntry("Soon", 1, 1, DateTime.Today.Year + 1));
        Assert.False(Validation.IsValidEntry(new string('x', 101), 1, 1, null));
        Assert.False(Validation.IsValidEntry("April", 4, 31, null));
        Assert.True(Validation.IsValidEntry("Leap", 2, 29, 2000));
    }

    [Fact]
    public void CsvImportNeedsItsHeaderAndCountsBadRows()
    {
        // A header without the expected column names throws rather than guessing the columns.
        Assert.Throws<FormatException>(() => Csv.Import("Who,When\nA,1\n", out _));
        // The header is matched ignoring case and surrounding spaces, and it sets the column
        // order, here Day before Month. Doubled quotes inside a quoted field become one. The row
        // with too few fields and the row with a non-number day are counted invalid; the blank
        // last line is not counted.
        var rows = Csv.Import(" NAME ,Day,Month\n\"Quote \"\"Q\"\"\",7,4\nShort,1\nNo,x,1\n\n", out int invalid);
        Assert.Equal(2, invalid);
        var entry = Assert.Single(rows);
        Assert.Equal(("Quote \"Q\"", 4, 7, (int?)null), (entry.Name, entry.Month, entry.Day, entry.Year));
    }

    [Fact]
    public void ReminderLogKeepsOnlyThisAndLastYear()
    {
        int saves = 0;
        var log = new List<ReminderLogEntry> { new() { Year = 2024 }, new() { Year = 2025 }, new() { Year = 2026 } };
        // The callback counts how often the log is saved.
        var engine = new ReminderEngine(log, () => saves++);
        // Pruning at 2026-06-01 keeps only 2025 and 2026. A second prune removes nothing and does
        // not save again, so the count stays at 1.
        engine.Prune(new DateTime(2026, 6, 1));
        Assert.Equal([2025, 2026], log.Select(l => l.Year));
        engine.Prune(new DateTime(2026, 6, 1));
        Assert.Equal(1, saves);
    }

    [Fact]
    public void MatchingFallsBackToPublicAliasesForGamesOnly()
    {
        var wishlist = new List<WishlistItem> { new() { AppId = 5, Name = "The Long Road: Director's Cut", Type = 0 } };
        var catalog = new List<ChoiceCatalogItem>
        {
            new() { Title = "Long Road", MonthId = "2026-03", Aliases = ["The Long Road - Directors Cut"] },
            new() { Title = "The Long Road: Director's Cut", MonthId = "2026-04", ItemType = "dlc" }
        };
        // The dlc entry has the exact title but is passed over. The game entry matches through its
        // alias, which gives month 2026-03.
        var match = Assert.Single(new MatchEngine().Match(catalog, wishlist));
        Assert.Equal((MatchKind.PublicCatalogAlias, "2026-03"), (match.Kind, match.CatalogItem.MonthId));
    }

    [Fact]
    public void ChoicePagesWithoutTheContentGroupAreNotRead()
    {
        // Only a JSON script holding tpkds as an array counts. The object form and a script that
        // is not marked as JSON do not.
        Assert.True(ChoiceCatalog.ContentGroupPresent("<script type=\"application/json\">{\"a\":[{\"tpkds\":[]}]}</script>"));
        Assert.False(ChoiceCatalog.ContentGroupPresent("<script type=\"application/json\">{\"tpkds\":{}}</script>"));
        Assert.False(ChoiceCatalog.ContentGroupPresent("<script>{\"tpkds\":[]}</script><p>Sold out</p>"));
        // Text that is not a month id is returned unchanged.
        Assert.Equal("not-a-month", ChoiceCatalog.MonthLabel("not-a-month"));
        Assert.Equal("2026-13", PublicDataUi.FormatMonth("2026-13"));
    }

    [Fact]
    public void LearnedGamesOfTheSameMonthAndTitleAreReplaced()
    {
        using var root = new DataRoot();
        var store = new LearnedChoiceStore();
        // An empty store has no Current.
        Assert.Null(store.Current);
        store.Merge([new ChoiceScanGame { Month = "may-2026", Title = "Same" }]);
        // A title that differs only in case within the same month replaces the older game and
        // brings its deadline. The same title in another month stays separate.
        store.Merge([new ChoiceScanGame { Month = "may-2026", Title = "same", Deadline = "2027-06-01" },
                     new ChoiceScanGame { Month = "june-2026", Title = "Same" }]);
        var games = new LearnedChoiceStore().Current!.Games;
        Assert.Equal(["may-2026|2027-06-01", "june-2026|"], games.Select(g => g.Month + "|" + g.Deadline));
    }

    [Fact]
    public void CachedWishlistsAreServedOnlyWhenReadOk()
    {
        using var root = new DataRoot();
        var store = new WishlistCacheStore();
        // A read in private state is stored but not served. A removed id is gone even for a new
        // store instance.
        store.Put(new CachedWishlist { SteamId64 = "76561190000000001", State = "private" });
        store.Put(new CachedWishlist { SteamId64 = "76561190000000002" });
        Assert.Null(new WishlistCacheStore().Get("76561190000000001"));
        store.Remove("76561190000000002");
        Assert.Null(new WishlistCacheStore().Get("76561190000000002"));
    }

    [Fact]
    public void PublicReadsFailCleanly()
    {
        // A read of this address throws HttpRequestException.
        Assert.Throws<HttpRequestException>(() => OffUiThread(() => PublicWeb.GetStringAsync("https://example.org/", CancellationToken.None)));
        // A month page that cannot be read returns null, while the same call with a cancelled
        // token throws.
        Assert.Null(OffUiThread(() => ChoiceMonthScanner.FetchUrl(ChoiceCatalog.MonthUrl("june-2026"), CancellationToken.None)));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => OffUiThread(() => ChoiceMonthScanner.FetchUrl(ChoiceCatalog.MonthUrl("october-2026"), cancelled.Token)));
        // Wishlist reads report cancellation and an invalid vanity through State instead of
        // throwing.
        Assert.Equal("cancelled", OffUiThread(() => SteamPublicClient.FetchWishlist(null, "gift-public", cancelled.Token)).State);
        Assert.Equal("invalid_profile", OffUiThread(() => SteamPublicClient.FetchWishlist("123", "not a vanity!", CancellationToken.None)).State);
    }

    [Fact]
    public void StartMigratesLegacyStateAndFollowsInstalledParts()
    {
        using var root = new DataRoot();
        // Legacy data: the Friends status is changed to Private on start.
        DataStore.Save(Paths.Birthdays, new List<BirthdayEntry> { new() { Name = "Old", Month = 1, Day = 1, SteamInput = "x", SteamStatus = "Friends" } });
        // The old settings keys set PublicNetworkEnabled to false, which turns both public parts
        // off while ChoiceAutoUpdate is kept; the schema version becomes 2.
        File.WriteAllText(Paths.Settings, "{\"PublicNetworkEnabled\":false,\"ChoiceAutoUpdate\":true}");
        using (OpenMain(new ProductFeatures(true, true))) { }
        Assert.Equal("Private", DataStore.Load<List<BirthdayEntry>>(Paths.Birthdays)[0].SteamStatus);
        var settings = DataStore.Load<AppSettings>(Paths.Settings);
        Assert.Equal((false, false, true, 2), (settings.SteamPublicEnabled, settings.HumbleChoiceEnabled, settings.ChoiceAutoUpdate, settings.SettingsSchemaVersion));

        // A newly installed part is switched on once; one that is gone is switched off.
        settings.LastSteamPublicInstalled = false;
        DataStore.Save(Paths.Settings, settings);
        // The first part now counts as newly installed and is switched on. The second part is
        // reported missing, so it and ChoiceAutoUpdate are switched off.
        using (OpenMain(new ProductFeatures(true, false))) { }
        settings = DataStore.Load<AppSettings>(Paths.Settings);
        Assert.Equal((true, false, false), (settings.SteamPublicEnabled, settings.HumbleChoiceEnabled, settings.ChoiceAutoUpdate));
    }
}
