# Stand-in for the Brimetro tracker web service (http://ip.tracker.example), which can't be had here.
# Reached through the http_proxy setting: records each key against the caller's address, prints it
# and answers with that address. Usage: python3 tracker.py PORT
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

addresses = {}


class Tracker(BaseHTTPRequestHandler):
    def do_GET(self):
        key = parse_qs(urlsplit(self.path).query).get("key")
        if not key:
            self.send_error(400, "no key")
            return
        address = self.client_address[0]
        addresses[key[0]] = address
        print(f"update: key={key[0]} address={address}", flush=True)
        body = address.encode()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Tracker).serve_forever()
