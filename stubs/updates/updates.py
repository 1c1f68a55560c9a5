#!/usr/bin/env python3
"""
Stand-in for the update server the program's DesktopUpdater reads (the feed URL in
src/Web/updates.txt, host updates.cloud-service.example): serves the feed and the packages from
a folder.

    python3 stubs/updates/updates.py --dir DIR [--port 80]

Each package in DIR is a zip named after its version (e.g. DIR/2.0.0.0.zip). GET /feed.json
answers {"version", "url", "sha256"} for the highest version in DIR (404 when DIR holds none);
GET /<name> sends that file. It listens on 127.0.0.1; the machine's hosts file must point
updates.cloud-service.example at 127.0.0.1. It prints one line once it listens.
"""
import argparse, hashlib, json, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None


def packages():
    found = []
    for name in os.listdir(args.dir):
        if re.fullmatch(r"\d+(\.\d+){1,3}\.zip", name):
            found.append((tuple(int(p) for p in name[:-4].split(".")), name))
    return sorted(found)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0].lstrip("/")
        if path == "feed.json":
            found = packages()
            if not found:
                return self.reply(404, b"no package", "text/plain")
            name = found[-1][1]
            with open(os.path.join(args.dir, name), "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            body = json.dumps({"version": name[:-4], "url": name, "sha256": digest}).encode()
            return self.reply(200, body, "application/json")
        full = os.path.join(args.dir, path)
        if "/" in path or not os.path.isfile(full):
            return self.reply(404, b"not found", "text/plain")
        with open(full, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")

    def reply(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass


def main():
    global args
    parser = argparse.ArgumentParser()
    parser.add_argument("--dir", required=True)
    parser.add_argument("--port", type=int, default=80)
    args = parser.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
