"""Stand-in for the metrics server: takes the client's batches on 127.0.0.1 and prints each event
as one JSON line with the app id. A body that is not a batch gets a 400.
Usage: python3 stubs/metrics_server.py PORT"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            batch = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            app, events = batch["app"], batch["events"]
            if not isinstance(app, str) or not isinstance(events, list) or not all(isinstance(e, dict) for e in events):
                raise ValueError("not a batch")
        except (ValueError, KeyError, TypeError):
            self.send_response(400)
            self.end_headers()
            return
        for event in events:
            print(json.dumps({"app": app, **event}), flush=True)
        self.send_response(204)
        self.end_headers()

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
