# Stands in for the Discord app: its IPC socket ($XDG_RUNTIME_DIR/discord-ipc-0), logging each presence set.
import json, os, socket, struct, sys, threading

path = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or "/tmp", "discord-ipc-0")
log_file = sys.argv[1] if len(sys.argv) > 1 else None
lock = threading.Lock()


def log(line):
    with lock:
        print(line, flush=True)
        if log_file:
            with open(log_file, "a", encoding="utf-8") as f:
                f.write(line + "\n")


def read_exact(conn, n):
    data = b""
    while len(data) < n:
        chunk = conn.recv(n - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def send(conn, op, obj):
    body = json.dumps(obj).encode("utf-8")
    conn.sendall(struct.pack("<ii", op, len(body)) + body)


def serve(conn):
    shown = [None]  # last activity of this connection
    try:
        talk(conn, shown)
    except (OSError, ValueError):
        pass
    conn.close()
    if shown[0] is not None:  # like Discord, a closed connection clears its presence
        log("null")


def talk(conn, shown):
    while True:
        head = read_exact(conn, 8)
        if head is None:
            return
        op, length = struct.unpack("<ii", head)
        body = read_exact(conn, length) if length else b""
        if body is None:
            return
        msg = json.loads(body.decode("utf-8")) if body else {}
        if op == 0:  # handshake
            send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "nonce": None, "data": {
                "v": 1, "config": {"cdn_host": "cdn.discordapp.com", "api_endpoint": "//discord.com/api",
                                   "environment": "production"},
                "user": {"id": "1", "username": "stub", "discriminator": "0", "avatar": None}}})
        elif op == 1:  # command frame
            data = None
            if msg.get("cmd") == "SET_ACTIVITY":
                data = (msg.get("args") or {}).get("activity")
                shown[0] = data
                log(json.dumps(data, ensure_ascii=False))
            send(conn, 1, {"cmd": msg.get("cmd"), "evt": None, "nonce": msg.get("nonce"), "data": data})
        elif op == 2:  # close
            return
        elif op == 3:  # ping
            send(conn, 4, msg)


if os.path.exists(path):
    os.unlink(path)
server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
server.bind(path)
server.listen(4)
try:
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()
except KeyboardInterrupt:
    pass
finally:
    os.unlink(path)
