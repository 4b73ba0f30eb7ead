/*
 * Exercises the optional wishlist and Choice catalog parts end to end: parsing profile addresses,
 * reading public wishlists, caching what was read, harvesting Choice months and marking wishlist
 * titles found in the catalog. Windows are opened directly or from a main window whose parts are
 * switched on through ProductFeatures and settings. Reads started from a window are waited for
 * with PumpUntil, and direct calls to the readers run through OffUiThread. Refresh and Rows are
 * the shared steps: Refresh clicks a refresh button and waits for the read to end, and Rows turns
 * a list view into rows of column texts for plain comparison.
 */
using System.Globalization;
using static BirthdayReminder.Tests.Harness;

namespace BirthdayReminder.Tests;

/// <summary>The optional public parts, read through the public-web stand-in (stubs/public-web).</summary>
public class PublicWebJobs
{
    /// <summary>
    /// Switches both optional parts on when passed to OpenMain.
    /// </summary>
    private static readonly ProductFeatures Both = new(true, true);
    /// <summary>
    /// The id64 that the gift-public profile resolves to. It is also applied directly as a profile
    /// id.
    /// </summary>
    private const string PublicId = "76561190000000101";

    /// <summary>Clicks a refresh button of a public window and waits until it is enabled again.</summary>
    private static void Refresh(Form form, string button)
    {
        var refresh = Find<Button>(form, button);
        refresh.PerformClick();
        // The read counts as over only once the button is enabled again and the status label no
        // longer starts with either progress prefix. 30 is the wait limit passed to PumpUntil.
        Assert.True(PumpUntil(() => refresh.Enabled && Find<Label>(form, "steamWishlistStatus").Text is var s
                                    && !s.StartsWith("Reading") && !s.StartsWith("Stahuji"), 30));
    }

    /// <summary>
    /// Column 0 is the title, and the remaining columns follow the list's own order.
    /// </summary>
    private static string[][] Rows(Form form, string list)
        => Find<ListView>(form, list).Items.Cast<ListViewItem>()
            .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();

    [Fact]
    public void FindGameGiftReadsThePublicWishlistWithItsNames()
    {
        using var root = new DataRoot();
        // Only the first part is switched on here, which is enough for the gift window.
        using var main = OpenMain(new ProductFeatures(true, false));
        Field<TextBox>(main, "_txtName").Text = "Robin";
        Field<DateTimePicker>(main, "_dtpBirthday").Value = new DateTime(1991, 5, 6);
        // The vanity address is stored with the entry and resolved to PublicId by the wishlist
        // read.
        Field<TextBox>(main, "_txtSteam").Text = "https://steamcommunity.com/id/gift-public/";
        Find<Button>(main, "Add birthday").PerformClick();
        Field<ListView>(main, "_list").Items[0].Selected = true;
        string[][] rows = [];
        Modal(() => Find<Button>(main, "Find game gift").PerformClick(),
            form => { Refresh(form, "Refresh wishlist"); rows = Rows(form, "steamWishlistList"); Click("Close")(form); });

        // Titles come back in alphabetical order, and an item with no name is shown as "Steam
        // item" followed by its id.
        Assert.Equal(["Copper Valley Express", "Lantern Keeper", "Orbit Gardens", "Steam item 2900099", "Tidewater Tactics"],
            rows.Select(r => r[0]));
        var saved = Assert.Single(DataStore.Load<List<BirthdayEntry>>(Paths.Birthdays));
        Assert.Equal((PublicId, "Public"), (saved.SteamId64, saved.SteamStatus));
        // All five items are cached under the resolved id.
        Assert.Equal(5, new WishlistCacheStore().Get(PublicId)?.Items.Count);
        // An address whose id or vanity runs on is refused, not cut down to another account.
        Assert.False(SteamIdentityParser.Parse("https://steamcommunity.com/profiles/" + PublicId + "2/").IsValid);
        // A suffix after the vanity is refused in the same way.
        Assert.False(SteamIdentityParser.Parse("https://steamcommunity.com/id/gift-public.old/").IsValid);
    }

    [Fact]
    public void WishlistStatesKeepOrDropTheStoredRead()
    {
        using var root = new DataRoot();
        var settings = new AppSettings { SteamPublicEnabled = true };
        // The profile's state decides whether the earlier read stays. A hidden wishlist keeps the
        // cached row, while a private or unknown profile drops it and shows none.
        var cases = new[]
        {
            // vanity, id64 stored before, status shown, stored read kept
            ("gift-hidden", "76561190000000104", "Unavailable", true),
            ("gift-private", "76561190000000102", "Private", false),
            ("gift-nobody", "76561190000000105", "Invalid", false),
        };
        foreach (var (vanity, id64, status, kept) in cases)
        {
            // Each case seeds one cached item, so a kept read shows exactly one row.
            new WishlistCacheStore().Put(new CachedWishlist { SteamId64 = id64, Items = { new WishlistItem { AppId = 7, Name = "Old" } } });
            var person = new BirthdayEntry { Name = vanity };
            SteamIdentityParser.Apply(person, vanity);
            // The id64 is set after Apply so that the read works against the cache entry seeded
            // above.
            person.SteamId64 = id64;
            using var form = new SteamWishlistForm(person, settings);
            form.Show();
            Refresh(form, "Refresh wishlist");
            Assert.Equal(status, person.SteamStatus);
            Assert.Equal(kept, new WishlistCacheStore().Get(id64) is not null);
            Assert.Equal(kept ? 1 : 0, Rows(form, "steamWishlistList").Length);
        }
    }

