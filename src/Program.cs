/*
 * Starts the tray application and holds the public network code it uses. Main handles a self-test
 * switch, then a named mutex allows only one running instance before the main form is shown,
 * minimized or forced visible according to command-line switches. PublicWeb sends every GET
 * through one shared HttpClient and follows redirects by hand, so each hop is checked against an
 * HTTPS host list. SteamPublicClient.FetchWishlist chains three reads through it (profile XML,
 * wishlist appids, then store names in batches) and reports the outcome as a ReadResult state
 * string instead of throwing. ChoiceHtmlParser pulls game entries out of JSON embedded in a page's
 * script tags and needs no network.
 */
using System.Text.Json;

namespace BirthdayReminder
{
    static class Program
    {
        /// <summary>
        /// The mutex name is the cross-process key: a second process that opens the same name gets
        /// fresh == false in Main and stops there.
        /// </summary>
        const string MutexName = "BirthdayReminder_SingleInstance_7F2A";

        public const string InstallerLaunchSwitch = "--from-installer";

        /// <summary>
        /// Array.Exists with == compares ordinally and case-sensitively, so only the exact switch
        /// counts; "--From-Installer" is not recognized.
        /// </summary>
        public static bool IsInstallerLaunch(string[] args) =>
            Array.Exists(args, a => a == InstallerLaunchSwitch);

        /// <summary>
        /// Example: args { "--minimized", "--from-installer" } returns false, because the installer
        /// check runs first.
        /// </summary>
        public static bool ShouldStartMinimized(string[] args)
        {
            // An installer launch always shows the window, whatever else was passed.
            if (IsInstallerLaunch(args)) return false;
            return Array.Exists(args, a => a == "--minimized");
        }

