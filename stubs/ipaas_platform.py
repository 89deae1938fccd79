#!/usr/bin/env python3
"""Stand-in for the Alrorix iPaaS platform, a server that these machines lack.

It serves the agent configuration from a JSON file that it rereads on every request, takes the
agent's heartbeats, events and readers, prints each message and hands back all that it took on
GET /stub/messages (a path of its own, with no key). Every other request must carry the
Authentication header equal to --key, else 401. A request line with an absolute URI, as a client
sends to a proxy, is served by its path, so proxyUrl can point at it too.

    python3 stubs/ipaas_platform.py --port 8080 --key KEY --config agent-config.json
"""
import argparse
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

TAKEN = {
    ("POST", "/ipaas/v1/agent/heartbeat"),
    ("POST", "/ipaas/v1/ingestion/safety"),
    ("POST", "/ipaas/v1/ingestion/itsm"),
    ("POST", "/ipaas/v1/ingestion/itsm/close"),
    ("POST", "/ipaas/v1/ingestion/safety/readers"),
    ("DELETE", "/ipaas/v1/ingestion/safety/readersmapping"),
}
messages = []
lock = threading.Lock()


class Platform(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def serve(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if (self.command, path) == ("GET", "/stub/messages"):
            with lock:
                return self.answer(200, messages)
        if self.headers.get("Authentication") != args.key:
            return self.answer(401, {"error": "wrong or missing Authentication header"})
        if (self.command, path) == ("GET", "/v1/agent/configuration"):
            with open(args.config) as config:
                return self.answer(200, json.load(config))
        if (self.command, path) not in TAKEN:
            return self.answer(404, {"error": "no such path"})
        try:
            message = json.loads(body)
        except ValueError:
            return self.answer(400, {"error": "the body is not JSON"})
        with lock:
            messages.append({"method": self.command, "path": path, "body": message})
        print(self.command, path, json.dumps(message), flush=True)
        self.answer(200, {})

    do_GET = do_POST = do_DELETE = serve

    def log_message(self, format, *values):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--key", required=True, help="the plain API key that the agent must send")
    parser.add_argument("--config", required=True, help="JSON file with the AgentConfig fields")
    args = parser.parse_args()
    ThreadingHTTPServer.request_queue_size = 256  # the agent sends a batch of ITSM events at once
    server = ThreadingHTTPServer((args.host, args.port), Platform)
    print("iPaaS platform stand-in on %s:%d" % (args.host, args.port), flush=True)
    server.serve_forever()
