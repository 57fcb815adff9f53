#!/usr/bin/env python3
"""Stand-in for the GSPro simulator's Open Connect API v1, for dry runs of the bridge.

Listens on 127.0.0.1 (port from the first argument, default 921), prints each message the bridge
sends (status and heartbeat on one line, shots in full), answers each with Code 200, and sends
each line typed on standard input as "CLUB HAND" (for example "PT LH") to the connected bridge as
a 201 player message.
"""
import json
import socket
import sys
import threading

clients = []


def serve(conn):
    decoder = json.JSONDecoder()
    pending = ""
    with conn:
        while True:
            data = conn.recv(65536)
            if not data:
                break
            pending += data.decode("utf-8")
            while pending.strip():
                try:
                    message, end = decoder.raw_decode(pending.lstrip())
                except ValueError:
                    break  # the rest of the object is still on its way
                pending = pending.lstrip()[end:]
                show(message)
                conn.sendall(json.dumps({"Code": 200, "Message": "Shot received successfully"}).encode())
    clients.remove(conn)
    print("bridge disconnected", flush=True)


def show(message):
    options = message.get("ShotDataOptions", {})
    if options.get("ContainsBallData"):
        print("shot:", json.dumps(message, indent=2), flush=True)
    else:
        kind = "heartbeat" if options.get("IsHeartBeat") else "status"
        print(f"{kind}: ready={options.get('LaunchMonitorIsReady')} "
              f"ballDetected={options.get('LaunchMonitorBallDetected')}", flush=True)


def read_players():
    for line in sys.stdin:
        words = line.split()
        if not words:
            continue
        player = {"Club": words[0], "Handed": words[1] if len(words) > 1 else "RH"}
        for conn in list(clients):
            conn.sendall(json.dumps({"Code": 201, "Message": "GSPro Player Information",
                                     "Player": player}).encode())
        print("sent player:", player, flush=True)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 921
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen()
    print(f"GSPro stand-in listening on 127.0.0.1:{port}", flush=True)
    threading.Thread(target=read_players, daemon=True).start()
    while True:
        conn, _ = server.accept()
        print("bridge connected", flush=True)
        clients.append(conn)
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
