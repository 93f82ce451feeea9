#!/usr/bin/env python3
"""Stand-ins for the outside servers GameCore talks to (not part of GameCore itself):

- licence server (--license-port): answers every verification with IsValid=false, always refusing;
- Discord webhook receiver (--discord-port): prints each posted JSON body and answers 204;
- update server (--update-port, --update-dir): serves a folder that holds manifest.json and the artifacts.
"""
import argparse
import functools
import json
import sys
import threading
from http.server import HTTPServer, SimpleHTTPRequestHandler, BaseHTTPRequestHandler


class LicenseHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        print(f"[licence] {self.path} {body.decode('utf-8', 'replace')}", flush=True)
        reply = json.dumps({"IsValid": False, "Message": "Licence refused by the stand-in licence server"}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


class DiscordHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        print(f"[discord] {self.path} {body.decode('utf-8', 'replace')}", flush=True)
        self.send_response(204)
        self.end_headers()


def serve(port, handler, name):
    server = HTTPServer(("127.0.0.1", port), handler)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f"listening on http://127.0.0.1:{port} ({name})", flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--license-port", type=int, default=5090)
    parser.add_argument("--discord-port", type=int, default=5091)
    parser.add_argument("--update-port", type=int, default=5092)
    parser.add_argument("--update-dir", default="stubs/updates")
    args = parser.parse_args()
    serve(args.license_port, LicenseHandler, "licence server")
    serve(args.discord_port, DiscordHandler, "Discord webhook receiver")
    serve(args.update_port, functools.partial(SimpleHTTPRequestHandler, directory=args.update_dir), "update server")
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        sys.exit(0)


if __name__ == "__main__":
    main()
