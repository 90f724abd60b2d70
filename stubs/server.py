#!/usr/bin/env python3
"""Stand-in for the program's web server (reports and the version file), for this machine only.

Usage: server.py PORT FOLDER
Listens on 127.0.0.1:PORT. A POST (a problem report, multipart/form-data) is stored in a new
folder under FOLDER/reports: each field as NAME.txt, each attached file under its own name.
A GET serves files from FOLDER, so a version.json there answers the update check.
"""
import email.parser
import email.policy
import functools
import http.server
import os
import sys
import time


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        data = self.rfile.read(length)
        head = "Content-Type: " + self.headers.get("Content-Type", "") + "\r\n\r\n"
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head.encode() + data)
        if not msg.is_multipart():
            self.send_error(400, "multipart/form-data expected")
            return
        folder = os.path.join(self.directory, "reports", time.strftime("%Y%m%d-%H%M%S-") + str(time.monotonic_ns()))
        os.makedirs(folder)
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition") or "field"
            filename = part.get_filename()
            target = os.path.basename(filename) if filename else os.path.basename(name) + ".txt"
            with open(os.path.join(folder, target), "wb") as f:
                f.write(part.get_payload(decode=True) or b"")
        body = b"OK"
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    port, folder = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    os.makedirs(folder, exist_ok=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
    server.serve_forever()


if __name__ == "__main__":
    main()
