#!/usr/bin/env python3
"""Stand-in for the program's own server, which cannot be had here (see ../shared/SERVER.md).

python3 stubs/server.py [--port 8765] [--data FILE]   (listens on 127.0.0.1 only)

The data file (default stubs/server.json) is what the administrator sets and is read afresh on
each request. Beside it the server keeps NAME.seen.json (announcements marked seen, per device)
and NAME.log.jsonl (one generation log record a line), and serves the folder files/ under /files/.
"""
import argparse
import json
import os
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit, unquote

LOCK = threading.Lock()


def beside(data, suffix):
    return os.path.splitext(data)[0] + suffix


def read_json(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


class Handler(BaseHTTPRequestHandler):
    data_file = "server.json"

    def send(self, code, body, ctype="application/json; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self, obj):
        self.send(200, json.dumps(obj, ensure_ascii=False).encode("utf-8"))

    def do_GET(self):
        self.handle_call("GET")

    def do_POST(self):
        self.handle_call("POST")

    def handle_call(self, method):
        url = urlsplit(self.path)
        if method == "GET" and url.path.startswith("/files/"):
            return self.serve_file(unquote(url.path[len("/files/"):]))
        fields = {k: v[0] for k, v in parse_qs(url.query).items()}
        if method == "POST":
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length).decode("utf-8")
            fields.update({k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()})
        data = read_json(self.data_file, {})
        if self.headers.get("X-Api-Key", "") != data.get("apiKey", ""):
            return self.answer({"ok": False, "error": "bad key"})
        device = fields.get("device", "")
        route = (method, url.path)
        if route == ("GET", "/api/status"):
            reason = data.get("banned", {}).get(device)
            latest = data.get("latest", {})
            self.answer({"ok": True, "enabled": bool(data.get("enabled", True)),
                         "banned": reason is not None, "banReason": reason or "",
                         "latestVersion": latest.get("version", ""), "versionNotes": latest.get("notes", ""),
                         "versionUrl": latest.get("url", "")})
        elif route == ("POST", "/api/log"):
            record = {"time": time.strftime("%Y-%m-%dT%H:%M:%S"), "device": device,
                      "qty": int(fields.get("qty", "0")), "content": fields.get("content", "")}
            with LOCK, open(beside(self.data_file, ".log.jsonl"), "a", encoding="utf-8") as f:
                f.write(json.dumps(record, ensure_ascii=False) + "\n")
            self.answer({"ok": True})
        elif route == ("GET", "/api/announcements"):
            seen = read_json(beside(self.data_file, ".seen.json"), {}).get(device, [])
            items = [{"id": a["id"], "title": a.get("title", ""), "content": a.get("content", ""),
                      "unseen": a["id"] not in seen} for a in data.get("announcements", [])]
            self.answer({"ok": True, "items": items})
        elif route == ("POST", "/api/announcements/seen"):
            path = beside(self.data_file, ".seen.json")
            with LOCK:
                seen = read_json(path, {})
                ids, seen_id = seen.setdefault(device, []), int(fields.get("id", "0"))
                if seen_id not in ids:
                    ids.append(seen_id)
                with open(path, "w", encoding="utf-8") as f:
                    json.dump(seen, f)
            self.answer({"ok": True})
        else:
            self.answer({"ok": False, "error": "no such call"})

    def serve_file(self, name):
        folder = os.path.join(os.path.dirname(os.path.abspath(self.data_file)), "files")
        path = os.path.join(folder, os.path.basename(name))
        if not os.path.isfile(path):
            return self.send(404, b"not found", "text/plain")
        with open(path, "rb") as f:
            self.send(200, f.read(), "application/octet-stream")


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "server.json"))
    args = ap.parse_args()
    Handler.data_file = os.path.abspath(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("stand-in server on http://127.0.0.1:%d, data %s" % (args.port, Handler.data_file), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