        [STAThread]
        static void Main(string[] args)
        {
            // The self-test is recognized only as the first argument. An optional second argument
            // names the results file. It runs before the mutex is taken, so it works even while
            // another instance is open, and the process exits with SelfTest's code.
            if (args.Length > 0 && args[0] == "--selftest")
            {
                int code = SelfTest.Run(args.Length > 1 ? args[1] : "selftest-results.txt");
                Environment.Exit(code);
                return;
            }
            // initiallyOwned is true, so the first process holds the mutex, and the using
            // declaration keeps it held until Main returns, which is after Application.Run ends.
            using var mutex = new Mutex(true, MutexName, out bool fresh);
            if (!fresh)
            {
                MessageBox.Show("Birthday Reminder is already running.\n\nLook for the cake icon in the system tray (bottom-right of the taskbar).", "Birthday Reminder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // This must run before any form is created, because it applies the WinForms startup
            // configuration.
            ApplicationConfiguration.Initialize();
            // This handles exceptions thrown on the UI thread: it logs them, shows a warning, and
            // lets the message loop go on.
            Application.ThreadException += (s, e) => {
                Logger.Log("Unhandled UI exception: " + e.Exception);
                MessageBox.Show("Something unexpected went wrong:\n\n" + e.Exception.Message + "\n\nThe app will keep running. Details were written to the log file.", "Birthday Reminder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // Exceptions on other threads are only logged here; this event does not keep the
            // process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { Logger.Log("Fatal exception: " + e.ExceptionObject); };
            bool installerLaunch = IsInstallerLaunch(args);
            bool minimized = ShouldStartMinimized(args);
            // Feature availability is evaluated once per launch against the install folder.
            ProductFeatures features = ProductFeatures.Load(AppContext.BaseDirectory);
            // ToString(3) gives major.minor.build; "?" is logged when the assembly has no version.
            string version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";
            Logger.Log("App started (v" + version + ")" + (installerLaunch ? " [installer launch: window forced visible]" : minimized ? " [minimized]" : ""));
            // Application.Run blocks until the main form closes, so the exit line below is written
            // only after the UI is gone.
            Application.Run(new MainForm(minimized, features: features, forceVisible: installerLaunch));
            Logger.Log("App exited.");
        }
    }

    /// <summary>
    /// Shared public (non-browser) HTTP surface: restricted redirects, no ambient
    /// credentials, single HttpClient lifetime.
    /// </summary>
    public static class PublicWeb
    {
        // Allowed request/redirect hosts; anything else on a redirect Location is a failure.
        static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "steamcommunity.com",
            "api.steampowered.com",
            "store.steampowered.com",
            "humblebundle.com",
            "www.humblebundle.com",
        };

        // AllowAutoRedirect is OFF so every hop the server could emit is validated
        // against AllowedHosts here first; GetStringAsync still follows up to 5 hops
        // itself, only ever to an allowed host, and fails explicitly otherwise.
        internal static HttpClientHandler CreateHandler() => new()
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            PreAuthenticate = false,
            Credentials = null,
        };

        /// <summary>
        /// The 30-second timeout applies to each SendAsync call, so each redirect hop gets its own
        /// budget.
        /// </summary>
        static HttpClient Create()
        {
            var http = new HttpClient(CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
            string version = typeof(PublicWeb).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            // The User-Agent carries the assembly version, or "0.0.0" when the assembly has none.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 BirthdayReminder/" + version + " (local; public data only)");
            return http;
        }

        /// <summary>
        /// The single reusable HttpClient for the public paths (never created per
        /// request, never disposed mid-session).
        /// </summary>
        public static readonly HttpClient Http = Create();

        /// <summary>True only for HTTPS addresses on one of the allowed hosts.</summary>
        internal static bool IsAllowedPublicUri(Uri uri) =>
            string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && AllowedHosts.Contains(uri.IdnHost);

        /// <summary>Bounded, GET-only, HTTPS-only, no-cookie/no-credential text fetch.</summary>
        public static async Task<string> GetStringAsync(string address, System.Threading.CancellationToken ct)
        {
            // A relative or malformed address throws UriFormatException here, before any request
            // is sent.
            var current = new Uri(address, UriKind.Absolute);
            // Hop 0 is the original request, and hops 1 to 5 follow redirects, so at most six
            // requests are sent. If the sixth response is also a redirect, the loop ends and the
            // too-many-redirects error is thrown.
            const int MaxHops = 5;
            for (int hop = 0; hop <= MaxHops; hop++)
            {
                if (!IsAllowedPublicUri(current))
                    throw new HttpRequestException("The public endpoint redirected outside the allowed HTTPS hosts.");
                using var req = new HttpRequestMessage(HttpMethod.Get, current);
                // ResponseHeadersRead lets a redirect be inspected without buffering its body, and
                // the using declaration disposes each hop's response before the next request.
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // Statuses 301, 302, 303, 307 and 308 are followed; 308 is written as a numeric
                // cast. Every hop is sent again as a GET, whatever the status asks for.
                if (resp.StatusCode is System.Net.HttpStatusCode.Moved
                    or System.Net.HttpStatusCode.Redirect
                    or System.Net.HttpStatusCode.RedirectMethod
                    or System.Net.HttpStatusCode.TemporaryRedirect
                    or (System.Net.HttpStatusCode)308)
                {
                    if (resp.Headers.Location is null)
                        throw new HttpRequestException("The public endpoint returned an invalid redirect.", null);
                    current = resp.Headers.Location.IsAbsoluteUri
                        ? resp.Headers.Location
                        : new Uri(current, resp.Headers.Location);
                    continue; // revalidated against AllowedHosts on the next iteration
                }
                // Any other status outside 2xx, including 300 or 304, throws HttpRequestException
                // here.
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync(ct);
            }
            throw new HttpRequestException("The public endpoint returned too many redirects.");
        }
    }

    /// <summary>Public Steam wishlist client: response parsing and metadata merging.</summary>
    public static class SteamPublicClient
    {
        /// <summary>User-facing text for a wishlist that cannot be read.</summary>
        public const string WishlistUnavailableMessage = "Wishlist is private or unavailable.";

        /// <summary>
        /// Reads a public wishlist: the profile XML (id, persona, privacy), the wishlist app ids,
        /// then the store names, each only through PublicWeb.
        /// </summary>
        public static async Task<ReadResult> FetchWishlist(string? id64, string? vanity, CancellationToken ct)
        {
            // A valid SteamID64 is preferred over a vanity name when both are saved. Both are
            // trimmed, and when neither is valid the result is invalid_profile without any request
            // being sent.
            string profileUrl;
            if (SteamIdentityParser.IsValidId64(id64))
                profileUrl = $"https://steamcommunity.com/profiles/{id64!.Trim()}/?xml=1";
            else if (SteamIdentityParser.IsValidVanity(vanity))
                profileUrl = $"https://steamcommunity.com/id/{vanity!.Trim()}/?xml=1";
            else
                return new ReadResult { State = "invalid_profile", Error = "No valid SteamID64 or vanity name is saved for this person." };
            try
            {
                // Text that is empty or not XML throws XmlException, which the last catch turns
                // into "malformed".
                var root = System.Xml.Linq.XDocument.Parse(await PublicWeb.GetStringAsync(profileUrl, ct)).Root;
                // Steam reports an unknown profile as a "response" root with an "error" child; its
                // text becomes the user-facing error.
                if (root?.Name.LocalName == "response" && root.Element("error") is { } error)
                    return new ReadResult { State = "invalid_profile", Error = error.Value.Trim() };
                // Only a "profile" root yields an id; any other root name gives null and so the
                // "malformed" state below.
                string? resolved = root?.Name.LocalName == "profile" ? root.Element("steamID64")?.Value.Trim() : null;
                if (!SteamIdentityParser.IsValidId64(resolved))
                    return new ReadResult { State = "malformed", Error = "The Steam profile answer had no valid SteamID64." };
                // The null-forgiving root! holds because a valid resolved id implies the root was
                // a "profile" element.
                var result = new ReadResult { Id64 = resolved, Persona = root!.Element("steamID")?.Value.Trim() };

                // The wishlist is requested by the resolved numeric id, so a vanity name is never
                // sent to the API.
                string wishlistJson = await PublicWeb.GetStringAsync(
                    "https://api.steampowered.com/IWishlistService/GetWishlist/v1/?steamid=" + resolved, ct);
                // A missing or null items array lands here. The profile's privacyState picks the
                // state: for example "friendsonly" gives "private", while "public" or a missing
                // value gives "unavailable".
                if (!TryParseWishlistIds(wishlistJson, out var ids))
                {
                    result.State = ClassifyUnavailableState(root.Element("privacyState")?.Value.Trim());
                    result.Error = WishlistUnavailableMessage;
                    return result;
                }

                // Example: 250 ids give start values 0, 100 and 200, so three requests ask for
                // 100, 100 and 50 names.
                var metadata = new List<WishlistItem>();
                // Names are asked for at most 100 ids a request; a failed request keeps the
                // placeholder rows and says so, while the read itself stays ok.
                for (int start = 0; start < ids.Count; start += 100)
                {
                    // The anonymous objects serialize to
                    // {"ids":[{"appid":N},...],"context":{...}}, which is URL-escaped into the
                    // input_json query parameter.
                    string input = JsonSerializer.Serialize(new
                    {
                        ids = ids.Skip(start).Take(100).Select(appid => new { appid }),
                        context = new { language = "english", country_code = "US" }
                    });
                    // Each batch fails on its own. An OperationCanceledException while the
                    // caller's token is not cancelled is treated like a network failure, which is
                    // how HttpClient reports its own timeout. A real cancellation falls through to
                    // the outer catch.
                    try
                    {
                        metadata.AddRange(ParseStoreItems(await PublicWeb.GetStringAsync(
                            "https://api.steampowered.com/IStoreBrowseService/GetItems/v1/?input_json=" + Uri.EscapeDataString(input), ct)));
                    }
                    catch (Exception ex) when (ex is HttpRequestException or JsonException or System.IO.InvalidDataException
                                               || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                    {
                        // When several batches fail, only the last failure's message remains.
                        result.Error = "Some titles could not be named: " + ex.Message;
                    }
                }
                // Appids that got no name, from a failed batch or a nameless store entry, become
                // placeholder rows here.
                result.Items = MergeWishlistMetadata(ids, metadata);
                // The read counts as ok even when Error holds a partial-naming message.
                result.Ok = true;
                result.State = "ok";
                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The catch order matters: this clause handles only the caller's own cancellation,
                // so a timeout's OperationCanceledException reaches the next clause and becomes
                // "network_error".
                return new ReadResult { State = "cancelled", Error = "The read was cancelled." };
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                return new ReadResult { State = "network_error", Error = ex.Message };
            }
            catch (Exception ex) when (ex is JsonException or System.Xml.XmlException or System.IO.InvalidDataException)
            {
                // JsonException comes from unparsable JSON, XmlException from the profile text,
                // and InvalidDataException from the structure checks in the parsers below.
                return new ReadResult { State = "malformed", Error = ex.Message };
            }
        }

        /// <summary>Wishlist JSON -> ordered appid list; throws when no items array is present.</summary>
        internal static List<long> ParseWishlistIds(string json)
        {
            // This turns the Try form's false (items absent or null) into an exception; structural
            // errors already throw inside the Try method.
            if (!TryParseWishlistIds(json, out var ids))
                throw new System.IO.InvalidDataException("Steam wishlist response did not contain an items array.");
            return ids;
        }

        /// <summary>
        /// Maps a reported privacy value to a state: empty, "public" or "unknown" mean
        /// "unavailable", anything else "private".
        /// </summary>
        internal static string ClassifyUnavailableState(string? privacy)
        {
            // Examples: null, "  ", "Public" and "UNKNOWN" give "unavailable"; "private" or
            // "friendsonly" give "private".
            if (string.IsNullOrWhiteSpace(privacy)
                || string.Equals(privacy, "public", StringComparison.OrdinalIgnoreCase)
                || string.Equals(privacy, "unknown", StringComparison.OrdinalIgnoreCase))
                return "unavailable";
            return "private";
        }

        /// <summary>
        /// A valid empty public wishlist omits the optional items array entirely.
        /// Keep that distinct from a present-but-wrong items value.
        /// </summary>
        internal static bool TryParseWishlistIds(string json, out List<long> ids)
        {
            // Unparsable text throws JsonException, and a missing response object throws, so only
            // an absent or null items value returns false.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("response", out var response) || response.ValueKind != JsonValueKind.Object)
                throw new System.IO.InvalidDataException("Steam wishlist response did not contain a response object.");
            ids = new();
            // ids is assigned before this return, so callers get an empty list rather than null.
            if (!response.TryGetProperty("items", out var items) || items.ValueKind == JsonValueKind.Null)
                return false;
            if (items.ValueKind != JsonValueKind.Array)
                throw new System.IO.InvalidDataException("Steam wishlist response contained an invalid items value.");
            foreach (var item in items.EnumerateArray())
            {
                // One bad entry rejects the whole response. For example, an appid of 0 or -5
                // throws instead of being skipped.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("appid", out var appidProp)
                    || !appidProp.TryGetInt64(out long appid)
                    || appid <= 0)
                    throw new System.IO.InvalidDataException("Steam wishlist response contained an invalid item.");
                ids.Add(appid);
            }
            // Repeated appids are dropped: [10, 20, 10] becomes [10, 20].
            ids = ids.Distinct().ToList();
            return true;
        }

        /// <summary>Merges wishlist appids with store metadata; unknown appids get a placeholder row.</summary>
        internal static List<WishlistItem> MergeWishlistMetadata(IEnumerable<long> appids, IEnumerable<WishlistItem> metadata)
        {
            // When store metadata repeats an appid, the first entry wins; ids of 0 or below are
            // ignored.
            var byId = metadata
                .Where(item => item.AppId > 0)
                .GroupBy(item => item.AppId)
                .ToDictionary(group => group.Key, group => group.First());
            // Example: appid 440 with no metadata becomes Name "Steam item 440", Type -1.
            // MatchEngine leaves Type -1 rows out of its title index, so such a row can still
            // match by AppId but never by title.
            return appids.Distinct().Select(appid => byId.TryGetValue(appid, out var item)
                ? item
                : new WishlistItem { AppId = appid, Name = $"Steam item {appid}", Type = -1 })
                .ToList();
        }

        /// <summary>IStoreBrowseService/GetItems JSON -> AppID/name/type list.</summary>
        internal static List<WishlistItem> ParseStoreItems(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Any structural mismatch throws InvalidDataException, which FetchWishlist counts as a
            // failed batch rather than a failed read.
            if (!root.TryGetProperty("response", out var response)
                || response.ValueKind != JsonValueKind.Object
                || !response.TryGetProperty("store_items", out var storeItems)
                || storeItems.ValueKind != JsonValueKind.Array)
                throw new System.IO.InvalidDataException("Steam metadata response did not contain a store_items array.");
            var items = new List<WishlistItem>();
            foreach (var item in storeItems.EnumerateArray())
            {
                // A single entry without a positive numeric appid fails the whole batch.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("appid", out var appProp)
                    || !appProp.TryGetInt64(out long appid)
                    || appid <= 0)
                    throw new System.IO.InvalidDataException("Steam metadata response contained an invalid item.");
                // A missing or non-string name gives null, and the entry is then dropped below,
                // leaving its appid to get a placeholder row in the merge.
                string? name = item.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String
                    ? nameProp.GetString() : null;
                // A missing type becomes -1.
                int type = item.TryGetProperty("type", out var typeProp) && typeProp.TryGetInt32(out int t) ? t : -1;
                if (!string.IsNullOrEmpty(name)) items.Add(new WishlistItem { AppId = appid, Name = name, Type = type });
            }
            return items;
        }
    }

    /// <summary>
    /// Best-effort game-title extraction from a fetched Humble Choice month page's
    /// embedded JSON, separated from downloading so it works on a literal snippet
    /// without any network.
    /// </summary>
    public static class ChoiceHtmlParser
    {
        /// <summary>
        /// With Singleline, the lazy (.*?) spans line breaks but stops at the first closing script
        /// tag. Only tags whose type attribute is written with double quotes match.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex ScriptRx = new System.Text.RegularExpressions.Regex(
            "<script[^>]*type=\"application/json\"[^>]*>(.*?)</script>",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// The match is case-sensitive: "redeemed by" must be lowercase and the month word must be
        /// capitalized. The ordinal suffix and the comma are optional. Group 1 holds the month and
        /// day, and group 2 holds the four-digit year.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex DeadlineRx = new System.Text.RegularExpressions.Regex(
            "redeemed by\\s+([A-Z][a-z]+ \\d{1,2})(?:st|nd|rd|th)?,?\\s+(\\d{4})",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Walks every embedded application/json blob for "tpkds" arrays and collects
        /// each entry's human_name and key_type. The deadline is the first "redeemed by"
        /// date found in the entry's custom_instructions_html, as yyyy-MM-dd.
        /// </summary>
        public static List<ChoiceScanGame> Extract(string html, string monthSlug)
        {
            var games = new List<ChoiceScanGame>();
            // Shared across every script block, so the same month-and-title pair found in two
            // blobs is added only once.
            var seen = new HashSet<string>();
            foreach (System.Text.RegularExpressions.Match m in ScriptRx.Matches(html))
            {
                System.Text.Json.JsonDocument doc;
                // A blob that is not valid JSON is skipped without error, so the result is
                // whatever the other blobs yield.
                try { doc = System.Text.Json.JsonDocument.Parse(m.Groups[1].Value); }
                catch { continue; }
                using (doc)
                    Walk(doc.RootElement, null, 0, monthSlug, games, seen);
            }
            return games;
        }

        static void Walk(System.Text.Json.JsonElement el, string parentName, int depth, string slug, List<ChoiceScanGame> games, HashSet<string> seen)
        {
            // Nesting deeper than 12 levels is ignored, which bounds recursion on large or deep
            // blobs.
            if (depth > 12) return;
            // Arrays pass the enclosing name through unchanged but still count one level of depth.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var child in el.EnumerateArray()) Walk(child, parentName, depth + 1, slug, games, seen);
                return;
            }
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object) return;

            // The name given to children prefers "title", then "human_name", and otherwise keeps
            // the inherited name.
            string name = el.TryGetProperty("title", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String ? t.GetString() :
                          el.TryGetProperty("human_name", out var hn) && hn.ValueKind == System.Text.Json.JsonValueKind.String ? hn.GetString() : parentName;

            // The tpkds array is also visited again by the property walk below, so its entries are
            // seen twice; the seen set keeps each one from being added a second time.
            if (el.TryGetProperty("tpkds", out var tpks) && tpks.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var tpk in tpks.EnumerateArray())
                    if (tpk.ValueKind == System.Text.Json.JsonValueKind.Object)
                        AddTpk(tpk, name, slug, games, seen);
            }
            foreach (var child in el.EnumerateObject()) Walk(child.Value, name, depth + 1, slug, games, seen);
        }

