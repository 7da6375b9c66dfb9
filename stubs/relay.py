# Stands in for the relay server: heartbeat/online count, rooms, update info and update files.
# Usage: relay.py <127.x host> <port> <folder holding update_info.txt and the files to serve>
import os, shutil, socketserver, sys, threading, time

host, port, folder = sys.argv[1], int(sys.argv[2]), os.path.abspath(sys.argv[3])
if not host.startswith("127."):
    sys.exit("relay.py: the host must be a 127.x address")
lock = threading.Lock()
seen = {}   # session id -> last heartbeat time
rooms = {}  # room code -> number of open connections


def log(line):
    # One line at a time: handler threads printing together would splice their lines.
    with lock:
        print("%s %s" % (time.strftime("%H:%M:%S"), line), flush=True)


def update_info():
    path = os.path.join(folder, "update_info.txt")
    if not os.path.isfile(path):
        return "NO_UPDATE"
    with open(path, encoding="utf-8-sig") as f:
        pairs = [l.strip() for l in f if "=" in l and not l.lstrip().startswith("#")]
    return "OK " + "|".join(pairs)


class Handler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\n").encode("utf-8"))

    def handle(self):
        line = self.rfile.readline(4096).decode("utf-8", "replace").strip()
        log(line)
        parts = line.split()
        cmd = parts[0].upper() if parts else ""
        if cmd == "HEARTBEAT" and len(parts) > 1:
            with lock:
                now = time.time()
                seen[parts[1]] = now
                online = sum(1 for t in seen.values() if now - t < 60)
                matches = sum(1 for n in rooms.values() if n >= 2)
            self.reply("OK %d %d" % (online, matches))
        elif cmd == "BYE" and len(parts) > 1:
            with lock:
                seen.pop(parts[1], None)
        elif cmd == "UPDATE_INFO":
            self.reply(update_info())
        elif cmd == "GET_FILE" and len(parts) > 1:
            path = os.path.abspath(os.path.join(folder, line.split(None, 1)[1]))
            if not path.startswith(folder + os.sep) or not os.path.isfile(path):
                self.reply("ERR NOT_FOUND")
                return
            self.reply("OK %d" % os.path.getsize(path))
            with open(path, "rb") as f:
                shutil.copyfileobj(f, self.wfile)
        elif cmd == "ROOM" and len(parts) > 1:
            code = parts[1]
            with lock:
                rooms[code] = rooms.get(code, 0) + 1
                players = rooms[code]
            self.reply("OK %d" % players)
            try:
                while self.rfile.readline():  # held open while the game runs
                    pass
            except OSError:
                pass
            with lock:
                rooms[code] -= 1
                if rooms[code] <= 0:
                    del rooms[code]
            log("left room " + code)
        else:
            self.reply("UNKNOWN_CMD")


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


print("relay stand-in on %s:%d serving %s" % (host, port, folder), flush=True)
try:
    Server((host, port), Handler).serve_forever()
except KeyboardInterrupt:
    pass