    [Fact]
    public void GiftFinderMarksWishlistTitlesOfAChoiceMonth()
    {
        using var root = new DataRoot();
        var person = new BirthdayEntry { Name = "Robin" };
        SteamIdentityParser.Apply(person, PublicId);
        // includeChoice adds the Choice columns. Deadlines are refreshed before the wishlist so
        // the titles can be marked against them.
        using var form = new SteamWishlistForm(person, new AppSettings { SteamPublicEnabled = true, HumbleChoiceEnabled = true }, includeChoice: true);
        form.Show();
        Refresh(form, "Refresh Choice deadlines");
        Refresh(form, "Refresh wishlist");
        var rows = Rows(form, "steamWishlistList").ToDictionary(r => r[0]);
        // Column 2 holds the Choice month and column 4 the redeem deadline. Only Lantern Keeper is
        // in a month; every other row shows a dash.
        Assert.Equal(["October 2026", "2027-11-03"], new[] { rows["Lantern Keeper"][2], rows["Lantern Keeper"][4] });
        Assert.All(rows.Values.Where(r => r[0] != "Lantern Keeper"), r => Assert.Equal("-", r[2]));
    }

    [Fact]
    public void ChoiceHarvestReadsFoundMonthsRecordsMissingPastOnesAndFlagsTheCurrentOne()
    {
        using var root = new DataRoot();
        // The current month in the form the month ids use, such as october-2026.
        string current = DateTime.Today.ToString("MMMM-yyyy", CultureInfo.InvariantCulture).ToLowerInvariant();
        // Three months are read: october-2026 is found, june-2026 is not, and the current month is
        // reported as a failure rather than as not found.
        var result = OffUiThread(() => ChoicePublicHarvester.Harvest(["october-2026", "june-2026", current], null, CancellationToken.None));
        Assert.Equal((1, 1), (result.SuccessfulMonths, result.NotFoundMonths));
        Assert.Equal(ChoiceCatalog.MonthLabel(current), Assert.Single(result.Failures).Month);
        Assert.Equal(["Lantern Keeper|2027-11-03", "Quiet Hollow|2027-11-03"],
            result.Games.Select(g => g.Title + "|" + g.Deadline).OrderBy(t => t));

        // Merging with CheckedMonths records june-2026 as known even though it has no games, and
        // leaves the current month out.
        new LearnedChoiceStore().Merge(result.Games, result.CheckedMonths);
        Assert.True(new LearnedChoiceStore().KnownMonths().SetEquals(["october-2026", "june-2026"]));
    }

    [Fact]
    public void CatalogWindowListsBundledAndLearnedEntriesAndRefreshes()
    {
        using var root = new DataRoot();
        // The catalog directory holds the bundled files, so the test's own file is deleted in
        // finally.
        Directory.CreateDirectory(ChoiceCatalog.CatalogDirectory);
        string bundled = Path.Combine(ChoiceCatalog.CatalogDirectory, "tests.json");
        File.WriteAllText(bundled, "[{\"Title\":\"Bundled Game\",\"MonthId\":\"2026-09\",\"ItemType\":\"game\",\"RedeemDeadline\":\"2027-10-01\"}]");
        try
        {
            // The learned September title repeats the bundled one and shows only once, with the
            // bundled deadline. The November title exists only as a learned entry.
            new LearnedChoiceStore().Merge([
                new ChoiceScanGame { Month = "november-2026", Title = "Harbor Lights", Deadline = "2027-12-01" },
                new ChoiceScanGame { Month = "september-2026", Title = "Bundled Game" }]);
            // Without the background update, which would race this window's refresh.
            DataStore.Save(Paths.Settings, new AppSettings { SettingsSchemaVersion = 2, LastSteamPublicInstalled = true,
                LastHumbleChoiceInstalled = true, SteamPublicEnabled = true, HumbleChoiceEnabled = true });
            using var main = OpenMain(Both);
            string[][] before = [], after = [];
            Modal(() => Find<Button>(main, "Humble Choice catalog").PerformClick(), form =>
            {
                before = Rows(form, "choiceCatalogList");
                var refresh = Find<Button>(form, "Refresh catalog");
                refresh.PerformClick();
                PumpUntil(() => refresh.Enabled, 30);
                after = Rows(form, "choiceCatalogList");
                Click("Close")(form);
            });
            // Before the refresh, the rows are ordered with the newer month first.
            Assert.Equal(["November 2026|Harbor Lights|2027-12-01", "September 2026|Bundled Game|2027-10-01"],
                before.Select(r => string.Join("|", r)));
            Assert.Contains(["October 2026", "Lantern Keeper", "2027-11-03"], after);
            // The refresh adds three rows, among them October's Lantern Keeper.
            Assert.Equal(5, after.Length);
        }
        finally { File.Delete(bundled); }
    }

    [Fact]
    public void BackgroundChoiceUpdateExtendsACatalogThatKnowsMonths()
    {
        using var root = new DataRoot();
        var store = new LearnedChoiceStore();
        // One known month is enough for the background update to run.
        store.Merge([new ChoiceScanGame { Month = "october-2026", Title = "Lantern Keeper" }]);
        using var main = OpenMain(Both);
        // The update waits 20 seconds after start so start-up reminders come first.
        Assert.True(PumpUntil(() => new LearnedChoiceStore().KnownMonths().Contains("november-2026"), 60));
        var known = new LearnedChoiceStore().KnownMonths();
        // The update also reaches back to december-2019, and it never records the current month as
        // known.
        Assert.Contains("december-2019", known);
        Assert.DoesNotContain(DateTime.Today.ToString("MMMM-yyyy", CultureInfo.InvariantCulture).ToLowerInvariant(), known);
    }
}
