#!/usr/bin/env python3
"""Stand-in for the PACS exporter, the REST service in front of the access control system, a
server that these machines lack.

It answers what it was given, behind Basic authentication with --username and --password:
- GET /api/Status: status, pacsType, lastAccessEventTime, lastHardwareEventTime; POST /api/Status
  with {"status": ..., "pacsType": ...} changes the first two (to try "Offline" or a system type).
- GET /api/PacsConfig answers what was last POSTed there.
- GET /api/Reader?includeAll=true: {"readerList": [...]}, "Deleted" readers included (left out
  without includeAll=true); POST the same shape to add readers or replace those of the same deviceUid.
- GET /api/AccessEvents: {"locations": [...]}; GET /api/HardwareEvents: {"events": [...]}, props
  as JSON text. POST the same shapes to feed events; each event is handed out once.

    python3 stubs/pacs_exporter.py --port 8081 --username USER --password PASSWORD
"""
import argparse
import base64
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

lock = threading.Lock()
config = {}
readers = {}
queues = {"/api/AccessEvents": ("locations", []), "/api/HardwareEvents": ("events", [])}


class Exporter(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def serve(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        credentials = base64.b64encode(("%s:%s" % (args.username, args.password)).encode()).decode()
        if self.headers.get("Authorization") != "Basic " + credentials:
            return self.answer(401, {"error": "wrong or missing credentials"})
        try:
            given = json.loads(body) if self.command == "POST" else None
        except ValueError:
            return self.answer(400, {"error": "the body is not JSON"})
        with lock:
            if url.path == "/api/Status":
                if given:
                    status.update({k: v for k, v in given.items() if k in ("status", "pacsType")})
                return self.answer(200, status)
            if url.path == "/api/PacsConfig":
                if given is not None:
                    config.clear()
                    config.update(given)
                return self.answer(200, config)
            if url.path == "/api/Reader":
                if given is not None:
                    readers.update((reader["deviceUid"], reader) for reader in given["readerList"])
                    return self.answer(200, {})
                include_all = parse_qs(url.query).get("includeAll") == ["true"]
                return self.answer(200, {"readerList": [r for r in readers.values()
                                                        if include_all or r.get("status") != "Deleted"]})
            if url.path in queues:
                key, queue = queues[url.path]
                if given is not None:
                    queue.extend(given[key])
                    if given[key]:
                        last = "lastAccessEventTime" if key == "locations" else "lastHardwareEventTime"
                        status[last] = given[key][-1].get("arrivalTime")
                    return self.answer(200, {})
                handed, queue[:] = list(queue), []
                return self.answer(200, {key: handed})
        self.answer(404, {"error": "no such path"})

    do_GET = do_POST = serve

    def log_message(self, format, *values):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--username", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--status", default="Online")
    parser.add_argument("--pacs-type", default="OpenAccess")
    args = parser.parse_args()
    status = {"status": args.status, "pacsType": args.pacs_type,
              "lastAccessEventTime": None, "lastHardwareEventTime": None}
    server = ThreadingHTTPServer((args.host, args.port), Exporter)
    print("PACS exporter stand-in on %s:%d" % (args.host, args.port), flush=True)
    server.serve_forever()
