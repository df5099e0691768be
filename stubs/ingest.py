#!/usr/bin/env python3
"""STAND-IN, kein echter Fehler-Ingest: nimmt an, was das Sentry-SDK sendet.

Ein HTTP-Server auf 127.0.0.1:<port> (Vorgabe 8000); er beantwortet jede POST-Anfrage
(Envelope, auch gzip) und gibt je Ereignis die Meldung der Ausnahme aus.
Die App zeigt mit SENTRY_DSN=http://key@127.0.0.1:<port>/1 hierher.

    python3 stubs/ingest.py [--port 8000]
"""
import argparse
import gzip
import json
import uuid
import zlib
from http.server import BaseHTTPRequestHandler, HTTPServer


def ereignisse(body: bytes):
    """Die Ereignisse eines Envelopes: Kopfzeile, dann je Item eine Kopfzeile und der Inhalt."""
    pos = body.find(b"\n") + 1
    while 0 < pos < len(body):
        ende = body.find(b"\n", pos)
        ende = len(body) if ende < 0 else ende
        zeile, pos = body[pos:ende], ende + 1
        if not zeile.strip():
            continue
        kopf = json.loads(zeile)
        laenge = kopf.get("length")
        if laenge is None:
            naechste = body.find(b"\n", pos)
            laenge = (len(body) if naechste < 0 else naechste) - pos
        inhalt, pos = body[pos:pos + laenge], pos + laenge + 1
        if kopf.get("type") == "event":
            yield json.loads(inhalt)


class Annahme(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        kodierung = self.headers.get("Content-Encoding", "")
        if kodierung == "gzip":
            body = gzip.decompress(body)
        elif kodierung == "deflate":
            body = zlib.decompress(body)
        for e in ereignisse(body):
            for a in (e.get("exception") or {}).get("values", []):
                print(f"Ereignis {e.get('event_id', '?')}: {a.get('type')}: {a.get('value')}", flush=True)
            if e.get("extra"):
                print(f"  extra: {json.dumps(e['extra'], ensure_ascii=False)}", flush=True)
        antwort = json.dumps({"id": uuid.uuid4().hex}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(antwort)))
        self.end_headers()
        self.wfile.write(antwort)

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8000)
    a = p.parse_args()
    print(f"Ingest-Stand-in auf 127.0.0.1:{a.port}; SENTRY_DSN=http://key@127.0.0.1:{a.port}/1", flush=True)
    HTTPServer(("127.0.0.1", a.port), Annahme).serve_forever()


if __name__ == "__main__":
    main()
