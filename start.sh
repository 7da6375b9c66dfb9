#!/usr/bin/env bash
# Starts the launcher on this machine with the stand-ins of stubs/ (see README.md).
set -e
root=$(cd "$(dirname "$0")" && pwd)
app=${LAUNCHER_DIR:-$root/run}
out=$root/src/bin/Debug/net48
[ -f "$root/stubs/bin/libmfplay.so" ] && [ -f "$root/stubs/bin/boej_v2.exe" ] || bash "$root/stubs/build.sh"
[ -f "$out/IE3V2Launcher.exe" ] || dotnet build "$root/src" -nologo -v q
mkdir -p "$app/Inazuma Eleven 3" "$app/Chrono Stones" "$app/relay_files"
cp -r "$out/." "$app/"
[ -f "$app/Inazuma Eleven 3/boej_v2.exe" ] || cp "$root/stubs/bin/boej_v2.exe" "$app/Inazuma Eleven 3/"
[ -f "$app/Chrono Stones/cs_v2.exe" ] || cp "$root/stubs/bin/cs_v2.exe" "$app/Chrono Stones/"
cfg=$app/launcher_v2_config.txt
[ -f "$cfg" ] || echo "RELAY=127.0.0.2:${RELAY_PORT:-22448}" > "$cfg"
relay=$(sed -n 's/^RELAY=//p' "$cfg" | tail -n 1)
case "$relay" in 127.0.0.1:*|*:*[!0-9]*|*:) relay= ;; esac
case "$relay" in 127.*:*) ;; *) echo "launcher_v2_config.txt must say RELAY=127.0.0.2:<port>" >&2; exit 1 ;; esac
export XDG_RUNTIME_DIR=${XDG_RUNTIME_DIR:-$(mktemp -d)}
export LD_LIBRARY_PATH=$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$root/stubs:$PATH
export STUB_LOG=${STUB_LOG:-$app/stubs_calls.log}
python3 "$root/stubs/relay.py" "${relay%:*}" "${relay##*:}" "$app/relay_files" > "$app/stubs_relay.log" 2>&1 &
pids=$!
python3 "$root/stubs/discord_ipc.py" "$app/stubs_discord.log" > /dev/null 2>&1 &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
cd "$app"
mono IE3V2Launcher.exe
