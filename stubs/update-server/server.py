#!/usr/bin/env python3
"""Stand-in for the update server (screenshot-tool.example) that Valroria's Updater asks for the
newest version: it serves feed.json beside this file at /update.json on 127.0.0.1.

    python3 stubs/update-server/server.py [PORT]     (default 8770)

Then set UpdateFeed=http://127.0.0.1:PORT/update.json in Valroria's settings.ini.
"""
import http.server, os, sys

FEED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "feed.json")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/update.json":
            self.send_error(404)
            return
        with open(FEED, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8770
    server = http.server.HTTPServer(("127.0.0.1", port), Handler)
    print("update server on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
