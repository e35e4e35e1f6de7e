#!/usr/bin/env python3
# Stand-in for the update server and the error-report server, for testing on this machine.
#
#   python3 stubs/server.py --port 8765 --www DIR --reports DIR
#
# GET  serves files from --www (e.g. /version.json -> DIR/version.json), 404 otherwise.
# POST (any path, e.g. /report) takes multipart/form-data and stores it in a new subfolder of
#      --reports: the fields in fields.json, each attached file under its own (made safe) name.
#      Answers 200 "ok".
# Point the program at it with
#   IZ_UPDATE_URL=http://127.0.0.1:8765/version.json  IZ_REPORT_URL=http://127.0.0.1:8765/report
# One line per request goes to stdout. SIGTERM or Ctrl+C stops it.
# Python 3 standard library only.

import argparse
import datetime
import email.parser
import email.policy
import json
import mimetypes
import os
import re
import signal
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

_lock = threading.Lock()
_count = 0


def safe_name(name):
    """Keeps only the base name, with no path parts, control or reserved characters."""
    name = (name or "").replace("\\", "/").split("/")[-1]
    name = re.sub(r'[\x00-\x1f<>:"|?*]', "_", name).strip(" .")
    return name[:120] or "file"


def parse_multipart(ctype, body):
    """Returns (fields, files): fields {name: text}, files [(field, filename, bytes)]."""
    head = ("Content-Type: " + ctype + "\r\nMIME-Version: 1.0\r\n\r\n").encode("latin-1")
    msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
    fields, files = {}, []
    if not msg.is_multipart():
        return fields, files
    for part in msg.iter_parts():
        name = part.get_param("name", header="content-disposition")
        if not name:
            continue
        filename = part.get_filename()
        data = part.get_payload(decode=True) or b""
        if filename is not None:
            files.append((name, filename, data))
        else:
            charset = part.get_content_charset() or "utf-8"
            fields[name] = data.decode(charset, errors="replace")
    return fields, files


class Handler(BaseHTTPRequestHandler):
    server_version = "PdfPrintStub/1.0"

    def log_message(self, fmt, *args):
        pass  # one line per request is printed by _log instead

    def _log(self, code, extra=""):
        now = datetime.datetime.now().strftime("%H:%M:%S")
        line = "%s %s %s %d%s" % (now, self.command, self.path, code, (" " + extra) if extra else "")
        print(line, flush=True)

    def _send(self, code, body, ctype="text/plain; charset=utf-8"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_GET(self):
        root = os.path.realpath(self.server.www)
        rel = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        path = os.path.realpath(os.path.join(root, rel))
        # Nothing outside the www folder, and no folder listings.
        if os.path.commonpath([root, path]) != root or not os.path.isfile(path):
            self._send(404, "not found")
            self._log(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        ctype = mimetypes.guess_type(path)[0] or "application/octet-stream"
        if ctype.startswith("text/") or ctype == "application/json":
            ctype += "; charset=utf-8"
        self._send(200, data, ctype)
        self._log(200, "%d bytes" % len(data))

    do_HEAD = do_GET

    def do_POST(self):
        global _count
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n)
        ctype = self.headers.get("Content-Type") or ""
        if not ctype.lower().startswith("multipart/form-data"):
            self._send(400, "multipart/form-data expected")
            self._log(400, ctype)
            return
        try:
            fields, files = parse_multipart(ctype, body)
        except Exception as ex:  # a broken body is the client's fault
            self._send(400, "bad multipart: %s" % ex)
            self._log(400, str(ex))
            return
        with _lock:
            _count += 1
            stamp = datetime.datetime.now().strftime("%Y%m%d-%H%M%S")
            folder = os.path.join(self.server.reports, "%s-%03d" % (stamp, _count))
            while os.path.exists(folder):
                _count += 1
                folder = os.path.join(self.server.reports, "%s-%03d" % (stamp, _count))
            os.makedirs(folder)
        saved = []
        for field, filename, data in files:
            name = safe_name(filename)
            with open(os.path.join(folder, name), "wb") as f:
                f.write(data)
            saved.append(name)
        with open(os.path.join(folder, "fields.json"), "w", encoding="utf-8") as f:
            json.dump(fields, f, ensure_ascii=False, indent=2)
        self._send(200, "ok")
        self._log(200, "-> %s (%d fields, %d files)" % (os.path.basename(folder), len(fields), len(saved)))


def main():
    ap = argparse.ArgumentParser(description="Update and report server stand-in")
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--www", default=".", help="folder served to GET")
    ap.add_argument("--reports", default="reports", help="folder POSTed reports go to")
    a = ap.parse_args()
    os.makedirs(a.reports, exist_ok=True)

    httpd = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    httpd.daemon_threads = True
    httpd.www = a.www
    httpd.reports = a.reports

    # shutdown() must come from another thread than serve_forever().
    def stop(signum, frame):
        threading.Thread(target=httpd.shutdown, daemon=True).start()

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("serving http://127.0.0.1:%d  www=%s  reports=%s" % (a.port, a.www, a.reports), flush=True)
    httpd.serve_forever()
    httpd.server_close()
    print("stopped", flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
