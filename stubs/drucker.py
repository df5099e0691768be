#!/usr/bin/env python3
"""STAND-IN, kein echter Drucker: ersetzt einen Netzwerk-Bondrucker (rohes ESC/POS über TCP).

Hört auf 127.0.0.1:<port> (Vorgabe 9100), legt die rohen Bytes jedes Auftrags als
<ordner>/auftrag-NNNN.bin ab und gibt den lesbaren Text aus (CP858, ESC/POS-Befehle weggelassen).

    python3 stubs/drucker.py [--port 9100] [--ordner druckauftraege]
"""
import argparse
import pathlib
import socket

# Länge der ESC/POS-Befehle, die Telriro schickt (ohne Rasterbild): Befehl -> Anzahl Bytes.
BEFEHLE = {b"\x1b@": 2, b"\x1bt": 3, b"\x1ba": 3, b"\x1bE": 3, b"\x1bd": 3, b"\x1d!": 3, b"\x1dV": 4}


def text(daten: bytes) -> str:
    """Der lesbare Text eines Auftrags: Befehle überspringen, Rest als CP858."""
    aus, i = bytearray(), 0
    while i < len(daten):
        zwei = daten[i:i + 2]
        if zwei == b"\x1dv":  # GS v 0 m xL xH yL yH Daten: Rasterbild
            breite, hoehe = daten[i + 4] | daten[i + 5] << 8, daten[i + 6] | daten[i + 7] << 8
            i += 8 + breite * hoehe
            aus += b"[Logo]\n"
        elif zwei in BEFEHLE:
            i += BEFEHLE[zwei]
        else:
            aus.append(daten[i])
            i += 1
    return aus.decode("cp858", errors="replace")


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=9100)
    p.add_argument("--ordner", default="druckauftraege")
    a = p.parse_args()
    ordner = pathlib.Path(a.ordner)
    ordner.mkdir(parents=True, exist_ok=True)
    nummer = len(list(ordner.glob("auftrag-*.bin")))
    with socket.create_server(("127.0.0.1", a.port)) as server:
        print(f"Drucker-Stand-in auf 127.0.0.1:{a.port}, Aufträge in {ordner}", flush=True)
        while True:
            verbindung, _ = server.accept()
            with verbindung:
                daten = b""
                while block := verbindung.recv(65536):
                    daten += block
            if not daten:  # nur Erreichbarkeit geprüft
                continue
            nummer += 1
            datei = ordner / f"auftrag-{nummer:04d}.bin"
            datei.write_bytes(daten)
            print(f"===== {datei.name} ({len(daten)} Bytes) =====\n{text(daten)}", flush=True)


if __name__ == "__main__":
    main()
