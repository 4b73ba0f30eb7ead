/*
 * Runs an offline self-check of the application and writes a plain-text PASS/FAIL report to a
 * file. Run points the shared Paths.Root at a fresh temporary directory and calls each Test* group
 * in a fixed order. Afterwards it restores the previous root and deletes the temporary tree. Every
 * group reports through Check or Fail, which update the static counters and the Output buffer, and
 * the process exit code is 0 only when nothing failed. Several groups move Paths.Root into their
 * own subdirectory, so they rely on Run having redirected it first and restoring it later. The
 * repository and package groups write a SKIP line instead of checks when their inputs are absent.
 */
using System.Net.Http;
using System.Text;

namespace BirthdayReminder;

/// <summary>
/// Headless offline verification for the public build. It contains no account interaction,
/// private endpoint, imported inventory fixture, credential, or embedded data source.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Report buffer shared by every check. Run clears it first, so a second Run in the same
    /// process starts a fresh report instead of appending to the previous one.
    /// </summary>
    private static readonly StringBuilder Output = new();
    /// <summary>
    /// Only Check increments this counter.
    /// </summary>
    private static int _passed;
    /// <summary>
    /// Incremented by Fail, which Check calls on a false condition and Run calls directly for a
    /// crash. A crash therefore always turns the exit code into 1.
    /// </summary>
    private static int _failed;
    /// <summary>
    /// Per-run scratch directory under the system temp path. Groups build their file paths beneath
    /// it, and Run deletes it recursively at the end.
    /// </summary>
    private static string _root = "";

    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise. The report is written after cleanup, and any
    /// error while writing it is swallowed, so the exit code is returned even when resultsFile
    /// cannot be created.
    /// </summary>
    public static int Run(string resultsFile)
    {
        Output.Clear();
        _passed = _failed = 0;
        // Saved so the finally block can put it back. The groups below redirect Paths.Root, and
        // without the restore the application would be left pointing at a directory that has just
        // been deleted.
        var savedRoot = Paths.Root;
        // The GUID in "N" format is 32 hex digits with no dashes, so repeated or concurrent runs
        // never share a scratch directory.
        _root = Path.Combine(Path.GetTempPath(), "BirthdayReminder-PublicSelfTest-" + Guid.NewGuid().ToString("N"));
        Paths.Root = _root;
        Directory.CreateDirectory(_root);
        try
        {
            // WinForms configuration must be initialised before the UI groups construct any form.
            ApplicationConfiguration.Initialize();
            // Groups run in this order. An exception escaping any group is caught below and
            // recorded as one FAIL line, and the groups after it do not run.
            TestStorage();
            TestBirthdayMath();
            TestCsvAndValidation();
            TestReminderEngine();
            TestSteamIdentity();
            TestProductFeatures();
            TestPublicWebBoundary();
            TestPublicCache();
            TestChoiceAndMatching();
            TestProgramLaunchSemantics();
            TestUiComposition();
            TestAboutAndLicense();
            TestRepositoryContract();
            TestPackagedPayload();
        }
        catch (Exception ex) { Fail("selftest crashed: " + ex); }
        finally
        {
            // Restored before the report is written, so the report path is unaffected by the
            // redirection.
            Paths.Root = savedRoot;
            // Best-effort cleanup. A delete failure, such as a file still held open, is ignored
            // and does not change the result.
            try { Directory.Delete(_root, true); } catch { }
        }

        // The summary line always comes last, after every PASS, FAIL and SKIP line.
        Output.AppendLine();
        Output.AppendLine($"RESULT: {_passed} passed, {_failed} failed");
        try
        {
            // GetFullPath resolves a relative results path against the current directory.
            // GetDirectoryName can return null for a root path, which the blank check below
            // covers.
            var dir = Path.GetDirectoryName(Path.GetFullPath(resultsFile));
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(resultsFile, Output.ToString());
        }
        catch { }
        // Exit code for the calling process or script.
        return _failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Records one named assertion. Passing conditions are logged with a "PASS  " prefix, and
    /// failing ones go through Fail.
    /// </summary>
    private static void Check(bool condition, string name)
    {
        if (condition) { _passed++; Output.AppendLine("PASS  " + name); }
        else Fail(name);
    }

    /// <summary>
    /// Logs with a "FAIL  " prefix. It is also called directly when a group crashes, so the crash
    /// text becomes a single failure entry.
    /// </summary>
    private static void Fail(string name)
    {
        _failed++;
        Output.AppendLine("FAIL  " + name);
    }

    /// <summary>
    /// Exercises the JSON persistence layer against files under the scratch root. The cases are a
    /// normal round trip, a missing file, a corrupt file, and pruning of the backups directory.
    /// </summary>
    private static void TestStorage()
    {
        var path = Path.Combine(_root, "roundtrip.json");
        var data = new List<BirthdayEntry> { new() { Name = "Alice", Month = 4, Day = 7, Year = 1990 } };
        DataStore.Save(path, data);
        var loaded = DataStore.Load<List<BirthdayEntry>>(path);
        Check(loaded.Count == 1 && loaded[0].Name == "Alice" && loaded[0].Year == 1990, "storage: JSON round trip");
        // The test expects Save to write through a sibling ".tmp" file and leave none behind once
        // the write completes.
        Check(!File.Exists(path + ".tmp"), "storage: atomic temp file removed");

        // A missing file is expected to give an empty list rather than null or an exception.
        Check(DataStore.Load<List<BirthdayEntry>>(Path.Combine(_root, "missing.json")).Count == 0, "storage: missing file returns fresh collection");

        var corrupt = Path.Combine(_root, "corrupt.json");
        File.WriteAllText(corrupt, "{not-json");
        // Malformed JSON is expected to give an empty list, not an exception.
        Check(DataStore.Load<List<BirthdayEntry>>(corrupt).Count == 0, "storage: corrupt file returns fresh collection");
        // Exactly one quarantined copy, corrupt.json.corrupt-<suffix>.bak, is expected. A second
        // corrupt load in this same directory would break the count of one.
        Check(Directory.GetFiles(_root, "corrupt.json.corrupt-*.bak").Length == 1, "storage: corrupt input quarantined");

        // Paths.Birthdays and Paths.BackupsDir are derived from Paths, whose Root Run has
        // redirected to the scratch directory.
        DataStore.Save(Paths.Birthdays, data);
        Directory.CreateDirectory(Paths.BackupsDir);
        // Thirteen backup names differ only in a zero-padded counter (000 to 012), so they sort by
        // name in creation order. The check expects pruning to leave exactly DataStore.MaxBackups
        // files, removing from the lowest counter first.
        for (int i = 0; i < 13; i++)
            File.WriteAllText(Path.Combine(Paths.BackupsDir, $"birthdays-20260812-120000-{i:D3}-seed.json"), "[]");
        DataStore.PruneBackups();
        Check(Directory.GetFiles(Paths.BackupsDir, "birthdays-*.json").Length == DataStore.MaxBackups &&
              !File.Exists(Path.Combine(Paths.BackupsDir, "birthdays-20260812-120000-000-seed.json")),
              "storage: backup retention removes the oldest entries");
    }

    /// <summary>
    /// Checks date arithmetic with fixed reference dates instead of the clock, so results do not
    /// depend on the day the test runs. The one exception is the unknown-year case, which uses
    /// DateTime.Today.
    /// </summary>
    private static void TestBirthdayMath()
    {
        // Worked case: with a birth year of 2000 and a reference year of 2026, the age is 25 on
        // the day before the birthday and 26 on the day itself. TurnsAge gives the year
        // difference, 26.
        var e = new BirthdayEntry { Name = "Known", Month = 5, Day = 20, Year = 2000 };
        Check(BirthdayMath.IsToday(e, new DateTime(2026, 5, 20)), "math: birthday is today");
        Check(BirthdayMath.DaysUntil(e, new DateTime(2026, 5, 19)) == 1, "math: days until next occurrence");
        Check(BirthdayMath.NextOccurrence(e, new DateTime(2026, 5, 21)) == new DateTime(2027, 5, 20), "math: wraps to next year");
        Check(BirthdayMath.CurrentAge(e, new DateTime(2026, 5, 19)) == 25 &&
              BirthdayMath.CurrentAge(e, new DateTime(2026, 5, 20)) == 26, "math: current age boundary");
        Check(BirthdayMath.TurnsAge(e, 2026) == 26, "math: turns age");
        // An entry with no Year must report a null age, not zero.
        Check(BirthdayMath.CurrentAge(new BirthdayEntry { Name = "Unknown", Month = 8, Day = 1 }, DateTime.Today) is null,
            "math: unknown year has no age");
        // A February 29 birthday is expected to fall on March 1 in a non-leap year and to stay on
        // February 29 in a leap year.
        var leap = new BirthdayEntry { Name = "Leap", Month = 2, Day = 29, Year = 2000 };
        Check(BirthdayMath.EffectiveDateInYear(leap, 2025) == new DateTime(2025, 3, 1), "math: leap birthday falls back to March 1");
        Check(BirthdayMath.EffectiveDateInYear(leap, 2028) == new DateTime(2028, 2, 29), "math: leap birthday stays February 29 in leap year");
        // DuplicateKey is expected to trim and lowercase the name and to zero-pad month and day,
        // giving name|MM|DD.
        Check(BirthdayMath.DuplicateKey(" Alice ", 4, 7) == "alice|04|07", "math: duplicate key normalized");
    }

    /// <summary>
    /// Covers CSV and JSON export and import with and without the optional Steam data, plus entry
    /// validation.
    /// </summary>
    private static void TestCsvAndValidation()
    {
        // The comma inside the name forces CSV quoting, so the round trip below also tests
        // escaping.
        var entries = new List<BirthdayEntry>
        {
            new() { Name = "Comma, Name", Month = 4, Day = 7, Year = 1990, SteamInput = "synthetic-user" }
        };
        // With includeSteam false the header must start with the four core columns and mention
        // Steam nowhere.
        var coreCsv = Csv.Export(entries, includeSteam: false);
        Check(coreCsv.StartsWith("Name,Month,Day,Year", StringComparison.Ordinal) &&
              !coreCsv.Split('\n')[0].Contains("Steam", StringComparison.Ordinal),
              "CSV: core export omits Steam column");
        var steamCsv = Csv.Export(entries, includeSteam: true);
        Check(steamCsv.Split('\n')[0].Contains("Steam", StringComparison.Ordinal) && steamCsv.Contains("synthetic-user", StringComparison.Ordinal),
            "CSV: Steam export includes optional column");
        // The Steam column holds the raw input. Import is expected to parse it, so the result
        // shows up in SteamVanity.
        var imported = Csv.Import(steamCsv, out int badCount);
        Check(badCount == 0 && imported.Count == 1 && imported[0].Name == "Comma, Name" &&
              imported[0].SteamVanity == "synthetic-user", "CSV: quoted public data round trip");
        // A four-column file with an empty Year must import cleanly with no Steam identity.
        var legacy = Csv.Import("Name,Month,Day,Year\nLegacy,2,29,\n", out badCount);
        Check(badCount == 0 && legacy.Count == 1 && !legacy[0].HasSteamIdentity,
            "CSV: legacy core schema imports");

        // February 29 is rejected with a non-leap year but accepted when the year is unknown. An
        // empty name is rejected.
        Check(Validation.IsValidEntry("Leap", 2, 29, 2025) == false &&
              Validation.IsValidEntry("Leap", 2, 29, null) &&
              Validation.IsValidEntry("", 1, 1, null) == false,
              "validation: dates and names");

        // Core-only JSON must not contain the text "Steam" at all, while the Steam export includes
        // the SteamInput property.
        var jsonCore = BirthdayJson.Export(entries, includeSteam: false);
        var jsonSteam = BirthdayJson.Export(entries, includeSteam: true);
        Check(!jsonCore.Contains("Steam", StringComparison.Ordinal) &&
              jsonSteam.Contains("SteamInput", StringComparison.Ordinal),
              "JSON: optional Steam schema omitted from core-only export");

        // A core-only import must not adopt Steam state from a handoff package or spoofed payload.
        var steamPayload = new BirthdayEntry
        {
            Name = " Imported ", Month = 4, Day = 7,
            SteamInput = "not/a/profile",
            SteamId64 = "76561190000000000",
            SteamVanity = "stale",
            SteamStatus = "Public",
            WishlistCheckedAt = DateTime.Now
        };
        // With includeSteam false, NormalizeImported is expected to trim the name and clear every
        // Steam field in place.
        BirthdayJson.NormalizeImported([steamPayload], includeSteam: false);
        Check(steamPayload.Name == "Imported" && !steamPayload.HasSteamIdentity &&
              steamPayload.SteamId64 is null && steamPayload.SteamStatus is null &&
              steamPayload.WishlistCheckedAt is null,
              "JSON: core-only import strips optional Steam state");

        // The same object is reused. With includeSteam true the input is parsed again, the
        // SteamId64 that does not parse is dropped, and the status is reset to Linked.
        steamPayload.SteamInput = "synthetic-user";
        steamPayload.SteamId64 = "invalid-stale-id";
        steamPayload.SteamStatus = "Public";
        BirthdayJson.NormalizeImported([steamPayload], includeSteam: true);
        Check(steamPayload.SteamVanity == "synthetic-user" &&
              steamPayload.SteamId64 is null && steamPayload.SteamStatus == "Linked",
              "JSON: Steam import is reparsed and canonicalized");

        // One null element and one valid object. The null counts as one bad row, and the valid row
        // is still kept, with its name trimmed.
        var jsonImported = BirthdayJson.Import("[null,{\"Name\":\" Valid \",\"Month\":4,\"Day\":7}]",
            includeSteam: false, out int jsonBad);
        Check(jsonBad == 1 && jsonImported.Count == 1 && jsonImported[0].Name == "Valid",
              "JSON: null entry counted invalid without rejecting valid rows");
    }

    /// <summary>
    /// Drives ReminderEngine with explicit timestamps and counts announcements through callbacks.
    /// The Announce lambda runs its own age Check, so every announcement adds a PASS or FAIL line
    /// of its own.
    /// </summary>
    private static void TestReminderEngine()
    {
        var person = new BirthdayEntry { Id = Guid.NewGuid(), Name = "Today", Month = 8, Day = 12, Year = 2000 };
        var log = new List<ReminderLogEntry>();
        int saves = 0, first = 0, second = 0;
        // The save callback only counts calls, so the check below can require that the engine
        // persisted its log.
        var engine = new ReminderEngine(log, () => saves++)
        {
            Announce = (_, age, isSecond) => { Check(age == 26, "reminder: correct turns age"); if (isSecond) second++; else first++; }
        };
        var now = new DateTime(2026, 8, 12, 9, 0, 0);
        engine.AutoCheck([person], now);
        // A second automatic check one minute later on the same birthday must not announce again,
        // and the log keeps a single entry.
        engine.AutoCheck([person], now.AddMinutes(1));
        Check(first == 1 && log.Count == 1, "reminder: first fires once per year");
        // The delay argument is 5 minutes. At 4 minutes after the first announcement nothing
        // fires, and at 5 the repeat fires once.
        engine.TickSecondReminders([person], 5, now.AddMinutes(4));
        Check(second == 0, "reminder: repeat waits for delay");
        engine.TickSecondReminders([person], 5, now.AddMinutes(5));
        // saves >= 2 expects at least two save callbacks by the time the repeat has fired.
        Check(second == 1 && log[0].SecondReminderAt.HasValue && saves >= 2, "reminder: repeat fires once when due");

        engine.IsMuted = () => true;
        var muted = new List<ReminderLogEntry>();
        // A fresh engine with an empty log keeps the earlier log entry out of this case. With
        // IsMuted returning true, nothing is logged.
        new ReminderEngine(muted, () => { }) { IsMuted = () => true }.AutoCheck([person], now);
        Check(muted.Count == 0, "reminder: mute suppresses first reminder");
    }

    /// <summary>
    /// Checks parsing of Steam profile input and how Apply updates an entry's stored Steam state.
    /// </summary>
    private static void TestSteamIdentity()
    {
        // A bare 17-digit number is expected to be accepted as an ID64.
        var id = SteamIdentityParser.Parse("76561190000000000");
        Check(id is { IsValid: true, Id64: "76561190000000000" }, "Steam identity: synthetic SteamID64");

        // A community /id/ URL with a trailing slash must yield the bare vanity name.
        var vanity = SteamIdentityParser.Parse("https://steamcommunity.com/id/synthetic-user/");
        Check(vanity is { IsValid: true, Vanity: "synthetic-user" }, "Steam identity: public vanity URL");

        // A community URL whose path is not a profile is rejected.
        var rejected = SteamIdentityParser.Parse("https://steamcommunity.com/groups/not-a-profile");
        Check(rejected is { IsValid: false }, "Steam identity: rejects non-profile URL");

        var entry = new BirthdayEntry();
        SteamIdentityParser.Apply(entry, "synthetic-user");
        Check(entry.HasSteamIdentity && entry.SteamStatus == "Linked", "Steam identity: apply");
        entry.SteamStatus = "Friends"; // v1 legacy restricted-shape value
        // StatusText is expected to report the stored value "Friends" as "Private".
        Check(SteamIdentityParser.StatusText(entry) == "Private", "Steam identity: legacy restricted state normalized");

        // Applying empty input clears the identity, and StatusText then shows a dash.
        SteamIdentityParser.Apply(entry, "");
        Check(!entry.HasSteamIdentity && SteamIdentityParser.StatusText(entry) == "-", "Steam identity: clear");

        SteamIdentityParser.Apply(entry, "synthetic-user");
        entry.SteamId64 = "76561190000000000";
        entry.SteamStatus = "Public";
        entry.WishlistCheckedAt = new DateTime(2026, 8, 12);
        // Reapplying identical input must keep the resolved ID, status and check time. A changed
        // input instead resets the status to Linked.
        SteamIdentityParser.Apply(entry, "synthetic-user");
        Check(entry.SteamId64 == "76561190000000000" && entry.SteamStatus == "Public" && entry.WishlistCheckedAt != null,
            "Steam identity: unchanged vanity preserves resolved public state");
    }

    /// <summary>
    /// Verifies the install-options handoff, where the invariant is that the Humble Choice
    /// capability always implies Steam. Every path must fall back to core-only rather than enable a
    /// half-set combination.
    /// </summary>
    private static void TestProductFeatures()
    {
        var core = ProductFeatures.Parse("{\"schema\":1}");
        var steam = ProductFeatures.Parse("{\"schema\":1,\"steam\":true}");
        // A choice flag without steam parses to neither capability.
        var rejectedChoiceOnly = ProductFeatures.Parse("{\"schema\":1,\"choice\":true}");
        var both = ProductFeatures.Parse("{\"schema\":1,\"steam\":true,\"choice\":true}");
        Check(!core.HasOptionalComponents, "features: core only");
        Check(steam.SteamPublicInstalled && !steam.HumbleChoiceInstalled, "features: Steam only");
        Check(!rejectedChoiceOnly.SteamPublicInstalled && !rejectedChoiceOnly.HumbleChoiceInstalled,
            "features: Choice-only handoff fails closed to core");
        Check(both.SteamPublicInstalled && both.HumbleChoiceInstalled, "features: both");
        // The constructor enforces the same rule, so (steam false, choice true) yields neither
        // capability.
        var invalidConstructed = new ProductFeatures(false, true);
        Check(!invalidConstructed.SteamPublicInstalled && !invalidConstructed.HumbleChoiceInstalled &&
              new[] { core, steam, rejectedChoiceOnly, both, invalidConstructed }.All(
                  features => !features.HumbleChoiceInstalled || features.SteamPublicInstalled),
              "features: Humble capability always implies Steam");

        var missing = Path.Combine(_root, "no-options");
        Directory.CreateDirectory(missing);
        // Load reads install-options.json from the given directory. A missing file must give
        // CoreOnly.
        Check(ProductFeatures.Load(missing) == ProductFeatures.CoreOnly, "features: missing handoff is core-only");

        // A file without a schema field is treated as core-only even when steam is true.
        File.WriteAllText(Path.Combine(missing, "install-options.json"), "{\"steam\":true}");
        Check(ProductFeatures.Load(missing) == ProductFeatures.CoreOnly, "features: legacy handoff is core-only");

        // Malformed JSON is also expected to give CoreOnly rather than throw.
        File.WriteAllText(Path.Combine(missing, "install-options.json"), "{not-json");
        Check(ProductFeatures.Load(missing) == ProductFeatures.CoreOnly, "features: malformed handoff is core-only");

        // Parse, unlike these Load calls, is expected to throw InvalidDataException for schema 2.
        bool rejected = false;
        try { ProductFeatures.Parse("{\"schema\":2,\"steam\":true}"); }
        catch (InvalidDataException) { rejected = true; }
        Check(rejected, "features: wrong schema rejected");
    }

    /// <summary>
    /// Checks the HTTP boundary and the Steam response parsers offline. Nothing here sends a
    /// request; only handler settings, URI checks and string parsing are exercised.
    /// </summary>
    private static void TestPublicWebBoundary()
    {
        // The handler must carry no cookies, no credentials and no preauthentication, and must not
        // follow redirects.
        using var handler = PublicWeb.CreateHandler();
        Check(!handler.UseCookies && !handler.UseDefaultCredentials && handler.Credentials is null &&
              !handler.PreAuthenticate && !handler.AllowAutoRedirect,
              "public HTTP: no cookies, credentials, preauthentication, or automatic redirects");
        // Allowed: HTTPS on the exact Steam community and Humble hosts. Rejected: plain HTTP, a
        // lookalike host that merely starts with an allowed name, and unrelated hosts.
        Check(PublicWeb.IsAllowedPublicUri(new Uri("https://steamcommunity.com/id/example")) &&
              PublicWeb.IsAllowedPublicUri(new Uri("https://www.humblebundle.com/membership/example")),
              "public HTTP: explicit public HTTPS hosts allowed");
        Check(!PublicWeb.IsAllowedPublicUri(new Uri("http://steamcommunity.com/id/example")) &&
              !PublicWeb.IsAllowedPublicUri(new Uri("https://steamcommunity.com.example.net/id/example")) &&
              !PublicWeb.IsAllowedPublicUri(new Uri("https://example.net/")),
              "public HTTP: HTTP and off-domain destinations rejected");
        // The User-Agent header must carry the product name and version.
        Check(PublicWeb.Http.DefaultRequestHeaders.UserAgent.ToString().Contains("BirthdayReminder/2.0.2", StringComparison.Ordinal),
              "public HTTP: versioned user agent");

        // Transient or ambiguous states keep a cached wishlist. Only "private" discards it.
        Check(!SteamWishlistForm.ShouldRemoveCachedWishlist(new ReadResult { State = "malformed" }) &&
              !SteamWishlistForm.ShouldRemoveCachedWishlist(new ReadResult { State = "network_error" }) &&
              !SteamWishlistForm.ShouldRemoveCachedWishlist(new ReadResult { State = "unavailable" }) &&
              SteamWishlistForm.ShouldRemoveCachedWishlist(new ReadResult { State = "private" }),
              "public Steam: only confirmed private or invalid states discard cache");
        // friendsOnly and private both map to "private". Any other visibility value maps to
        // "unavailable".
        Check(SteamPublicClient.ClassifyUnavailableState("friendsOnly") == "private" &&
              SteamPublicClient.ClassifyUnavailableState("private") == "private" &&
              SteamPublicClient.ClassifyUnavailableState("public") == "unavailable" &&
              SteamPublicClient.ClassifyUnavailableState("unknown") == "unavailable",
              "public Steam: explicit profile privacy clears cache; ambiguous failures do not");

        // Duplicates collapse in first-seen order, so app IDs [10, 10, 20] become [10, 20].
        Check(SteamPublicClient.ParseWishlistIds("{\"response\":{\"items\":[{\"appid\":10},{\"appid\":10},{\"appid\":20}]}}").SequenceEqual([10, 20]),
            "public Steam: valid wishlist response parsed and deduplicated");
        // A response without items must make TryParse fail with an empty list, so it is never
        // mistaken for an empty wishlist.
        Check(!SteamPublicClient.TryParseWishlistIds("{\"response\":{}}", out var missingWishlistItems) &&
              missingWishlistItems.Count == 0,
            "public Steam: missing items is private/unavailable, never valid empty");
        // 175 app IDs with metadata for only the first and the last. Index 87 holds app ID 88 and
        // must get the generated name "Steam item 88", so no ID is lost.
        var accessibleIds = SteamPublicClient.ParseWishlistIds("{\"response\":{\"items\":[" +
            string.Join(',', Enumerable.Range(1, 175).Select(appid => $"{{\"appid\":{appid}}}")) + "]}}");
        var merged = SteamPublicClient.MergeWishlistMetadata(accessibleIds, [
            new WishlistItem { AppId = 1, Name = "Resolved first", Type = 0 },
            new WishlistItem { AppId = 175, Name = "Resolved last", Type = 0 }
        ]);
        Check(accessibleIds.Count == 175 && merged.Count == 175 &&
              merged[0].Name == "Resolved first" && merged[87].Name == "Steam item 88" &&
              merged[^1].Name == "Resolved last",
              "public Steam: every accessible wishlist AppID survives partial metadata");
        // Any positive app ID gives a store URL ending in the ID, and 0 is refused.
        Check(PublicDataUi.TryGetSteamStoreUrl(175, out var steamUrl) &&
              steamUrl == "https://store.steampowered.com/app/175" &&
              !PublicDataUi.TryGetSteamStoreUrl(0, out _),
              "public Steam: every positive AppID resolves to its store page");
        var metadata = SteamPublicClient.ParseStoreItems("{\"response\":{\"store_items\":[{\"appid\":10,\"name\":\"Example\",\"type\":0}]}}");
        Check(metadata.Count == 1 && metadata[0].AppId == 10 && metadata[0].Name == "Example",
            "public Steam: valid metadata response parsed");
        // A response without store_items must throw rather than return an empty list.
        Check(Throws<InvalidDataException>(() => SteamPublicClient.ParseStoreItems("{\"response\":{\"wrong\":[]}}")),
            "public Steam: incomplete metadata response rejected");
    }

    /// <summary>
    /// Checks that the wishlist cache accepts only its own envelope format with the steam-public-v1
    /// source at both the file and entry level. New store instances are used to force rereads from
    /// disk.
    /// </summary>
    private static void TestPublicCache()
    {
        // A flat array file named wishlists.json is written under the data root, and Get must
        // ignore it.
        File.WriteAllText(Path.Combine(Paths.Root, "wishlists.json"), "[{\"SteamId64\":\"76561190000000000\"}]");
        var store = new WishlistCacheStore();
        Check(store.Get("76561190000000000") is null, "public cache: legacy cache never loaded");

        store.Put(new CachedWishlist
        {
            SteamId64 = "76561190000000000",
            PersonaName = "Synthetic",
            FetchedAt = new DateTime(2026, 8, 12),
            Items = { new WishlistItem { AppId = 100, Name = "Example Game", Type = 0 } }
        });
        // A new store instance rereads the file, so this checks persistence. Put is expected to
        // set Source and SchemaVersion even though the caller did not.
        var cached = new WishlistCacheStore().Get("76561190000000000");
        Check(cached?.Source == "steam-public-v1" && cached.SchemaVersion == 1 && cached.Items.Count == 1,
            "public cache: provenance round trip");
        var serializedCache = File.ReadAllText(WishlistCacheStore.FilePath);
        Check(serializedCache.Contains("steam-public-v1", StringComparison.Ordinal) &&
              !serializedCache.Contains("wishlists.json", StringComparison.Ordinal),
              "public cache: provenance written explicitly");
        // An ID that does not parse must not be retrievable after Put.
        store.Put(new CachedWishlist { SteamId64 = "not-an-id" });
        Check(new WishlistCacheStore().Get("not-an-id") is null, "public cache: malformed identity rejected");

        // The entry is well formed, but the envelope source is not steam-public-v1, so the whole
        // file must be ignored.
        File.WriteAllText(WishlistCacheStore.FilePath,
            "{\"schemaVersion\":1,\"source\":\"legacy-private\",\"wishlists\":[{\"schemaVersion\":1,\"source\":\"steam-public-v1\",\"state\":\"ok\",\"steamId64\":\"76561190000000000\",\"items\":[]}]}");
        Check(new WishlistCacheStore().Get("76561190000000000") is null,
            "public cache: non-public envelope provenance rejected");

        // Here the envelope is accepted but the entry source differs, so that entry must be
        // rejected.
        File.WriteAllText(WishlistCacheStore.FilePath,
            "{\"schemaVersion\":1,\"source\":\"steam-public-v1\",\"wishlists\":[{\"schemaVersion\":1,\"source\":\"legacy-private\",\"state\":\"ok\",\"steamId64\":\"76561190000000000\",\"items\":[]}]}");
        Check(new WishlistCacheStore().Get("76561190000000000") is null,
            "public cache: non-public entry provenance rejected");
    }

    /// <summary>
    /// Covers title normalization, catalog-to-wishlist matching, the Choice page parser and month
    /// conversions, and concurrent merges into the learned-catalog store.
    /// </summary>
    private static void TestChoiceAndMatching()
    {
        // The trademark suffix and the store-key suffix are removed and the result is lowercased.
        Check(TitleNormalizer.Normalize("Example Game(TM) - Steam Key") == "example game", "matching: conservative normalization");
        var wishlist = new List<WishlistItem>
        {
            new() { AppId = 100, Name = "Example Game", Type = 0 },
            new() { AppId = 200, Name = "Second Game", Type = 0 },
            new() { AppId = 300, Name = "Example DLC", Type = 1 }
        };
        // The first catalog item has a different title but shares app ID 100, and the second has
        // no app ID but the same normalized title. The check expects exactly two matches, one of
        // each kind.
        var catalog = new List<ChoiceCatalogItem>
        {
            new() { Title = "Different Store Title", NormalizedTitle = "different store title", SteamAppId = 100, MonthId = "2026-02", ItemType = "game" },
            new() { Title = "Second Game", NormalizedTitle = "second game", MonthId = "2025-12", ItemType = "game" },
            new() { Title = "Example DLC", NormalizedTitle = "example dlc", SteamAppId = 300, MonthId = "2026-01", ItemType = "dlc" }
        };
        var matches = new MatchEngine().Match(catalog, wishlist);
        Check(matches.Count == 2 && matches.Any(m => m.Kind == MatchKind.ExactAppId) &&
              matches.Any(m => m.Kind == MatchKind.ExactNormalizedTitle),
              "matching: public AppID and exact-title intersection");
        // "own" is matched as a substring case-insensitively, so words such as "known" or "shown"
        // in an explanation would also fail this check.
        Check(matches.All(m => !m.Explanation.Contains("own", StringComparison.OrdinalIgnoreCase) &&
                               !m.Explanation.Contains("gift", StringComparison.OrdinalIgnoreCase)),
              "matching: results make no availability claim");

        // A wishlist entry with type -1 and a generated name must still match by app ID.
        var appIdEnrichment = new MatchEngine().Match(
            [new ChoiceCatalogItem { Title = "Catalog title", NormalizedTitle = "catalog title", SteamAppId = 400, MonthId = "2026-02", ItemType = "game" }],
            [new WishlistItem { AppId = 400, Name = "Steam item 400", Type = -1 }]);
        Check(appIdEnrichment.Count == 1 && appIdEnrichment[0].Kind == MatchKind.ExactAppId,
            "matching: exact AppID enrichment survives missing Steam metadata");

        // The parser reads the JSON embedded in the script tag. The deadline sentence inside
        // custom_instructions_html is expected to come out as yyyy-MM-dd.
        var pageHtml = "<script type=\"application/json\">{\"title\":\"Public Example\",\"tpkds\":[{\"human_name\":\"Public Example\",\"key_type\":\"steam\",\"custom_instructions_html\":\"Must be redeemed by March 3rd, 2027.\"}]}</script>";
        var scan = ChoiceHtmlParser.Extract(pageHtml, "march-2027");
        Check(scan.Count == 1 && scan[0].Deadline == "2027-03-03", "Choice: public page parser extracts title and deadline");
        // A month-year slug converts to yyyy-MM. An unparseable slug gives an empty string, not
        // null.
        Check(ChoiceCatalog.SlugToMonthId("february-2026") == "2026-02" && ChoiceCatalog.SlugToMonthId("invalid") == "",
            "Choice: month slug conversion");
        // Scanned games carry the page slug, and the merged item must carry the converted month
        // ID.
        var merged = ChoiceCatalog.MergeLearned(catalog, scan);
        Check(merged.Any(i => i.Title == "Public Example" && i.MonthId == "2027-03"), "Choice: learned public month merged");

        // The slug list starts at a fixed first month and ends in the current calendar year, so
        // the test result depends on the clock.
        var months = ChoicePublicHarvester.AllMonthSlugs();
        Check(months.First() == "december-2019" && months.Last().EndsWith(DateTime.Today.Year.ToString(), StringComparison.Ordinal),
            "Choice: bounded public month range");

        var concurrentDir = Path.Combine(_root, "choice-concurrency");
        Directory.CreateDirectory(concurrentDir);
        // Moving the root gives the store an empty directory, so the only months present come from
        // the two merges below.
        Paths.Root = concurrentDir;
        var firstStore = new LearnedChoiceStore();
        var secondStore = new LearnedChoiceStore();
        // Two separate instances merge different months at the same time. A fresh instance must
        // see both, so neither write may overwrite the other.
        Parallel.Invoke(
            () => firstStore.Merge([new ChoiceScanGame { Month = "january-2026", Title = "First", KeyType = "steam" }]),
            () => secondStore.Merge([new ChoiceScanGame { Month = "february-2026", Title = "Second", KeyType = "steam" }]));
        var reloaded = new LearnedChoiceStore();
        Check(reloaded.KnownMonths().SetEquals(["january-2026", "february-2026"]),
            "Choice: concurrent store instances merge without lost updates");

        // The second argument lists months checked without new games. The month is expected among
        // KnownMonths, while games from earlier merges remain.
        reloaded.Merge([new ChoiceScanGame { Month = "january-2026", Title = "Third", KeyType = "steam" }], ["march-2026"]);
        var persistedStore = new LearnedChoiceStore();
        var persisted = persistedStore.Current;
        Check(persisted is not null && persisted.Games.Any(game => game.Title == "First") &&
              persisted.Games.Any(game => game.Title == "Third") &&
              persistedStore.KnownMonths().Contains("march-2026"),
              "Choice: partial refresh unions history and records checked months");
    }

    /// <summary>
    /// The installer flag must override --minimized, while the minimized flag alone still starts
    /// minimized.
    /// </summary>
    private static void TestProgramLaunchSemantics()
    {
        Check(Program.IsInstallerLaunch(["--from-installer"]), "program: installer launch recognized");
        Check(!Program.ShouldStartMinimized(["--from-installer", "--minimized"]),
            "program: installer launch forces visible window");
        Check(Program.ShouldStartMinimized(["--minimized"]), "program: normal autostart remains minimized");
    }

    /// <summary>
    /// Builds the main and settings forms for each feature combination and checks that controls
    /// exist by Name. It then checks that component removal rewrites settings, and builds the
    /// gift-finder and catalog forms without network access.
    /// </summary>
    private static void TestUiComposition()
    {
        // The third combination is the invalid Choice-without-Steam case. The constructor
        // normalizes it, so its expectations are false for both.
        List<ProductFeatures> combinations = [
            ProductFeatures.CoreOnly,
            new ProductFeatures(steamPublicInstalled: true, humbleChoiceInstalled: false),
            new ProductFeatures(steamPublicInstalled: false, humbleChoiceInstalled: true),
            new ProductFeatures(steamPublicInstalled: true, humbleChoiceInstalled: true)
        ];
        foreach (var (name, features, steamExpected, choiceExpected) in new[]
        {
            ("core", combinations[0], false, false),
            ("steam", combinations[1], true, false),
            ("invalid-choice", combinations[2], false, false),
            ("both", combinations[3], true, true)
        })
        {
            // Each combination gets its own data root, so settings written by one form do not leak
            // into the next.
            var dir = Path.Combine(_root, "ui-" + name);
            Directory.CreateDirectory(dir);
            Paths.Root = dir;
            using var main = new MainForm(startMinimized: false, tray: false, features);
            var list = Find<ListView>(main, "BirthdayList");
            Check((Find(main, "SteamIdentityTextBox") is not null) == steamExpected,
                $"UI {name}: Steam field composition");
            Check((Find(main, "SteamWishlistButton") is not null) == steamExpected,
                $"UI {name}: Steam action composition");
            if (steamExpected)
                Check(Find(main, "SteamWishlistButton")?.Text == "Find game gift", $"UI {name}: gift finder action label");
            Check((list is not null && list.Columns.Cast<ColumnHeader>().Any(c => c.Text == "Steam")) == steamExpected,
                $"UI {name}: Steam column composition");
            Check((Find(main, "HumbleChoiceCatalogButton") is not null) == choiceExpected,
                $"UI {name}: Choice action composition");
            Check(Find(main, "MainAboutButton") != null, $"UI {name}: lower-right About exists");

            // Settings are read from this iteration's root, after MainForm has been constructed
            // there.
            var settings = DataStore.Load<AppSettings>(Paths.Settings);
            using var form = new SettingsForm(main, settings, features);
            Check((Find(form, "SteamPublicSettingsGroup") is not null) == steamExpected,
                $"UI {name}: Steam settings composition");
            Check((Find(form, "SteamPublicEnabledCheckBox") is not null) == steamExpected,
                $"UI {name}: Steam preference composition");
            Check((Find(form, "HumbleChoiceSettingsGroup") is not null) == choiceExpected,
                $"UI {name}: Choice settings composition");
            // `is not null` binds tighter than `==`, so each side compares presence with
            // choiceExpected.
            Check(Find(form, "HumbleChoiceEnabledCheckBox") is not null == choiceExpected &&
                  Find(form, "ChoiceAutoUpdateCheckBox") is not null == choiceExpected,
                $"UI {name}: Choice preference composition");
            // AllText collects the Text of the form and every nested control, and "login" is
            // matched case-insensitively.
            Check(!AllText(form).Contains("login", StringComparison.OrdinalIgnoreCase), $"UI {name}: no login surface");
        }

        var uninstalledDir = Path.Combine(_root, "ui-component-removal");
        Directory.CreateDirectory(uninstalledDir);
        Paths.Root = uninstalledDir;
        // Settings claim that both components were installed and enabled. Constructing MainForm
        // with CoreOnly must turn every online preference off and save the change.
        DataStore.Save(Paths.Settings, new AppSettings
        {
            SettingsSchemaVersion = 2,
            SteamPublicEnabled = true,
            HumbleChoiceEnabled = true,
            ChoiceAutoUpdate = true,
            LastSteamPublicInstalled = true,
            LastHumbleChoiceInstalled = true
        });
        // Construction and disposal alone are enough, with no user action.
        using (var _ = new MainForm(startMinimized: false, tray: false, ProductFeatures.CoreOnly)) { }
        var removed = DataStore.Load<AppSettings>(Paths.Settings);
        Check(!removed.SteamPublicEnabled && !removed.HumbleChoiceEnabled && !removed.ChoiceAutoUpdate &&
              !removed.LastSteamPublicInstalled && !removed.LastHumbleChoiceInstalled,
              "UI component removal: online preferences disabled and persisted");

        // Exercise the dedicated public surfaces without their refresh paths.
        Paths.Root = Path.Combine(_root, "ui-public-forms");
        Directory.CreateDirectory(Paths.Root);
        // One learned game is saved so the gift finder can find a Humble match for the wishlist
        // item with the same title.
        var choiceStore = new LearnedChoiceStore();
        choiceStore.Merge([new ChoiceScanGame
        {
            Month = "february-2026",
            Title = "Core Keeper",
            KeyType = "steam",
            Deadline = "2027-03-03"
        }]);

        var synthetic = new BirthdayEntry { Name = "Synthetic", SteamInput = "synthetic-user", SteamVanity = "synthetic-user" };
        var settingsBoth = new AppSettings { SteamPublicEnabled = true, HumbleChoiceEnabled = true };

        // With includeChoice false, no column whose Name starts with "choice" may exist in any
        // ListView.
        using var steamOnly = new SteamWishlistForm(synthetic, settingsBoth, includeChoice: false);
        Check(Find(steamOnly, "choiceMatchMonthColumn") is null &&
              !steamOnly.ControlsTree().OfType<ListView>().SelectMany(v => v.Columns.Cast<ColumnHeader>())
                  .Any(c => c.Name?.StartsWith("choice", StringComparison.OrdinalIgnoreCase) == true),
              "UI Steam-only: no Choice controls or columns constructed");

        using var both = new SteamWishlistForm(synthetic, settingsBoth, includeChoice: true);
        Check(both.ControlsTree().OfType<ListView>().SelectMany(v => v.Columns.Cast<ColumnHeader>())
                  .Any(c => c.Name == "choiceMatchMonthColumn"), "UI both: Choice match columns constructed");

        // Three wishlist items, and only the first title matches the learned game.
        var gifts = new ReadResult
        {
            Ok = true, State = "ok", Id64 = "76561190000000000", Persona = "Synthetic",
            Items =
            [
                new WishlistItem { AppId = 1621690, Name = "Core Keeper", Type = 0 },
                new WishlistItem { AppId = 200, Name = "Unmatched second", Type = 0 },
                new WishlistItem { AppId = 300, Name = "Unmatched third", Type = 0 }
            ]
        };
        steamOnly.ApplyWishlistResult(gifts);
        both.ApplyWishlistResult(gifts);
        var steamList = Find<ListView>(steamOnly, "steamWishlistList");
        var bothList = Find<ListView>(both, "steamWishlistList");
        Check(steamList?.Items.Count == 3 && bothList?.Items.Count == 3,
            "UI gift finder: wishlist remains the complete candidate set");
        // Steam-only forms offer just the Steam action. The combined form adds the Humble action
        // only for the matched app ID.
        Check(steamOnly.ContextActionsForAppId(1621690).SequenceEqual(["Open on Steam"]) &&
              steamOnly.ContextActionsForAppId(200).SequenceEqual(["Open on Steam"]) &&
              both.ContextActionsForAppId(200).SequenceEqual(["Open on Steam"]) &&
              both.ContextActionsForAppId(1621690).SequenceEqual(["Open on Steam", "Open on Humble"]),
              "UI gift finder: context actions are Steam plus actual Humble matches only");
        // The context menu strips themselves must hold exactly these items, in order.
        Check(steamList?.ContextMenuStrip?.Items.Cast<ToolStripItem>().Select(item => item.Text).SequenceEqual(["Open on Steam"]) == true &&
              bothList?.ContextMenuStrip?.Items.Cast<ToolStripItem>().Select(item => item.Text).SequenceEqual(["Open on Steam", "Open on Humble"]) == true,
              "UI gift finder: context menus contain only intended Open actions");
        // A yyyy-MM month ID maps to its public membership page, and text that is not a month is
        // refused.
        Check(PublicDataUi.TryGetChoiceMonthUrl("2026-02", out var monthUrl) &&
              monthUrl == "https://www.humblebundle.com/membership/february-2026" &&
              !PublicDataUi.TryGetChoiceMonthUrl("not-a-month", out _),
              "UI gift finder: Humble action requires a valid public month link");
        // The Steam refresh button always exists and is enabled. The Choice refresh button exists
        // only when Choice is included, and neither form may create the two standalone Open
        // buttons.
        Check(Find(steamOnly, "steamWishlistRefreshButton")?.Text == "Refresh wishlist" &&
              Find(steamOnly, "steamWishlistRefreshButton") is Button { Enabled: true } &&
              Find(steamOnly, "choiceDeadlineRefreshButton") is null &&
              Find(both, "choiceDeadlineRefreshButton")?.Text == "Refresh Choice deadlines" &&
              Find(steamOnly, "steamWishlistOpenSteamButton") is null &&
              Find(both, "choiceMatchOpenMonthButton") is null,
              "UI gift finder: bottom refresh buttons follow installed capabilities");
        Check(!AllText(steamOnly).Contains("import", StringComparison.OrdinalIgnoreCase) &&
              !AllText(both).Contains("import", StringComparison.OrdinalIgnoreCase) &&
              !AllText(both).Contains("login", StringComparison.OrdinalIgnoreCase),
              "UI gift finder: no authenticated import or login control");

        // Choice is installed but turned off in settings, so its refresh button stays visible but
        // disabled.
        var networkOff = new AppSettings { SteamPublicEnabled = true, HumbleChoiceEnabled = false };
        using var choiceDisabled = new SteamWishlistForm(synthetic, networkOff, includeChoice: true);
        Check(Find(choiceDisabled, "choiceDeadlineRefreshButton") is Button { Enabled: false },
            "UI gift finder: installed Choice refresh remains visible but respects network preference");

        using var unavailable = new SteamWishlistForm(new BirthdayEntry { Name = "Unavailable", SteamVanity = "unavailable" }, settingsBoth);
        // The status label must show the error text instead of an empty list.
        unavailable.ApplyWishlistResult(new ReadResult { State = "unavailable", Error = "Wishlist is private or unavailable." });
        Check(Find<Label>(unavailable, "steamWishlistStatus")?.Text == "Wishlist is private or unavailable.",
            "UI gift finder: unavailable wishlist shows a clear error instead of valid empty");
        // A good result followed by a private one for the same ID must remove the rows that were
        // shown before.
        unavailable.ApplyWishlistResult(gifts);
        unavailable.ApplyWishlistResult(new ReadResult { State = "private", Error = "Wishlist is private or unavailable.", Id64 = gifts.Id64 });
        Check(Find<ListView>(unavailable, "steamWishlistList")?.Items.Count == 0 &&
              Find<Label>(unavailable, "steamWishlistStatus")?.Text == "Wishlist is private or unavailable.",
              "UI gift finder: explicitly private wishlist clears previously public cached rows");

        // The catalog form works on its own and mentions no Steam wishlist text.
        using var catalog = new ChoiceCatalogForm(settingsBoth);
        Check(Find(catalog, "choiceCatalogList") is not null &&
              !AllText(catalog).Contains("Steam wishlist", StringComparison.OrdinalIgnoreCase),
              "UI Choice catalog: standalone public catalog view remains available with both capabilities");
    }

    /// <summary>
    /// Checks the About and license dialogs by control name and by the text they display.
    /// </summary>
    private static void TestAboutAndLicense()
    {
        using var about = new AboutForm();
        // The version constant is compared as an exact string.
        Check(AboutForm.AppVersion == "2.0.2", "About: identity, version, publisher, freeware");
        Check(Find(about, "btnViewLicense") is not null && AllText(about).Contains("Freeware", StringComparison.Ordinal),
            "About: license access and freeware visible");
        // The About text must mention neither service, case-insensitively.
        Check(!AllText(about).Contains("Steam", StringComparison.OrdinalIgnoreCase) &&
              !AllText(about).Contains("Humble", StringComparison.OrdinalIgnoreCase),
              "About: core-only description");
        using var license = new LicenseForm();
        var licenseText = Find<TextBox>(license, "txtLicense")?.Text ?? "";
        // The CRLF between "Agreement" and "Version" checks that the line breaks survive, since a
        // multiline WinForms TextBox needs CRLF to show them.
        Check(licenseText.Contains("Freeware License Agreement", StringComparison.Ordinal) &&
              licenseText.Contains("mandatory", StringComparison.OrdinalIgnoreCase) &&
              licenseText.Contains("Agreement\r\nVersion", StringComparison.Ordinal),
              "EULA: shipped text opens in app and preserves mandatory rights");
    }

    private static void TestRepositoryContract()
    {
        // Source-level assertions are meaningful only in a repository checkout. A packaged or installed
        // run deliberately cannot scan itself for legacy/private source files.
        var repo = FindRepoRoot();
        if (repo is null)
        {
            Output.AppendLine("SKIP  repository contract (packaged or installed run)");
            return;
        }
        // Reads a file relative to the checkout. A missing file throws, and Run records that as a
        // crash, which ends the remaining groups.
        string Read(string relative) => File.ReadAllText(Path.Combine(repo, relative));

        // Checks the project version string, the exact-version range [8.0.0] on a package
        // reference, and the absence of two package names.
        var csproj = Read("BirthdayReminder.csproj");
        Check(csproj.Contains("<Version>2.0.2</Version>", StringComparison.Ordinal) &&
              csproj.Contains("Version=\"[8.0.0]\"", StringComparison.Ordinal) &&
              !csproj.Contains("WebView2", StringComparison.OrdinalIgnoreCase) &&
              !csproj.Contains("ProtectedData", StringComparison.OrdinalIgnoreCase),
              "source: version and dependency scope");
        // packages.lock.json must exist in the checkout root.
        Check(File.Exists(Path.Combine(repo, "packages.lock.json")), "source: deterministic package lock is present");

        var sources = new[] { "AboutForm.cs", "BirthdayReminder.csproj", "EULA.txt", "README.md", Path.Combine("installer", "BirthdayReminder.iss") };
        // Each listed file must contain one publisher name and none may contain the other.
        Check(sources.All(path => !Read(path).Contains("Cyverix", StringComparison.OrdinalIgnoreCase)) &&
              sources.All(path => Read(path).Contains("Melrilio", StringComparison.Ordinal)),
              "brand: public product surfaces identify Melrilio and contain no legacy publisher");

        var installer = Read(Path.Combine("installer", "BirthdayReminder.iss"));
        // ComponentLine must find the core, steam and steam\choice components with their flags. It
        // must find no top-level "choice" line, so Humble exists only beneath Steam.
        Check(installer.Contains("LicenseFile={#ReleaseDir}\\EULA.txt", StringComparison.Ordinal) &&
              ComponentLine(installer, "core").Contains("Flags: fixed", StringComparison.Ordinal) &&
              ComponentLine(installer, "steam").Contains("Flags: checkablealone", StringComparison.Ordinal) &&
              ComponentLine(installer, @"steam\choice").Contains("Flags: dontinheritcheck", StringComparison.Ordinal) &&
              ComponentLine(installer, "choice").Length == 0 &&
              !installer.Contains("Name: \"login\";", StringComparison.Ordinal),
              "installer: fixed core, standalone Steam, dependent Humble, and EULA");
        // Checks the installer's architecture directives for an x64 app.
        Check(installer.Contains("ArchitecturesAllowed=x64compatible", StringComparison.Ordinal) &&
              !installer.Contains("ArchitecturesInstallIn64BitMode", StringComparison.Ordinal),
              "installer: x64 app retains legacy install mode for in-place upgrades");
        // The compact type must be declared before full, and neither optional component line may
        // list compact.
        Check(installer.IndexOf("Name: \"compact\"", StringComparison.Ordinal) < installer.IndexOf("Name: \"full\"", StringComparison.Ordinal) &&
              !ComponentLine(installer, "steam").Contains("compact", StringComparison.Ordinal) &&
              !ComponentLine(installer, @"steam\choice").Contains("compact", StringComparison.Ordinal),
              "installer: core-only is default and optional components unchecked");
        // The installer must write the same schema-1 handoff keys that ProductFeatures.Parse
        // reads, and it must compute Choice as Steam AND the nested component.
        Check(installer.Contains("\"schema\": 1", StringComparison.Ordinal) &&
              installer.Contains("\"steam\": ", StringComparison.Ordinal) &&
              installer.Contains("\"choice\": ", StringComparison.Ordinal) &&
              installer.Contains(@"ChoiceSelected := SteamSelected and WizardIsComponentSelected('steam\choice')", StringComparison.Ordinal) &&
              installer.Contains(@"Components: steam and steam\choice", StringComparison.Ordinal),
              "installer: catalog and handoff enforce Humble implies Steam");
        Check(installer.Contains(@"ItemEnabled[ChoiceComponentIndex] := SteamSelected", StringComparison.Ordinal) &&
              installer.Contains(@"WizardSelectComponents('!steam\choice')", StringComparison.Ordinal) &&
              installer.Contains("OriginalComponentsListClickCheck", StringComparison.Ordinal) &&
              installer.Contains("OriginalTypesComboChange", StringComparison.Ordinal),
              "installer: unchecking Steam clears and disables Humble while preserving native handlers");
        Check(installer.Contains("Parameters: \"--from-installer\"", StringComparison.Ordinal),
            "installer: finish launch forces a visible main window");
        // The mutex name must be identical in the installer and Program.cs, or setup would not
        // detect a running instance.
        Check(installer.Contains("AppMutex=BirthdayReminder_SingleInstance_7F2A", StringComparison.Ordinal) &&
              Read("Program.cs").Contains("private const string MutexName = \"BirthdayReminder_SingleInstance_7F2A\";", StringComparison.Ordinal) &&
              !installer.Contains("CloseApplications=force", StringComparison.OrdinalIgnoreCase),
              "installer: setup and uninstall detect the app mutex without forced termination");
        Check(Read("Autostart.cs").Contains("--minimized", StringComparison.Ordinal), "autostart: app-managed startup uses the minimized argument");

        // None of these paths may exist in the checkout.
        Check(new[] { "LoginFlow.cs", "LoginForm.cs", "WebFlows.cs", "WebLogin.cs", "HumbleStoreTransaction.cs", "HumbleValueGuard.cs",
                      "Inventory.cs", Path.Combine("data", "inventory", "Humble_inventory_matcher_seed_SAFE.json"),
                      Path.Combine("data", "matching", "aliases.json") }.All(relative => !File.Exists(Path.Combine(repo, relative))),
              "source: private integration files removed");
        // Files under any bin or obj directory, at any depth, are excluded because the test looks
        // for separator-wrapped segments.
        Check(!Directory.EnumerateFiles(repo, "*.xpi", SearchOption.AllDirectories).Any(path => !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}") &&
                                                                                             !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")),
              "source: no extension package");

        // All C# sources except generated folders and this file are concatenated. Excluding this
        // file keeps the banned names listed below from matching themselves.
        var sourceText = string.Join("\n", Directory.EnumerateFiles(repo, "*.cs", SearchOption.AllDirectories)
            .Where(path => !IsGeneratedPath(repo, path) && Path.GetFileName(path) != "SelfTest.cs")
            .Select(File.ReadAllText));
        foreach (var removed in new[] { "LoginEngineEnabled", "SteamFriendsReader", "EphemeralProfile", "HumbleImportParser",
                                        "OwnedMonthsStore", "InventoryStore" })
            Check(!sourceText.Contains(removed, StringComparison.Ordinal), "source: removed symbol absent (" + removed + ")");
        // PublicNetworkEnabled must appear exactly once across the sources, and that one
        // occurrence is the migration call in MainForm.
        Check(CountOccurrences(sourceText, "PublicNetworkEnabled") == 1 &&
              Read("MainForm.cs").Contains("LegacyBoolean(legacySettingsJson, \"PublicNetworkEnabled\"", StringComparison.Ordinal),
              "source: legacy public-network setting appears only in bounded migration");
    }

    /// <summary>
    /// Checks the files next to the running executable. It runs only when the directory looks like
    /// a packaged build with both the exe and the README present.
    /// </summary>
    private static void TestPackagedPayload()
    {
        var baseDir = AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(baseDir, "BirthdayReminder.exe")) || !File.Exists(Path.Combine(baseDir, "README.md")))
        {
            Output.AppendLine("SKIP  packaged payload contract (framework/dev invocation)");
            return;
        }
        Check(File.Exists(Path.Combine(baseDir, "EULA.txt")) && File.Exists(Path.Combine(baseDir, "THIRD-PARTY-NOTICES.txt")) && File.Exists(Path.Combine(baseDir, "DOTNET-THIRD-PARTY-NOTICES.txt")),
            "package: EULA and third-party notices shipped");
        // Each listed binary must be absent from the base directory.
        foreach (var retained in new[] { "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Microsoft.Web.WebView2.Wpf.dll" })
            Check(!File.Exists(Path.Combine(baseDir, retained)), "package: retired binary absent (" + retained + ")");
        Check(!Directory.Exists(Path.Combine(baseDir, "data", "inventory")) &&
              !Directory.Exists(Path.Combine(baseDir, "data", "matching")),
              "package: no private data directories");
        // The exact allowlist comparison is opt-in through this environment variable.
        if (Environment.GetEnvironmentVariable("BIRTHDAY_REMINDER_EXPECT_RELEASE_PAYLOAD") == "1")
        {
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "BirthdayReminder.exe", "README.md", "EULA.txt", "THIRD-PARTY-NOTICES.txt", "DOTNET-THIRD-PARTY-NOTICES.txt"
            };
            // Files found under data/catalog are added with paths relative to the base directory,
            // the same form used for the actual set.
            var bundledData = Path.Combine(baseDir, "data", "catalog");
            if (Directory.Exists(bundledData))
                foreach (var file in Directory.EnumerateFiles(bundledData, "*", SearchOption.AllDirectories))
                    expected.Add(Path.GetRelativePath(baseDir, file));
            // SetEquals fails on any extra or missing file. Names compare case-insensitively.
            var actual = Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(baseDir, file))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            Check(expected.SetEquals(actual), "package: exact public release allowlist");
        }
    }

    /// <summary>
    /// Splits on CRLF or LF and returns the first line starting with Name: "&lt;name&gt;";, or ""
    /// when there is none. The trailing quote and semicolon stop "steam" from matching the
    /// steam\choice line.
    /// </summary>
    private static string ComponentLine(string installer, string name)
        => installer.Split(["\r\n", "\n"], StringSplitOptions.None)
                    .FirstOrDefault(line => line.StartsWith("Name: \"" + name + "\";", StringComparison.Ordinal)) ?? "";

    /// <summary>
    /// The BIRTHDAY_REMINDER_REPO_ROOT variable wins when it points at a valid root. Otherwise the
    /// search checks the base directory and up to seven ancestors, eight directories in all, and
    /// returns null if none qualifies.
    /// </summary>
    private static string? FindRepoRoot()
    {
        var explicitRoot = Environment.GetEnvironmentVariable("BIRTHDAY_REMINDER_REPO_ROOT");
        if (IsRepoRoot(explicitRoot)) return Path.GetFullPath(explicitRoot!);
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 8 && current is not null; i++, current = current.Parent)
            if (IsRepoRoot(current.FullName)) return current.FullName;
        return null;
    }

    /// <summary>
    /// All three marker files must exist. A blank path returns false before any file check.
    /// </summary>
    private static bool IsRepoRoot(string? path)
        => !string.IsNullOrWhiteSpace(path) &&
           File.Exists(Path.Combine(path, "BirthdayReminder.csproj")) &&
           File.Exists(Path.Combine(path, "SelfTest.cs")) &&
           File.Exists(Path.Combine(path, "installer", "BirthdayReminder.iss"));

    /// <summary>
    /// Backslashes are normalized so the prefix checks work with either separator. Only top-level
    /// bin, obj and .git directories count as generated.
    /// </summary>
    private static bool IsGeneratedPath(string repo, string path)
    {
        var relative = Path.GetRelativePath(repo, path).Replace('\\', '/');
        return relative.StartsWith("bin/", StringComparison.OrdinalIgnoreCase) ||
               relative.StartsWith("obj/", StringComparison.OrdinalIgnoreCase) ||
               relative.StartsWith(".git/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches: "aa" occurs twice in "aaaa", because each hit moves
    /// the search past its full length.
    /// </summary>
    private static int CountOccurrences(string text, string value)
    {
        int count = 0, index = 0;
        while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0) { count++; index += value.Length; }
        return count;
    }

    /// <summary>
    /// The root itself is checked before its descendants, and the first control in depth-first
    /// order with that Name wins.
    /// </summary>
    private static Control? Find(Control root, string name)
        => root.Name == name ? root : root.ControlsTree().FirstOrDefault(control => control.Name == name);

    /// <summary>
    /// Returns null both when nothing has the name and when the match is of another type.
    /// </summary>
    private static T? Find<T>(Control root, string name) where T : class
        => Find(root, name) as T;

    /// <summary>
    /// Only Control.Text is read. ListView column headers and context-menu items are not controls,
    /// so their captions never appear in this text.
    /// </summary>
    private static string AllText(Control root)
        => string.Join("\n", new[] { root }.Concat(root.ControlsTree()).Select(control => control.Text));

    /// <summary>
    /// Pre-order depth-first walk in which each child is yielded before its own children. The
    /// Controls collections are read lazily as the sequence is enumerated.
    /// </summary>
    private static IEnumerable<Control> ControlsTree(this Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in child.ControlsTree()) yield return nested;
        }
    }
}
