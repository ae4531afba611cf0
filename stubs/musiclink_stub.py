#!/usr/bin/env python3
"""Stand-in for the web services the program calls; not the real services.

Serves on 127.0.0.1, from stubs/catalog.json (read at each request):
  /v2/resolve?q=...&type=track|album   MusicLink API v2 (Authorization: Bearer <key>)
  /oembed?url=<spotify link>           Spotify oEmbed (thumbnail_url)
  /lookup?id=<id>[&entity=song]        iTunes lookup (trackId / collectionId, artworkUrl100)
  /images/<name>/<W>x<H>...            a plain PNG of exactly W x H pixels
  /pages/ok...  /pages/moved  other /pages/...   200, 301 to /pages/ok, 404 (link checks)

Usage: python3 stubs/musiclink_stub.py PORT API_KEY [QUOTA]
PORT 0 takes any free port; the first output line names the address. After QUOTA resolve
requests every further one answers 429 with Retry-After: 3600. In the catalog, "{base}" stands
for the stand-in's own address.
"""
import json
import os
import re
import struct
import sys
import threading
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CATALOG = os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json")
ISRC = re.compile(r"^[A-Z]{2}[A-Z0-9]{3}[0-9]{7}$")
UPC = re.compile(r"^[0-9]{12,14}$")


def load_catalog(base):
    with open(CATALOG, encoding="utf-8") as handle:
        return json.loads(handle.read().replace("{base}", base))


def spotify_id(url, kind):
    match = re.search(r"open\.spotify\.com/(?:[a-z-]+/)?" + kind + r"/([A-Za-z0-9]{22})", url or "")
    return match.group(1) if match else None


def apple_track_id(url):
    parsed = urlparse(url or "")
    if not parsed.hostname or not parsed.hostname.endswith("music.apple.com"):
        return None
    song = parse_qs(parsed.query).get("i")
    if song:
        return song[0]
    parts = parsed.path.strip("/").split("/")
    return parts[-1] if "song" in parts and parts[-1].isdigit() else None


def apple_album_id(url):
    parsed = urlparse(url or "")
    if not parsed.hostname or not parsed.hostname.endswith("music.apple.com") or "i=" in parsed.query:
        return None
    parts = parsed.path.strip("/").split("/")
    return parts[-1] if "album" in parts and parts[-1].isdigit() else None


def find_tracks(catalog, query):
    compact = query.replace("-", "").replace(" ", "").upper()
    if spotify_id(query, "track"):
        return [t for t in catalog["tracks"] if spotify_id(t.get("spotify"), "track") == spotify_id(query, "track")]
    if ISRC.match(compact):
        return [t for t in catalog["tracks"] if (t.get("isrc") or "").upper() == compact]
    if apple_track_id(query):
        return [t for t in catalog["tracks"] if apple_track_id(t.get("apple_music")) == apple_track_id(query)]
    return []


def find_albums(catalog, query):
    compact = re.sub(r"[\s-]", "", query)
    if spotify_id(query, "album"):
        return [a for a in catalog["albums"] if spotify_id(a.get("spotify"), "album") == spotify_id(query, "album")]
    if UPC.match(compact):
        return [a for a in catalog["albums"] if a.get("upc") == compact]
    if apple_album_id(query):
        return [a for a in catalog["albums"] if apple_album_id(a.get("apple_music")) == apple_album_id(query)]
    return []


def answer_entry(entry, kind):
    platforms = {"spotify": entry["spotify"], "apple_music": entry["apple_music"]}
    platforms.update(entry.get("links", {}))
    data = {"type": kind, "id": entry["id"], "title": entry["title"], "artist": entry["artist"],
            "image_url": entry.get("cover"), "url": entry.get("url"), "platforms": platforms}
    data["isrc" if kind == "track" else "upc"] = entry.get("isrc" if kind == "track" else "upc")
    return data


_png_cache = {}


