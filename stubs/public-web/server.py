#!/usr/bin/env python3
"""Stand-in for the public Steam and Humble hosts (steamcommunity.com, api.steampowered.com,
store.steampowered.com, www.humblebundle.com) on this machine, which has no internet.

An HTTPS server that computes every answer from data.json: profiles (SteamID64, vanity, persona,
privacy state, wishlist app ids), apps (id, name, type) and Choice months (games, key types,
redeem-by dates). The requested host name picks the site.
"""
import argparse, html, json, ssl, sys
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs
from xml.sax.saxutils import escape

DATA = {}


def ordinal(day):
    suffix = "th" if 11 <= day % 100 <= 13 else {1: "st", 2: "nd", 3: "rd"}.get(day % 10, "th")
    return f"{day}{suffix}"


def find_profile(key, value):
    return next((p for p in DATA["profiles"] if p[key].lower() == value.lower()), None)


def steamcommunity(path, query):
    parts = [p for p in path.split("/") if p]
    profile = None
    if len(parts) == 2 and parts[0] == "profiles":
        profile = find_profile("steamId64", parts[1])
    elif len(parts) == 2 and parts[0] == "id":
        profile = find_profile("vanity", parts[1])
    else:
        return 404, "text/plain", "Not found"
    if profile is None:
        body = "<response><error><![CDATA[The specified profile could not be found.]]></error></response>"
    else:
        body = ("<profile><steamID64>{}</steamID64><steamID><![CDATA[{}]]></steamID>"
                "<privacyState>{}</privacyState></profile>").format(
            profile["steamId64"], profile["persona"], escape(profile["privacy"]))
    return 200, "text/xml; charset=utf-8", '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>' + body


def steam_api(path, query):
    if path.rstrip("/") == "/IWishlistService/GetWishlist/v1":
        profile = find_profile("steamId64", query.get("steamid", [""])[0])
        # Steam answers an empty response object for any wishlist it will not show.
        if profile is None or profile["privacy"] != "public" or profile["wishlist"] is None:
            return 200, "application/json", json.dumps({"response": {}})
        items = [{"appid": appid, "priority": i, "date_added": 1767225600} for i, appid in enumerate(profile["wishlist"])]
        return 200, "application/json", json.dumps({"response": {"items": items}})
    if path.rstrip("/") == "/IStoreBrowseService/GetItems/v1":
        try:
            request = json.loads(query.get("input_json", [""])[0])
        except ValueError:
            return 400, "text/plain", "Bad input_json"
        apps = {a["appid"]: a for a in DATA["apps"]}
        wanted = [entry.get("appid") for entry in request.get("ids", [])]
        items = [{"appid": a["appid"], "name": a["name"], "type": a["type"], "visible": True}
                 for a in (apps.get(appid) for appid in wanted) if a]
        return 200, "application/json", json.dumps({"response": {"store_items": items}})
    return 404, "text/plain", "Not found"


def steam_store(path, query):
    parts = [p for p in path.split("/") if p]
    app = next((a for a in DATA["apps"] if len(parts) >= 2 and parts[0] == "app" and str(a["appid"]) == parts[1]), None)
    if app is None:
        return 404, "text/plain", "Not found"
    return 200, "text/html; charset=utf-8", f"<html><head><title>{html.escape(app['name'])}</title></head><body><h1>{html.escape(app['name'])}</h1></body></html>"


def humble(path, query):
    parts = [p for p in path.split("/") if p]
    month = next((m for m in DATA["choiceMonths"] if len(parts) == 2 and parts[0] == "membership" and m["slug"] == parts[1]), None)
    if month is None:
        return 404, "text/html", "<html><body>Page not found</body></html>"
    game_data = {}
    for game in month["games"]:
        tpk = {"human_name": game["title"], "key_type": game["keyType"]}
        if game.get("redeemBy"):
            d = date.fromisoformat(game["redeemBy"])
            tpk["custom_instructions_html"] = f"This game must be redeemed by {d:%B} {ordinal(d.day)}, {d.year}."
        game_data[game["title"].lower().replace(" ", "-")] = {"title": game["title"], "tpkds": [tpk]}
    blob = json.dumps({"contentChoiceOptions": {"contentChoiceData": {"game_data": game_data}}}).replace("</", "<\\/")
    label = month["slug"].replace("-", " ").title()
    return 200, "text/html; charset=utf-8", (
        f"<html><head><title>{label} Humble Choice</title></head><body><h1>{label}</h1>"
        f'<script type="application/json" id="webpack-monthly-product-data">{blob}</script></body></html>')


SITES = {
    "steamcommunity.com": steamcommunity,
    "api.steampowered.com": steam_api,
    "store.steampowered.com": steam_store,
    "www.humblebundle.com": humble,
    "humblebundle.com": humble,
}


class Handler(BaseHTTPRequestHandler):
    timeout = 15
    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        site = SITES.get(host)
        status, ctype, body = site(url.path, parse_qs(url.query)) if site else (404, "text/plain", "Unknown host")
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host"), fmt % args))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--data", required=True)
    parser.add_argument("--bind", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as f:
        DATA.update(json.load(f))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server = ThreadingHTTPServer((args.bind, args.port), Handler)
    # The handshake runs in each request's own thread, so a client that never finishes it
    # cannot hold up the others.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.serve_forever()


if __name__ == "__main__":
    main()