        static void AddTpk(System.Text.Json.JsonElement tpk, string parentName, string slug, List<ChoiceScanGame> games, HashSet<string> seen)
        {
            // The entry's own human_name wins; otherwise the enclosing object's name is used, or
            // "" when there is none.
            string name = tpk.TryGetProperty("human_name", out var hn) && hn.ValueKind == System.Text.Json.JsonValueKind.String ? hn.GetString() : parentName ?? "";
            // The key is lowercased, so "Game X" and "GAME X" in the same month slug give one
            // entry. An empty name is never added.
            if (name.Length == 0 || !seen.Add((slug + "|" + name).ToLowerInvariant())) return;
            string keyType = tpk.TryGetProperty("key_type", out var kt) && kt.ValueKind == System.Text.Json.JsonValueKind.String ? kt.GetString() : "";
            string deadline = null;
            if (tpk.TryGetProperty("custom_instructions_html", out var ci) && ci.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var m = DeadlineRx.Match(ci.GetString());
                // The captured parts are rejoined as "Month D, YYYY" and parsed with the invariant
                // culture. A failed parse leaves the deadline null rather than throwing.
                if (m.Success && DateTime.TryParse(m.Groups[1].Value + ", " + m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    deadline = d.ToString("yyyy-MM-dd");
            }
            games.Add(new ChoiceScanGame { Month = slug, Title = name, KeyType = keyType, Deadline = deadline });
        }
    }
}