def png(width, height, name):
    key = (width, height, name)
    if key not in _png_cache:
        colour = zlib.crc32(name.encode("utf-8")).to_bytes(4, "big")[:3]
        raw = (b"\x00" + colour * width) * height

        def chunk(tag, body):
            return struct.pack(">I", len(body)) + tag + body + struct.pack(">I", zlib.crc32(tag + body))
        _png_cache[key] = (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
                           + chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b""))
    return _png_cache[key]


class Handler(BaseHTTPRequestHandler):
    server_version = "MusicLinkStandIn/1"

    def send(self, status, body, content_type="application/json", headers=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        args = {k: v[0] for k, v in parse_qs(url.query).items()}
        base = "http://127.0.0.1:%d" % self.server.server_address[1]
        path = url.path
        if path.endswith("/resolve"):
            return self.resolve(args, load_catalog(base))
        if path == "/oembed":
            entries = load_catalog(base)
            wanted = args.get("url", "")
            for entry in entries["tracks"] + entries["albums"]:
                if entry.get("spotify") and (spotify_id(entry["spotify"], "track") or spotify_id(entry["spotify"], "album")) in (spotify_id(wanted, "track"), spotify_id(wanted, "album")):
                    return self.send(200, {"type": "rich", "thumbnail_url": entry.get("spotify_cover")})
            return self.send(404, {"error": "not found"})
        if path == "/lookup":
            entries = load_catalog(base)
            wanted = args.get("id", "")
            if args.get("entity") == "song":
                found = [{"wrapperType": "track", "trackId": int(wanted), "artworkUrl100": t.get("apple_artwork")}
                         for t in entries["tracks"] if apple_track_id(t.get("apple_music")) == wanted]
            else:
                found = [{"wrapperType": "collection", "collectionId": int(wanted), "artworkUrl100": a.get("apple_artwork")}
                         for a in entries["albums"] if apple_album_id(a.get("apple_music")) == wanted]
            return self.send(200, {"resultCount": len(found), "results": found})
        size = re.search(r"/(\d+)x(\d+)", path)
        if path.startswith("/images/") and size:
            width, height = int(size.group(1)), int(size.group(2))
            if 0 < width <= 4000 and 0 < height <= 4000:
                return self.send(200, png(width, height, path.split("/")[2]), "image/png")
        if path.startswith("/pages/ok"):
            return self.send(200, b"<html><body>ok</body></html>", "text/html")
        if path.startswith("/pages/moved"):
            return self.send(301, b"", "text/html", {"Location": base + "/pages/ok"})
        return self.send(404, b"not found", "text/plain")

    def resolve(self, args, catalog):
        if self.headers.get("Authorization", "") != "Bearer " + self.server.api_key:
            return self.send(401, {"success": False, "error": "invalid api key"})
        with self.server.lock:
            self.server.requests += 1
            over = self.server.quota is not None and self.server.requests > self.server.quota
        if over:
            return self.send(429, {"success": False, "error": "rate limit"}, headers={"Retry-After": "3600"})
        kind = "album" if args.get("type") == "album" else "track"
        query = args.get("q", "").strip()
        found = find_albums(catalog, query) if kind == "album" else find_tracks(catalog, query)
        if not found:
            return self.send(404, {"success": False, "error": "not found"})
        return self.send(200, {"success": True, "data": [answer_entry(entry, kind) for entry in found]})

    def log_message(self, format, *args):
        sys.stderr.write("stub: " + (format % args) + "\n")


def exit_with_parent():
    parent = os.getppid()
    while os.getppid() == parent:
        time.sleep(1)
    os._exit(0)


def main():
    if len(sys.argv) < 3:
        sys.exit("usage: musiclink_stub.py PORT API_KEY [QUOTA]")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.api_key = sys.argv[2]
    server.quota = int(sys.argv[3]) if len(sys.argv) > 3 else None
    server.requests = 0
    server.lock = threading.Lock()
    threading.Thread(target=exit_with_parent, daemon=True).start()
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
