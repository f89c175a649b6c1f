#!/usr/bin/env python3
"""Stand-in for the photo feed server (www.photo-feed.example), reached through http_proxy.
Serves the .jpg files of one folder as the latest edition and counts the views reported to it.
    python3 feed.py PORT [PHOTO_FOLDER]"""
import json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

FOLDER = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "photos"))
EDITION = os.path.basename(FOLDER)
views = {}


class Feed(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urlsplit(self.path).path.strip("/").split("/")
        if parts == ["palette", "get_latest_collection_entries"]:
            time.sleep(1)  # a remote feed's delay: the program makes its tray icon while it waits for this
            names = sorted(n for n in os.listdir(FOLDER) if n.endswith(".jpg"))
            data = [{"id": i, "full_res": "http://www.photo-feed.example/collections/%s/%s" % (EDITION, n)}
                    for i, n in enumerate(names, 1)]
            self.answer(json.dumps({"status": "success", "message": "", "data": data, "code": "200"},
                                   separators=(",", ":")).encode())
        elif len(parts) == 3 and parts[:2] == ["collections", "viewed_wallpaper"]:
            views[parts[2]] = views.get(parts[2], 0) + 1
            print("view", parts[2], views[parts[2]], flush=True)
            self.answer(json.dumps({"id": parts[2], "views": views[parts[2]]}, separators=(",", ":")).encode())
        elif len(parts) == 3 and parts[:2] == ["collections", EDITION] and os.path.isfile(os.path.join(FOLDER, parts[2])):
            with open(os.path.join(FOLDER, parts[2]), "rb") as photo:
                self.answer(photo.read())
        else:
            self.send_error(404)

    def answer(self, body):
        # No Content-Length: the body ends as the connection closes. The program never closes its
        # responses, and Mono frees a connection for the next request only once a read reaches that end.
        self.send_response(200)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Feed).serve_forever()
